#version 330 core
// Sky pass (premultiplied alpha): cirrus drawn out along the high wind, the rainbow opposite a low
// sun after rain, stars turning with starAngle, the moon's glow, meteors (one every ~45 s of a clear
// night, every ~7 s in the trial, some of them fireballs) and a comet with its tail away from the
// sun. All of it needs a clear sky; stars, meteors and the comet need the night.
in vec3 rayDir;
out vec4 outColor;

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

uniform vec3 sunPos;
uniform vec3 moonPos;
uniform float clear;
uniform float cirrus;
uniform vec2 cirrusOff;
uniform float rainbow;
uniform float daylight;
uniform float moonBright;
uniform vec2 windDir;
uniform float starAngle;
uniform float exposure;
uniform float meteorTest;
uniform float nightSeed;
uniform vec4 comet;        // head direction, brightness
uniform vec4 cometShape;   // tail length (radians), curve
uniform float skyPass;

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
    for (int i = 0; i < 5; i++) { s += a * noise(p); p = p * 2.07 + 13.3; a *= 0.5; }
    return s;
}

// Colour of a rainbow band: 0 violet, 1 red.
vec3 hueOf(float t)
{
    float h = (1.0 - t) * 0.75;
    return clamp(vec3(abs(h * 6.0 - 3.0) - 1.0, 2.0 - abs(h * 6.0 - 2.0), 2.0 - abs(h * 6.0 - 4.0)), 0.0, 1.0);
}

vec3 rotate(vec3 v, vec3 axis, float a)
{
    return v * cos(a) + cross(axis, v) * sin(a) + axis * dot(axis, v) * (1.0 - cos(a));
}

// Brightness of a thin line from a to b (unit vectors) at d, about w wide.
float streak(vec3 d, vec3 a, vec3 b, float w, out float along)
{
    vec3 ab = b - a;
    along = clamp(dot(d - a, ab) / max(dot(ab, ab), 1e-8), 0.0, 1.0);
    float r = length(d - (a + ab * along));
    return exp(-(r * r) / (w * w));
}

// One meteor of a time slot: where it starts, which way it runs and when; fireballs are brighter.
vec3 meteor(vec3 d, float slot, float period, float lane)
{
    vec2 k = vec2(slot + lane * 101.0, nightSeed);
    if (hash(k + 3.1) > (meteorTest > 0.5 ? 0.95 : 0.7)) return vec3(0.0);
    float t0 = hash(k + 1.7) * (period - 1.5);
    float len = 0.5 + 0.5 * hash(k + 2.9);
    float t = (mod(time, period) - t0) / len;
    if (t < 0.0 || t > 1.0) return vec3(0.0);
    float az = hash(k + 5.3) * 6.2832, el = 0.35 + 0.6 * hash(k + 7.1);
    vec3 start = vec3(cos(el) * cos(az), sin(el), cos(el) * sin(az));
    vec3 side = normalize(cross(start, vec3(0.0, 1.0, 0.0)));
    float tilt = (hash(k + 9.7) - 0.5) * 2.0;
    vec3 run = normalize(side * tilt - vec3(0.0, 1.0, 0.0) * 0.6 + side * 0.3);
    bool fire = hash(k + 11.3) > (meteorTest > 0.5 ? 0.6 : 0.85);
    float arc = fire ? 0.35 : 0.2;
    vec3 head = normalize(start + run * arc * t);
    vec3 tail = normalize(start + run * arc * max(t - 0.35, 0.0));
    float along;
    float w = pxScale * (fire ? 3.5 : 1.5);
    float s = streak(d, tail, head, w, along);
    float fade = sin(t * 3.1416);
    vec3 col = fire ? vec3(1.0, 0.85, 0.6) : vec3(0.85, 0.9, 1.0);
    return col * s * along * fade * (fire ? 3.0 : 1.2);
}

