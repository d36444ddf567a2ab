#version 330 core
// Sheets of heavy rain and snow, ray-marched through noise. Along each pixel's ray the march goes out
// to marchFar or the scene's depth, whichever is nearer, in marchSteps steps from a dithered start.
// Each sample under open sky (above the surface map's top) adds rain and snow density. The rain noise
// is sheared by the lean so its streaks lie along the fall, stretched vertically and moved by the
// integrated rain travel; snow noise moves by the snow travel; slow bands drifting against the wind
// make the sheets come and go. The noise sits on (pos - cam + noiseCam), anchored near the camera.
// Sheets start a few blocks out (near drops are drawn as streaks), fade their detail where it is finer
// than a pixel, take the sheet colour, brighten towards the sun and near lamps, and thin into the fog.

in vec3 ray;
in float viewDepth;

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

uniform vec3 noiseCam;
uniform vec2 rainLean;
uniform vec3 rainTravel;
uniform vec3 snowTravel;
uniform vec3 bandTravel;
uniform float rainAmt;
uniform float snowAmt;
uniform vec3 sheetColor;
uniform float marchFar;
uniform float marchSteps;
uniform float alphaMul;

layout(location = 0) out vec4 outColor;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

float lattice(vec3 c)
{
    ivec3 i = ivec3(c);
    return rnd(uint(i.x) * 73856093u ^ uint(i.y) * 19349663u ^ uint(i.z) * 83492791u);
}

// Smooth value noise, 0..1.
float vnoise(vec3 p)
{
    vec3 i = floor(p);
    vec3 f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    float a = mix(lattice(i), lattice(i + vec3(1, 0, 0)), f.x);
    float b = mix(lattice(i + vec3(0, 1, 0)), lattice(i + vec3(1, 1, 0)), f.x);
    float c = mix(lattice(i + vec3(0, 0, 1)), lattice(i + vec3(1, 0, 1)), f.x);
    float d = mix(lattice(i + vec3(0, 1, 1)), lattice(i + vec3(1, 1, 1)), f.x);
    return mix(mix(a, b, f.y), mix(c, d, f.y), f.z);
}

float surfTop(vec2 xz)
{
    if (surfOn < 0.5) return -1e4;
    ivec2 c = ivec2(floor(xz - surfOrigin.xz));
    if (c.x < 0 || c.y < 0 || c.x >= 128 || c.y >= 128) return -1e4;
    vec4 t = texelFetch(surfMap, c, 0);
    if (t.a < 0.5) return -1e4;
    return (floor(t.r * 255.0 + 0.5) + floor(t.g * 255.0 + 0.5) * 256.0) / 8.0 + surfOrigin.y;
}

float fogAt(vec3 rel)
{
    float d = length(rel);
    float f = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * d), 0.0, 1.0);
    if (rel.y < flatFogStart) f = max(f, clamp(1.0 - exp(-flatFogDensity * d), 0.0, 1.0));
    return f;
}

void main()
{
    float rayLen = length(ray);
    vec3 dir = ray / rayLen;
    // Scene depth to a distance along this ray.
    float z = texture(depthTex, gl_FragCoord.xy / frameSize).r * 2.0 - 1.0;
    float n = zRange.x, fr = zRange.y;
    float sceneView = 2.0 * n * fr / (fr + n - z * (fr - n));
    float sceneDist = sceneView / viewDepth * rayLen;
    float far = min(marchFar, sceneDist);
    int steps = int(marchSteps);
    float stepLen = far / max(marchSteps, 1.0);
    float jitter = fract(rnd(uint(gl_FragCoord.x) * 1973u + uint(gl_FragCoord.y) * 9277u) + time * 0.618);

    float dens = 0.0, rainPart = 0.0, nearT = 0.0;
    for (int k = 0; k < 16; k++)
    {
        if (k >= steps) break;
        float t = (float(k) + jitter) * stepLen;
        vec3 p = dir * t;
        if (p.y < surfTop(p.xz)) continue;   // under a roof or below ground: no sheet there
        vec3 q = p + noiseCam;
        float band = 0.5 + vnoise(vec3((q.x - bandTravel.x) * 0.03, bandTravel.y, (q.z - bandTravel.z) * 0.03));
        // Finer than a pixel at this distance: less contrast.
        float detail = clamp(1.0 - pxScale * t * 8.0, 0.3, 1.0);
        vec3 r = q - rainTravel;
        r.xz += rainLean * r.y;
        float rn = vnoise(vec3(r.x * 2.5, r.y * 0.2, r.z * 2.5));
        float rd = rainAmt * mix(0.5, smoothstep(0.45, 0.85, rn) * 2.0, detail);
        float sn = vnoise((q - snowTravel) * 0.7);
        float sd = snowAmt * mix(0.5, smoothstep(0.35, 0.8, sn) * 1.6, detail);
        float w = smoothstep(3.0, 10.0, t) * band * stepLen * 0.045;
        dens += (rd + sd) * w;
        rainPart += rd * w;
        nearT += t * (rd + sd) * w;
    }
    float alpha = (1.0 - exp(-dens)) * alphaMul;
    if (alpha < 0.002) discard;
    float meanT = dens > 0.0 ? nearT / dens : far;
    vec3 mid = dir * meanT;
    vec3 col = sheetColor
        + skyLight * 0.25 * pow(max(0.0, dot(dir, sunDir)), 4.0) * (rainPart / max(dens, 1e-4))
        + lampLight * 0.2 * exp(-meanT / 8.0);
    col = mix(col, rgbaFogIn.rgb, fogAt(mid) * 0.6);
    outColor = vec4(min(col, vec3(1.0)), alpha);
}
