#version 330 core
// Stand-in for the game's own particle program: the particle texture tinted by the particle's colour.
uniform sampler2D particleTex;

in vec2 texUv;
in vec4 color;
out vec4 outColor;

void main()
{
    outColor = texture(particleTex, texUv) * color;
    if (outColor.a < 0.01) discard;
}
