#version 330 core
// Stand-in for the game's own particle program: camera-facing quads, one a particle.
layout(location = 0) in vec3 position;
layout(location = 1) in vec2 uv;
layout(location = 2) in vec4 rgba;
layout(location = 3) in vec4 particle;   // per particle: centre relative to the camera, size

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;

out vec2 texUv;
out vec4 color;

void main()
{
    vec4 c = modelViewMatrix * vec4(particle.xyz, 1.0);
    c.xy += (uv - 0.5) * particle.w;
    gl_Position = projectionMatrix * c;
    texUv = uv;
    color = rgba;
}
