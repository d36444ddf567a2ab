#version 330 core
// Far rain: one quad over the whole screen; each corner carries its view ray (camera at origin).
layout(location = 0) in vec3 position;   // quad index in x (one quad)
layout(location = 1) in vec2 uv;         // corner
layout(location = 2) in vec4 rgba;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;

out vec2 screenUv;
out vec3 rayDir;   // world direction scaled so that one unit of view depth is one step

void main()
{
    vec2 ndc = uv * 2.0 - 1.0;
    vec3 view = vec3(ndc.x / projectionMatrix[0][0], ndc.y / projectionMatrix[1][1], -1.0);
    rayDir = transpose(mat3(modelViewMatrix)) * view;
    screenUv = uv;
    gl_Position = vec4(ndc, 0.0, 1.0);
}
