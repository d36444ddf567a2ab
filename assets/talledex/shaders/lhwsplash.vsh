#version 330 core
// Splashes where the rain lands. Quad i is one splash spot in a square box around the camera; every
// 0.6 s it moves to a new hashed spot fixed in the world and lives there once. The surface map gives
// the spot's top and kind: water gets a flat ring spreading out, solid ground, leaves and ice a small
// crown of droplets facing the camera (hail a bouncing stone), snow and hot cells nothing. Fewer spots
// are active in light rain; they fade towards the box's edge.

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

uniform float boxSize;
uniform vec2 boxCam;
uniform float alphaMul;
uniform float hail;
uniform float dropCount;
uniform float amount;

out vec2 uv;
out vec4 color;
flat out float shape;   // 0 crown, 1 ring, 2 stone
out float life;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

// Top (camera-relative y) and kind of the surface map cell under a camera-relative xz; kind -1 off the map.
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

void hide()
{
    gl_Position = vec4(2.0, 2.0, 2.0, 1.0);
    color = vec4(0.0);
    shape = 0.0;
    life = 1.0;
}

void main()
{
    uv = uvIn;
    float i = vertexPositionIn.x;
    uint id = uint(i);
    float phase = time / 0.6 + rnd(id * 5u);
    uint cycle = uint(floor(phase));
    life = fract(phase);
    uint sid = mixu(id * 7919u + cycle * 104729u);
    // A spot fixed in the world for this cycle, taken to the box around the camera.
    vec2 spot = vec2(rnd(sid), rnd(sid + 1u)) * boxSize;
    vec2 xz = mod(spot - boxCam + boxSize * 0.5, boxSize) - boxSize * 0.5;
    float kind;
    float top = surfTop(xz, kind);
    if (i >= dropCount || rnd(sid + 2u) > amount || kind < 0.0 || kind == 3.0 || kind == 4.0)
    {
        hide();
        return;
    }
    vec3 p = vec3(xz.x, top, xz.y);
    float dist = max(length(p), 0.1);
    vec3 pos;
    if (kind == 1.0)
    {
        // A ring on the water, spreading out flat.
        shape = 1.0;
        float r = max(0.06 + 0.34 * life, pxScale * dist);
        pos = p + vec3((uvIn.x - 0.5) * 2.0 * r, 0.01, (uvIn.y - 0.5) * 2.0 * r);
    }
    else
    {
        // A crown (or a bouncing stone) standing on the ground, turned to the camera.
        shape = hail > 0.5 ? 2.0 : 0.0;
        float w = max(kind == 2.0 ? 0.12 : 0.18, pxScale * dist * 2.0);
        vec3 side = normalize(vec3(-p.z, 0.0, p.x) + vec3(1e-5, 0.0, 0.0));
        pos = p + side * (uvIn.x - 0.5) * w + vec3(0.0, uvIn.y * w * (hail > 0.5 ? 1.6 : 0.7), 0.0);
    }
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);

    vec3 base = mix(vec3(0.75, 0.8, 0.86), vec3(0.93, 0.95, 0.98), hail);
    float toSun = pow(max(0.0, dot(normalize(p), sunDir)), 6.0) * 0.4;
    vec3 lit = base * (skyLight + lampLight) + skyLight * toSun;
    float edge = 1.0 - smoothstep(boxSize * 0.3, boxSize * 0.5, length(xz));
    float f = fogAt(p);
    color = vec4(mix(lit, rgbaFogIn.rgb, f), alphaMul * (0.5 + 0.5 * amount) * edge * (1.0 - f));
}
