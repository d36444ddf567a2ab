#version 330 core
// Frost on the eyes of a freezing player, over a copy of the scene (standard alpha blending). Ice
// creeps in from the screen's edges as frost grows, with a feathered, crystal-veined rim; through
// it the scene is bent and blurred and whitened, lit by the sky and lamp light. With each beat of
// the heart the ice reaches a little further and the rim darkens; the beat slows as frost deepens.
in vec2 screenUv;
out vec4 outColor;

uniform float frost;
uniform float aspect;
uniform vec3 skyLight;
uniform vec3 lampLight;
uniform float time;
uniform float beat;
uniform sampler2D sceneTex;
uniform vec2 frameSize;

float hash(vec2 p)
{
    p = fract(p * vec2(123.34, 456.21));
    p += dot(p, p + 45.32);
    return fract(p.x * p.y);
}

float noise(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
}

float fbm(vec2 p)
{
    float s = 0.0, a = 0.5;
    for (int i = 0; i < 5; i++) { s += a * noise(p); p = p * 2.1 + 9.7; a *= 0.5; }
    return s;
}

void main()
{
    vec2 uv = screenUv;
    vec2 c = (uv - 0.5) * vec2(aspect, 1.0);
    // Distance to the nearest screen edge, in screen heights.
    float edge = min(min(uv.x, 1.0 - uv.x) * aspect, min(uv.y, 1.0 - uv.y));
    float n = fbm(c * 7.0);
    // Veins: thin ridges of the noise, the feathers of the crystals.
    float veins = 1.0 - smoothstep(0.0, 0.06, abs(fract(fbm(c * 14.0 + n) * 5.0) - 0.5));
    float reach = frost * (0.3 + 0.04 * beat);
    float cover = 1.0 - smoothstep(reach * 0.45, reach, edge + (n - 0.5) * 0.12 * frost);
    if (cover <= 0.001) discard;

    vec2 px = 1.0 / frameSize;
    vec2 bend = (vec2(noise(c * 23.0), noise(c * 23.0 + 5.3)) - 0.5) * 0.02 * cover;
    float blur = 1.0 + 5.0 * cover;
    vec3 scene = (texture(sceneTex, uv + bend).rgb
                + texture(sceneTex, uv + bend + vec2(px.x, 0.0) * blur).rgb
                + texture(sceneTex, uv + bend - vec2(px.x, 0.0) * blur).rgb
                + texture(sceneTex, uv + bend + vec2(0.0, px.y) * blur).rgb
                + texture(sceneTex, uv + bend - vec2(0.0, px.y) * blur).rgb) / 5.0;
    vec3 light = skyLight + lampLight * 0.8 + 0.04;
    // The crystals glint a little as the eye moves.
    float glint = 0.9 + 0.1 * sin(time * 1.3 + n * 20.0);
    vec3 ice = vec3(0.82, 0.9, 1.0) * (0.55 + 0.45 * veins) * light * glint;
    vec3 col = mix(scene, ice, clamp(0.45 * cover + 0.35 * veins * cover, 0.0, 1.0));
    col *= 1.0 - 0.2 * beat * frost * (1.0 - smoothstep(0.0, reach, edge));
    outColor = vec4(col, cover);
}
