#version 330 core
// Vapour puffs (standard alpha blending, no depth test): a soft lumpy ball of the puff's light,
// tinted by its kind (0 breath, 1 mist off water, 2 steam, 3 ground haze) and thinning as its life
// runs out, faded where the scene stands in front of it and fogged with distance.
in vec2 cornerUv;
in vec3 light;
in float alpha;
in float seed;
in float life;
in float depth;
in float size;
in float fog;
flat in int kind;
out vec4 outColor;

uniform vec4 rgbaFogIn;
uniform float flatFogDensity;
uniform float flatFogStart;
uniform vec3 skyLight;
uniform vec3 lampLight;
uniform vec3 sunDir;
uniform float pxScale;
uniform float time;
uniform sampler2D surfMap;
uniform vec3 surfOrigin;
uniform float surfOn;
uniform sampler2D depthTex;
uniform vec2 frameSize;
uniform vec2 zRange;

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

void main()
{
    vec2 q = cornerUv - 0.5;
    // Lumps that roll slowly through the puff as it ages.
    float lumps = noise(cornerUv * 3.0 + seed * 17.0 + life * 1.5) * 0.6 + noise(cornerUv * 7.0 - seed * 9.0 + time * 0.05) * 0.4;
    float ball = 1.0 - smoothstep(0.15, 0.5, length(q) + (lumps - 0.5) * 0.25);
    // Soft against the scene: fades out where a surface is close in front of or behind it.
    float d = texture(depthTex, gl_FragCoord.xy / frameSize).r;
    float n = zRange.x, f = zRange.y;
    float sceneZ = 2.0 * n * f / (f + n - (d * 2.0 - 1.0) * (f - n));
    float soft = clamp((sceneZ - depth) / max(size * 0.5, 0.05), 0.0, 1.0);
    vec3 tint = kind == 0 ? vec3(0.95, 0.97, 1.0)
              : kind == 1 ? vec3(0.86, 0.9, 0.95)
              : kind == 2 ? vec3(1.0)
              : vec3(0.96, 0.94, 0.9);
    float a = alpha * ball * soft * (0.85 + 0.3 * lumps);
    if (a < 0.002) discard;
    vec3 col = mix(light * tint, rgbaFogIn.rgb, fog);
    outColor = vec4(col, a);
}
