#version 330 core
// The wet world, one full-screen pass over the scene. From the depth each pixel gets its
// camera-relative position and, from its neighbours, its normal. Where that spot is the surface map's
// top (what the rain reaches), the ground darkens with wetness and, on flat ground, noise patches rise
// into puddles as the puddle level grows; rivers and lakes (water cells) are mirrors. Mirrors and
// wet sheen reflect by a screen-space march along the reflected ray (ssrSteps steps, none at the
// lowest quality), else the sky's colour with a sun strip while the sun is seen; rain rings ripple
// the puddles. Snow cells take a wet-snow palette, haze tints the distance, a backlit halo glows
// round the sun where the sky shows through (haloTaps taps), and overcast wet weather mutes the
// colours and firms their contrast.

in vec3 ray;
in float viewDepth;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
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
uniform sampler2D sceneTex;

uniform vec3 noiseCam;
uniform float wetness;
uniform float puddles;
uniform float rainNow;
uniform float hazeAmt;
uniform vec3 hazeColor;
uniform float halo;
uniform float haloTaps;
uniform float snowFx;
uniform float sunVis;
uniform float ssrSteps;

layout(location = 0) out vec4 outColor;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

float lattice(vec2 c)
{
    ivec2 i = ivec2(c);
    return rnd(uint(i.x) * 73856093u ^ uint(i.y) * 19349663u);
}

float vnoise(vec2 p)
{
    vec2 i = floor(p);
    vec2 f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(lattice(i), lattice(i + vec2(1, 0)), f.x), mix(lattice(i + vec2(0, 1)), lattice(i + vec2(1, 1)), f.x), f.y);
}

float surfTop(vec2 xz, out float kind)
{
    kind = -1.0;
    if (surfOn < 0.5) return -1e4;
    ivec2 c = ivec2(floor(xz - surfOrigin.xz));
    if (c.x < 0 || c.y < 0 || c.x >= 128 || c.y >= 128) return -1e4;
    vec4 t = texelFetch(surfMap, c, 0);
    if (t.a < 0.5) return -1e4;
    kind = floor(t.b * 255.0 + 0.5);
    return (floor(t.r * 255.0 + 0.5) + floor(t.g * 255.0 + 0.5) * 256.0) / 8.0 + surfOrigin.y;
}

float fogAt(vec3 rel)
{
    float d = length(rel);
    float f = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * d), 0.0, 1.0);
    if (rel.y < flatFogStart) f = max(f, clamp(1.0 - exp(-flatFogDensity * d), 0.0, 1.0));
    return f;
}

float linearDepth(float d)
{
    float z = d * 2.0 - 1.0;
    return 2.0 * zRange.x * zRange.y / (zRange.y + zRange.x - z * (zRange.y - zRange.x));
}

vec3 skyColor(vec3 r)
{
    vec3 c = mix(hazeColor, skyLight, clamp(r.y * 2.0, 0.0, 1.0));
    return c + vec3(1.0, 0.95, 0.85) * sunVis * pow(max(0.0, dot(r, sunDir)), 200.0) * 3.0;
}

// Screen-space reflection: march along r from p and take the scene where the ray passes behind it.
vec3 reflectAt(vec3 p, vec3 r)
{
    int steps = int(ssrSteps);
    float stepLen = 0.5 + length(p) * 0.04;
    for (int k = 1; k <= 32; k++)
    {
        if (k > steps) break;
        vec3 q = p + r * stepLen * float(k);
        vec4 s = projectionMatrix * modelViewMatrix * vec4(q, 1.0);
        if (s.w <= 0.0) break;
        vec2 suv = s.xy / s.w * 0.5 + 0.5;
        if (suv.x < 0.0 || suv.y < 0.0 || suv.x > 1.0 || suv.y > 1.0) break;
        float sceneZ = linearDepth(textureLod(depthTex, suv, 0.0).r);
        if (s.w > sceneZ + 0.05 && s.w < sceneZ + stepLen * 2.0) return textureLod(sceneTex, suv, 0.0).rgb;
    }
    return skyColor(r);
}

