#version 330 core
// Snow flake: a soft round dot.

in vec2 uv;
in vec4 color;

layout(location = 0) out vec4 outColor;

void main()
{
    float a = color.a * (1.0 - smoothstep(0.3, 1.0, length(uv * 2.0 - 1.0)));
    if (a < 0.003) discard;
    outColor = vec4(color.rgb, a);
}
