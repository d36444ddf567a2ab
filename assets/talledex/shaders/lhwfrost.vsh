#version 330 core
// Frost overlay: one quad over the whole screen.
layout(location = 0) in vec3 position;   // quad index in x (one quad)
layout(location = 1) in vec2 uv;         // corner
layout(location = 2) in vec4 rgba;

out vec2 screenUv;

void main()
{
    screenUv = uv;
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
}
