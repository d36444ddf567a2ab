#version 330 core
// Air pass, drawn twice over the screen. airPass 0, the tone (Brighten blending, which adds the
// output times the scene): writes tone - 1, so the scene comes out scaled by tone, greyer and
// colder under cloud, warmer on a washed fair day, bluer in twilight. airPass 1, the mist
// (premultiplied alpha): the rain veil thickening with distance, the ground mist (dawn fog, dusk
// mist, rain and snow haze) marched along the view ray and lying mistHeight deep over the surface
// map, a grey flattening under cloud, the lightning flash in the air and heat lightning on the
// horizon towards heatDir.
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

uniform vec3 tone;
uniform float hazeAmt;
uniform vec3 hazeColor;
uniform float flatten;
uniform float mistAmt;
uniform float mistHeight;
uniform vec3 mistColor;
uniform vec3 mistCam;
uniform float mistSteps;
uniform float flash;
uniform vec3 flashDir;
uniform float heatFlash;
uniform vec2 heatDir;
uniform vec3 heatShape;   // angular width, elevation, seed
uniform float airPass;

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
    for (int i = 0; i < 4; i++) { s += a * noise(p); p = p * 2.03 + 17.1; a *= 0.5; }
    return s;
}

// Distance along rayDir's direction to what the depth buffer holds; the sky is far away.
float sceneDist()
{
    float d = texture(depthTex, gl_FragCoord.xy / frameSize).r;
    if (d >= 0.99999) return 1e5;
    float n = zRange.x, f = zRange.y;
    float z = 2.0 * n * f / (f + n - (d * 2.0 - 1.0) * (f - n));
    return z * length(rayDir);
}

// Height of the surface under a point, relative to the camera (surface map: height in eighths in R
// and G); without the map, the camera's feet.
float groundAt(vec2 xz)
{
    vec2 uv = (xz - surfOrigin.xz) / 128.0;
    if (surfOn < 0.5 || uv.x < 0.0 || uv.y < 0.0 || uv.x >= 1.0 || uv.y >= 1.0) return -1.6;
    vec4 t = texture(surfMap, uv);
    float h8 = t.r * 255.0 + t.g * 255.0 * 256.0;
    return h8 < 0.5 ? -1.6 : h8 / 8.0 + surfOrigin.y;
}

void main()
{
    if (airPass < 0.5)
    {
        outColor = vec4(tone - 1.0, 1.0);
        return;
    }

    vec3 dir = normalize(rayDir);
    float dist = sceneDist();
    float far = min(dist, 400.0);

    // Rain veil: thicker the farther the eye reaches through the rain.
    float veil = clamp(hazeAmt, 0.0, 1.0) * (1.0 - exp(-far / 60.0)) * 0.6;

    // Ground mist: optical depth summed over mistSteps steps; at quality 0 a plain distance haze.
    float mist = 0.0;
    int steps = int(mistSteps);
    if (mistAmt > 0.0 && steps > 0)
    {
        float len = min(far, 96.0), st = len / float(steps), tau = 0.0;
        float jitter = hash(gl_FragCoord.xy);
        for (int i = 0; i < 24; i++)
        {
            if (i >= steps) break;
            vec3 p = dir * ((float(i) + jitter) * st);
            float above = max(p.y - groundAt(p.xz), 0.0);
            float lumps = 0.55 + 0.9 * fbm((p.xz + mistCam.xz) * 0.04 + vec2(0.0, time * 0.01));
            tau += exp(-above / mistHeight) * lumps * st;
        }
        mist = 1.0 - exp(-tau * mistAmt * 0.05);
    }
    else if (mistAmt > 0.0) mist = mistAmt * (1.0 - exp(-far / 80.0)) * 0.5;
    mist = clamp(mist, 0.0, 1.0);

    float grey = clamp(flatten, 0.0, 1.0) * 0.15;
    float a = 1.0 - (1.0 - veil) * (1.0 - mist) * (1.0 - grey);
    vec3 col = hazeColor * veil + mistColor * mist + hazeColor * grey;

    // Lightning lights the whole air, most towards the bolt.
    col += vec3(0.75, 0.8, 1.0) * flash * (0.35 + 0.65 * max(dot(dir, normalize(flashDir)), 0.0)) * 0.25;

    // Heat lightning: a glow low over the horizon towards the far storm, lumpy like a lit cloud
    // bank; the sky takes it, hills in front only a little.
    float hl = length(dir.xz);
    if (heatFlash > 0.0 && hl > 0.001)
    {
        float az = acos(clamp(dot(dir.xz / hl, normalize(heatDir)), -1.0, 1.0));
        float el = asin(clamp(dir.y, -1.0, 1.0));
        float w = max(heatShape.x, 0.01), e = max(heatShape.y, 0.01);
        float shape = exp(-(az * az) / (w * w)) * exp(-pow((el - e * 0.5) / e, 2.0));
        shape *= 0.6 + 0.8 * fbm(vec2(az * 9.0, el * 14.0) + heatShape.z);
        col += vec3(1.0, 0.86, 0.75) * heatFlash * shape * (dist > 5000.0 ? 1.0 : 0.25) * 0.6;
    }
    outColor = vec4(col, a);
}
