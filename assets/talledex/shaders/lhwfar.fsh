#version 330 core
// Far rain, multiply-blended over the scene (the output scales what is behind it). The view ray is
// marched from 40 blocks (nearer rain is the near passes' work) to the scene or farMax, below the
// cloud base; each step reads the precipitation map (R rain, G snow) where the falling water left
// the cloud, the wind having carried it by windDrift on its way down, and streaky noise makes
// shafts of it. Dense shafts darken and grey the scene towards rainColor; snow shafts stay paler;
// a lightning flash lights them.
in vec2 screenUv;
in vec3 rayDir;
out vec4 outColor;

uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;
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

uniform sampler2D precipMap;
uniform vec2 precipOrigin;   // map corner relative to the camera
uniform float precipSpan;
uniform float cloudBase;     // relative to the camera
uniform float farMax;
uniform float farSteps;
uniform vec3 noiseCam;
uniform vec2 windDrift;      // blocks a second
uniform vec3 rainColor;
uniform float flash;
uniform vec3 flashDir;
uniform float amount;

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

float sceneDist()
{
    float d = texture(depthTex, gl_FragCoord.xy / frameSize).r;
    if (d >= 0.99999) return 1e5;
    float n = zRange.x, f = zRange.y;
    float z = 2.0 * n * f / (f + n - (d * 2.0 - 1.0) * (f - n));
    return z * length(rayDir);
}

vec2 precipAt(vec2 xz)
{
    vec2 uv = (xz - precipOrigin) / precipSpan;
    if (uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0) return vec2(0.0);
    return texture(precipMap, uv).rg;
}

void main()
{
    const float start = 40.0;
    vec3 dir = normalize(rayDir);
    float end = min(sceneDist(), farMax);
    int steps = int(farSteps);
    if (end <= start || steps <= 0) { outColor = vec4(1.0); return; }

    float st = (end - start) / float(steps), jitter = hash(gl_FragCoord.xy);
    float tau = 0.0, snowy = 0.0;
    for (int i = 0; i < 24; i++)
    {
        if (i >= steps) break;
        vec3 p = dir * (start + (float(i) + jitter) * st);
        if (p.y > cloudBase) break;
        // Water at this height left the cloud (cloudBase - y) / 9.5 seconds ago, upwind of here.
        vec2 src = p.xz - windDrift * ((cloudBase - p.y) / 9.5);
        vec2 pr = precipAt(src);
        if (pr.x < 0.01) continue;
        vec2 w = src + noiseCam.xz;
        float shafts = 0.45 + 1.1 * noise(vec2(w.x * 0.11 + w.y * 0.07, (p.y + noiseCam.y + time * 9.5) * 0.015 + w.y * 0.11));
        float dens = pr.x * shafts;
        tau += dens * st * 0.012;
        snowy += pr.y * dens;
    }
    float a = clamp((1.0 - exp(-tau)) * amount, 0.0, 0.85);
    float snow = tau > 0.0 ? clamp(snowy / (tau / (st * 0.012)), 0.0, 1.0) : 0.0;
    vec3 shaft = clamp(mix(rainColor * 1.8, rainColor * 1.5 + 0.3, snow), 0.0, 1.0);
    vec3 col = mix(vec3(1.0), shaft, a);
    // A flash lights the shafts towards it, taking the darkening back.
    col = mix(col, vec3(1.0), clamp(flash * max(dot(dir, normalize(flashDir)), 0.0), 0.0, 1.0) * 0.7);
    outColor = vec4(col, 1.0);
}
