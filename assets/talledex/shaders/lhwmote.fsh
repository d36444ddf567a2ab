#version 330 core
// A speck: a soft round dot for dust; for fluff a fuzzy disc round a brighter seed.
in vec2 uv;
in vec4 color;
flat in float fluff;

layout(location = 0) out vec4 outColor;

void main()
{
    float d = length(uv * 2.0 - 1.0);
    float a = fluff < 0.5
        ? 1.0 - smoothstep(0.2, 1.0, d)
        : (1.0 - smoothstep(0.45, 1.0, d)) * 0.6 + (1.0 - smoothstep(0.1, 0.25, d)) * 0.4;
    a *= color.a;
    if (a < 0.005) discard;
    outColor = vec4(color.rgb, a);
}
