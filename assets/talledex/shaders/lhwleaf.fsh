#version 330 core
// A leaf: pointed oval with a darker midrib; the alpha carries the leaf's fade and the amount.
in vec2 uv;
in vec4 color;

layout(location = 0) out vec4 outColor;

void main()
{
    vec2 p = uv * 2.0 - 1.0;
    float halfWidth = 0.6 * (1.0 - p.y * p.y);
    if (abs(p.x) > halfWidth || color.a < 0.01) discard;
    float rib = 1.0 - 0.25 * (1.0 - smoothstep(0.0, 0.08, abs(p.x)));
    outColor = vec4(color.rgb * rib, color.a);
}
