#version 330 core
// TalleDex's version of the game's particle fragment shader: the same particles, plus the smoke
// look while lhSmokeOn is 1. Smoke (grey, see-through particles) is drawn as a soft, uneven puff,
// thinner at its rim, instead of a hard-edged sprite.
uniform sampler2D particleTex;
uniform float lhSmokeOn;

in vec2 texUv;
in vec4 color;
out vec4 outColor;

float hash(vec2 p)
{
    p = fract(p * vec2(127.1, 311.7));
    p += dot(p, p + 34.45);
    return fract(p.x * p.y);
}

float noise(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
}

void main()
{
    vec4 c = texture(particleTex, texUv) * color;
    // How smoke-like: little colour and partly transparent.
    float sat = max(color.r, max(color.g, color.b)) - min(color.r, min(color.g, color.b));
    float smoke = lhSmokeOn * (1.0 - smoothstep(0.08, 0.25, sat)) * (1.0 - smoothstep(0.85, 1.0, color.a));
    if (smoke > 0.0)
    {
        // Each particle gets its own lumps from its colour, which differs a little between puffs.
        vec2 q = texUv - 0.5;
        float lumps = noise(texUv * 4.0 + color.rg * 37.0) * 0.5 + noise(texUv * 9.0 + color.b * 53.0) * 0.25;
        float puff = 1.0 - smoothstep(0.1, 0.5, length(q) + (lumps - 0.35) * 0.3);
        vec4 soft = vec4(c.rgb * (0.9 + 0.2 * lumps), color.a * puff * 0.8);
        c = mix(c, soft, smoke);
    }
    if (c.a < 0.01) discard;
    outColor = c;
}