void main()
{
    vec2 suv = gl_FragCoord.xy / frameSize;
    vec3 scene = texture(sceneTex, suv).rgb;
    float depth = texture(depthTex, suv).r;
    float rayLen = length(ray);
    vec3 dir = ray / rayLen;
    vec3 col = scene;
    // Position and normal are taken for every pixel, outside branches, so the derivatives hold.
    vec3 p = dir * (linearDepth(depth) / viewDepth * rayLen);
    vec3 nrm = normalize(cross(dFdx(p), dFdy(p)) + vec3(0.0, 1e-6, 0.0));
    if (dot(nrm, p) > 0.0) nrm = -nrm;

    if (depth < 0.99999)
    {
        float kind;
        float top = surfTop(p.xz, kind);
        float exposed = kind >= 0.0 && p.y > top - 0.35 ? 1.0 : 0.0;
        float up = smoothstep(0.3, 0.8, nrm.y);
        float dist = length(p);

        if (kind == 3.0)
        {
            // Wet snow: a cooler, slightly greyer white.
            col = mix(col, col * vec3(0.9, 0.95, 1.04) + 0.02, snowFx * 0.6 * exposed * up);
        }
        else if (kind != 4.0)
        {
            float wetMask = kind == 1.0 ? 0.0 : exposed * mix(0.35, 1.0, up) * wetness;
            col *= 1.0 - 0.35 * wetMask;
            // Puddles on flat ground, and the water of rivers and lakes.
            float pn = vnoise((p.xz + noiseCam.xz) * 0.35) * 0.7 + vnoise((p.xz + noiseCam.xz) * 1.3) * 0.3;
            float puddle = exposed * smoothstep(0.9, 0.97, nrm.y) * smoothstep(1.0 - puddles * 0.8, 1.05 - puddles * 0.8, pn);
            float mirror = kind == 1.0 ? exposed * up : puddle;
            float sheen = max(mirror, wetMask * 0.25);
            if (sheen > 0.001)
            {
                // Rain rings ripple the mirror; ripples finer than a pixel are left out.
                vec2 rq = (p.xz + noiseCam.xz) * 3.0;
                float ripple = rainNow * 0.06 * clamp(1.0 - pxScale * dist * 20.0, 0.0, 1.0)
                    * sin(length(fract(rq) - 0.5) * 40.0 - time * 9.0 + lattice(floor(rq)) * 6.283);
                vec3 n = normalize(vec3(ripple, 1.0, ripple * 0.7));
                vec3 r = reflect(dir, n);
                float fres = 0.04 + 0.96 * pow(1.0 - max(0.0, dot(-dir, n)), 5.0);
                vec3 refl = mix(reflectAt(p, r), rgbaFogIn.rgb, fogAt(p)) + lampLight * 0.15;
                col = mix(col, refl, clamp(sheen * mix(0.25, 0.9, fres), 0.0, 1.0));
            }
        }
        col = mix(col, hazeColor, hazeAmt * (1.0 - exp(-dist * 0.01)));
    }

    // Backlit haze round the sun, as much as the sky shows through near it.
    if (halo > 0.001 && sunVis > 0.001)
    {
        vec4 s = projectionMatrix * modelViewMatrix * vec4(sunDir * 1000.0, 1.0);
        float seen = 0.0;
        int taps = int(haloTaps);
        if (s.w > 0.0)
        {
            vec2 sp = s.xy / s.w * 0.5 + 0.5;
            for (int k = 0; k < 28; k++)
            {
                if (k >= taps) break;
                float a = float(k) * 2.39996;
                vec2 o = vec2(cos(a), sin(a)) * sqrt(float(k) / max(haloTaps, 1.0)) * 0.04;
                vec2 tp = sp + o * vec2(frameSize.y / frameSize.x, 1.0);
                if (tp.x >= 0.0 && tp.y >= 0.0 && tp.x <= 1.0 && tp.y <= 1.0 && textureLod(depthTex, tp, 0.0).r >= 0.99999) seen += 1.0;
            }
            seen /= max(haloTaps, 1.0);
        }
        col += vec3(1.0, 0.92, 0.8) * halo * sunVis * seen * pow(max(0.0, dot(dir, sunDir)), 8.0) * 0.35;
    }

    // Overcast and wet: muted colours, firmer tone.
    float mute = (1.0 - sunVis) * max(wetness, rainNow) * 0.25;
    float luma = dot(col, vec3(0.299, 0.587, 0.114));
    col = mix(col, vec3(luma), mute);
    col = mix(vec3(0.5), col, 1.0 + 0.3 * mute);
    outColor = vec4(max(col, vec3(0.0)), 1.0);
}
