#version 330 core
// Screen quad for the rain and snow sheets: the corner becomes a full-screen position, and each corner
// carries the camera-relative world ray through it and the view depth per unit of that ray.

layout(location = 0) in vec3 vertexPositionIn;   // x: quad index (one quad)
layout(location = 1) in vec2 uvIn;               // corner

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;

out vec3 ray;
out float viewDepth;

void main()
{
    vec2 ndc = uvIn * 2.0 - 1.0;
    vec4 v = inverse(projectionMatrix) * vec4(ndc, 1.0, 1.0);
    vec3 view = v.xyz / v.w;
    ray = (inverse(modelViewMatrix) * vec4(view, 0.0)).xyz;
    viewDepth = -view.z;
    gl_Position = vec4(ndc, 0.0, 1.0);
}
