#version 330 core
// A drip: a thin streak, rounder and fuller at its lower end.

in vec2 uv;
in vec4 color;

layout(location = 0) out vec4 outColor;

void main()
{
    float across = 1.0 - abs(uv.x * 2.0 - 1.0);
    float a = color.a * across * (1.0 - 0.6 * uv.y);
    if (a < 0.003) discard;
    outColor = vec4(color.rgb, a);
}