void main()
{
    vec3 d = normalize(rayDir);
    float above = smoothstep(-0.02, 0.06, d.y);
    float night = (1.0 - daylight) * (1.0 - daylight);
    vec3 add = vec3(0.0);   // light that only adds
    float a = 0.0;          // how much of the sky behind the cirrus veils
    vec3 veil = vec3(0.0);

    // Stars: one at most in each cell of a turning grid, twinkling.
    vec3 pole = normalize(vec3(0.0, 0.55, -0.83));
    vec3 s = rotate(d, pole, -starAngle);
    vec2 sc = vec2(atan(s.z, s.x), asin(clamp(s.y, -1.0, 1.0))) * 60.0;
    vec2 cell = floor(sc), f = fract(sc) - 0.5;
    float h = hash(cell);
    if (h > 0.92)
    {
        vec2 off = vec2(hash(cell + 1.3), hash(cell + 2.7)) - 0.5;
        float r = length(f - off * 0.6) / max(pxScale * 60.0 * 1.2, 0.01);
        float twinkle = 0.7 + 0.3 * sin(time * (3.0 + h * 5.0) + h * 40.0);
        add += mix(vec3(0.8, 0.85, 1.0), vec3(1.0, 0.9, 0.75), hash(cell + 4.1)) * exp(-r * r) * pow(hash(cell + 3.3), 3.0) * twinkle * 1.5 * night;
    }

    // The moon's glow, dimmed by its phase and by an eclipse.
    float m = dot(d, normalize(moonPos));
    add += vec3(0.75, 0.8, 0.9) * (exp((m - 1.0) * 400.0) * 0.35 + exp((m - 1.0) * 40.0) * 0.08) * moonBright * (1.0 - 0.8 * daylight);

    // Meteors, in two lanes so that one may overlap the next.
    float period = meteorTest > 0.5 ? 7.0 : 45.0;
    float slot = floor(time / period);
    add += (meteor(d, slot, period, 0.0) + meteor(d, slot, period, 1.0)) * night;

    // The comet: head and coma, and a tail pointing away from the sun, bent by its curve.
    if (comet.w > 0.001)
    {
        vec3 hd = normalize(comet.xyz);
        vec3 away = -normalize(sunPos) - hd * dot(-normalize(sunPos), hd);
        vec3 tdir = length(away) > 1e-3 ? normalize(away) : normalize(cross(hd, vec3(1.0, 0.0, 0.0)));
        vec3 side = cross(hd, tdir);
        vec3 q = d - hd;
        float x = dot(q, tdir) / max(cometShape.x, 0.01), y = dot(q, side);
        float glow = exp(-dot(q, q) / 0.00004) * 2.0 + exp(-dot(q, q) / 0.0006) * 0.3;
        float tail = 0.0;
        if (x > 0.0 && x < 1.0 && dot(d, hd) > 0.0)
        {
            float yc = cometShape.y * cometShape.x * x * x * 0.3;
            float w = 0.004 + 0.03 * x;
            tail = pow(1.0 - x, 1.5) * exp(-pow((y - yc) / w, 2.0));
        }
        add += (vec3(1.0) * glow + vec3(0.7, 0.85, 1.0) * tail * 0.6) * comet.w * night;
    }

    // Rainbow: red outside at 42 degrees from the point opposite the sun, violet inside; a faint
    // second bow at 51 degrees with the colours the other way round.
    float ang = degrees(acos(clamp(dot(d, -normalize(sunPos)), -1.0, 1.0)));
    float t1 = (ang - 40.6) / 1.8, t2 = (53.0 - ang) / 2.4;
    vec3 bow = vec3(0.0);
    if (t1 > 0.0 && t1 < 1.0) bow += hueOf(t1) * sin(t1 * 3.1416);
    if (t2 > 0.0 && t2 < 1.0) bow += hueOf(t2) * sin(t2 * 3.1416) * 0.35;
    add += bow * rainbow * 0.35;

    // Cirrus on a high plane, stretched along the wind and drifting; lit by the sun (warmer when it
    // is low, bright towards it) or faintly by the night sky.
    if (d.y > 0.01 && cirrus > 0.0)
    {
        vec2 p = d.xz / (d.y + 0.08);
        vec2 wd = normalize(windDir + vec2(1e-4));
        vec2 r = vec2(dot(p, wd), dot(p, vec2(-wd.y, wd.x)));
        float n = fbm(vec2(r.x * 0.35, r.y * 2.2) + cirrusOff * 30.0);
        float den = smoothstep(0.45, 0.8, n) * cirrus * smoothstep(0.01, 0.15, d.y);
        float sunUp = clamp(normalize(sunPos).y * 4.0, 0.0, 1.0);
        vec3 sunCol = mix(vec3(1.0, 0.6, 0.45), vec3(1.0, 0.97, 0.93), sunUp);
        vec3 lit = sunCol * daylight * (0.8 + 0.6 * pow(max(dot(d, normalize(sunPos)), 0.0), 8.0)) + skyLight * 0.15;
        veil = lit * den;
        a = den * 0.55;
    }

    vec3 col = (add * above * (1.0 - a) + veil) * clear * exposure * skyPass;
    outColor = vec4(col, a * clear * skyPass);
}
