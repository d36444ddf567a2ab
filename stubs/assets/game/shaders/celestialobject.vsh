#version 330 core
// Stand-in for the game's own sun and moon program: one quad facing the camera in the body's direction.
layout(location = 0) in vec3 position;
layout(location = 1) in vec2 uv;
layout(location = 2) in vec4 rgba;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec3 objectDir;
uniform float objectSize;

out vec2 texUv;

void main()
{
    vec3 d = normalize(objectDir);
    vec3 right = normalize(cross(abs(d.y) > 0.99 ? vec3(1.0, 0.0, 0.0) : vec3(0.0, 1.0, 0.0), d));
    vec3 up = cross(d, right);
    vec3 p = d + (right * (uv.x - 0.5) + up * (uv.y - 0.5)) * 2.0 * objectSize;
    gl_Position = projectionMatrix * vec4(mat3(modelViewMatrix) * p, 1.0);
    gl_Position.z = gl_Position.w * 0.99999;   // behind everything, in front of the cleared sky
    texUv = uv;
}
