#version 330 core
// Rain streak: soft across its width, fading in from the tail to the head; hail is a round stone.

in vec2 uv;
in vec4 color;
flat in float stone;

layout(location = 0) out vec4 outColor;

void main()
{
    float across = 1.0 - abs(uv.x * 2.0 - 1.0);
    float streak = across * smoothstep(0.0, 0.6, uv.y);
    float round = 1.0 - smoothstep(0.6, 1.0, length(uv * 2.0 - 1.0));
    float a = color.a * mix(streak, round, stone);
    if (a < 0.003) discard;
    outColor = vec4(color.rgb, a);
}
