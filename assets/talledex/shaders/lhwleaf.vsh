#version 330 core
// Falling leaves: quad i belongs to emitter slot i % emitCount. Each leaf runs its own cycle:
// it leaves the crown, flutters down with the wind to the ground under it, lies there and fades.
// In each cycle a leaf falls only with the slot's rate as its chance, so the rate sets how many fall.
layout(location = 0) in vec3 vertexPositionIn;   // x: quad index
layout(location = 1) in vec2 uvIn;               // corner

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

uniform vec4 emitPos[24];     // x, z, leaf bottom, ground (camera-relative)
uniform vec4 emitInfo[24];    // rate, species, crown top, spread
uniform vec4 emitLight[24];   // block light rgb, sun light
uniform int pointLightQuantity;
uniform vec4 pointLights[32];
uniform vec4 pointLightColors[32];
uniform float emitCount;
uniform float leafCount;
uniform vec3 wind;
uniform float autumn;
uniform float amount;

out vec2 uv;
out vec4 color;

const float FallSpeed = 0.9;   // blocks a second
const float LieTime = 5.0;     // seconds on the ground before it is gone

float hash(float n) { return fract(sin(n) * 43758.5453); }

// Surface top under a camera-relative spot from the surface map; ground when off the map, on
// leaves (a crown top is no landing) or when the map is off.
float groundAt(vec2 p, float ground)
{
    if (surfOn < 0.5) return ground;
    ivec2 c = ivec2(floor(p - surfOrigin.xz));
    if (c.x < 0 || c.y < 0 || c.x >= 128 || c.y >= 128) return ground;
    vec4 t = texelFetch(surfMap, c, 0);
    if (t.a < 0.5) return ground;
    int kind = int(t.b * 255.0 + 0.5);
    if (kind == 2) return ground;
    float h = (floor(t.r * 255.0 + 0.5) + floor(t.g * 255.0 + 0.5) * 256.0) / 8.0 + surfOrigin.y;
    return h;
}

vec3 autumnColor(float species)
{
    if (species < 0.5) return vec3(0.72, 0.46, 0.13);   // unknown: ochre
    if (species < 1.5) return vec3(0.92, 0.76, 0.16);   // birch: yellow
    if (species < 2.5) return vec3(0.86, 0.24, 0.07);   // maple: red
    if (species < 3.5) return vec3(0.56, 0.36, 0.15);   // oak: brown
    return vec3(0.36, 0.40, 0.16);                      // hard crown: dull
}

mat3 rotX(float a) { float c = cos(a), s = sin(a); return mat3(1.0, 0.0, 0.0, 0.0, c, s, 0.0, -s, c); }
mat3 rotY(float a) { float c = cos(a), s = sin(a); return mat3(c, 0.0, -s, 0.0, 1.0, 0.0, s, 0.0, c); }
mat3 rotZ(float a) { float c = cos(a), s = sin(a); return mat3(c, s, 0.0, -s, c, 0.0, 0.0, 0.0, 1.0); }

void main()
{
    uv = uvIn;
    float i = floor(vertexPositionIn.x + 0.5);
    int slot = int(mod(i, max(1.0, emitCount)));
    vec4 ep = emitPos[slot];
    vec4 ei = emitInfo[slot];
    color = vec4(0.0);
    gl_Position = vec4(0.0, 0.0, -2.0, 1.0);
    if (i >= leafCount || ei.x <= 0.0) return;

    // The cycle: fall from the crown's lower edge to the ground, then lie.
    float start = ep.z - 0.2 + hash(i * 1.7 + 3.1) * min(1.5, max(0.0, ei.z - ep.z));
    float fallTime = max(0.5, start - ep.w) / FallSpeed;
    float cycle = fallTime + LieTime;
    float tc = time / cycle + hash(i * 3.3 + 0.7);
    float n = floor(tc);
    float t = fract(tc) * cycle;
    float r = hash(i * 12.9 + n * 78.2);
    if (r >= ei.x) return;   // this leaf stays on the tree this cycle

    float r2 = hash(i * 4.1 + n * 19.3), r3 = hash(i * 7.7 + n * 5.9), r4 = hash(i * 2.3 + n * 41.1);
    float ang = r2 * 6.2832;
    vec2 at = ep.xy + vec2(cos(ang), sin(ang)) * ei.w * sqrt(r3);
    float tf = min(t, fallTime);
    // Drift with the wind and a flutter from side to side.
    vec2 drift = wind.xz * tf * (0.6 + 0.4 * r4) + vec2(sin(tf * 2.1 + r2 * 6.0), cos(tf * 1.7 + r3 * 6.0)) * 0.35;
    vec2 xz = at + drift;
    float ground = groundAt(xz, ep.w);
    float y = max(start - FallSpeed * tf + 0.08 * sin(tf * 4.0 + r4 * 6.0), ground + 0.02);
    bool lying = t >= fallTime || y <= ground + 0.02;

    // Tumbling while falling, flat once down.
    mat3 rot = rotY(r3 * 6.2832);
    if (!lying) rot = rotY(r3 * 6.2832 + tf * (1.0 + r4)) * rotX(tf * (2.0 + 3.0 * r2)) * rotZ(tf * (1.5 + 2.0 * r3));
    vec3 center = vec3(xz.x, y, xz.y);
    float size = 0.13 * (0.8 + 0.4 * r4);
    size = max(size, length(center) * pxScale * 1.5);
    vec3 local = rot * vec3((uvIn.x - 0.5) * size, 0.0, (uvIn.y - 0.5) * size);
    vec3 pos = center + local;

    // Fade in just under the crown, fade out on the ground.
    float fade = smoothstep(0.0, 0.4, t) * (1.0 - smoothstep(fallTime + LieTime * 0.5, cycle, t));

    // Tint: summer green towards the species' autumn colour, each leaf a little different.
    vec3 green = vec3(0.28, 0.42, 0.12);
    vec3 tint = mix(green, autumnColor(ei.y), clamp(autumn + (r - 0.5) * 0.3, 0.0, 1.0));
    tint *= 0.85 + 0.3 * r2;

    // Light: the sky as it reaches the ground under the crown, block light there, point lights.
    vec3 normal = rot * vec3(0.0, 1.0, 0.0);
    vec4 el = emitLight[slot];
    vec3 light = skyLight * el.a * (0.6 + 0.4 * abs(dot(normal, sunDir))) + max(el.rgb, lampLight * 0.5);
    for (int k = 0; k < pointLightQuantity && k < 32; k++)
    {
        vec3 d = pointLights[k].xyz - pos;
        light += pointLightColors[k].rgb / (1.0 + dot(d, d));
    }
    vec3 lit = tint * light;

    float dist = length(pos);
    float fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * dist), 0.0, 1.0);
    if (pos.y < flatFogStart) fog = max(fog, 1.0 - exp(-flatFogDensity * dist));
    color = vec4(mix(lit, rgbaFogIn.rgb, fog), fade * amount);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);
}
