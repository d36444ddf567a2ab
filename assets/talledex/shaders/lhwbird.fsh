#version 330 core
// Birds: the colour the vertex shader lit and fogged, with the flock's fade in alpha.

in vec4 birdColor;

layout(location = 0) out vec4 outColor;

void main()
{
    if (birdColor.a < 0.003) discard;
    outColor = birdColor;
}
