#version 330 core
// Drips off roof edges. The 3072 slots cover the 32 x 32 surface map cells around the camera's cell,
// three slots a cell. A slot looks at one neighbour of its cell (picked by hash): where that neighbour's
// top stands at least 1.5 blocks above the cell's own (an eave over open ground), a drip forms at the
// edge, falls to the ground and forms again on its own beat. The hashes use the cell's wrapped world
// position, so drips keep their places as the map moves. dripAmt decides how many slots drip and how
// clearly; drips fade out towards 16 blocks.

layout(location = 0) in vec3 vertexPositionIn;   // x: slot index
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

uniform vec2 dripCell;
uniform vec2 mapWorld;
uniform float dripAmt;

out vec2 uv;
out vec4 color;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

// World top and kind of a map cell; kind -1 off the map.
float cellTop(ivec2 c, out float kind)
{
    kind = -1.0;
    if (surfOn < 0.5 || c.x < 0 || c.y < 0 || c.x >= 128 || c.y >= 128) return 0.0;
    vec4 t = texelFetch(surfMap, c, 0);
    if (t.a < 0.5) return 0.0;
    kind = floor(t.b * 255.0 + 0.5);
    return (floor(t.r * 255.0 + 0.5) + floor(t.g * 255.0 + 0.5) * 256.0) / 8.0;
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
}

void main()
{
    uv = uvIn;
    int slot = int(vertexPositionIn.x);
    int cellNo = slot % 1024;
    ivec2 c = ivec2(dripCell) + ivec2(cellNo % 32 - 16, cellNo / 32 - 16);
    ivec2 w = ivec2(mapWorld) + c;
    uint seed = mixu(uint(w.x) * 73856093u ^ uint(w.y) * 19349663u) + uint(slot / 1024) * 2654435761u;
    int side = int(rnd(seed) * 4.0);
    ivec2 dir = side == 0 ? ivec2(1, 0) : side == 1 ? ivec2(-1, 0) : side == 2 ? ivec2(0, 1) : ivec2(0, -1);
    float kc, kn;
    float ground = cellTop(c, kc);
    float eave = cellTop(c + dir, kn);
    if (kc < 0.0 || kn < 0.0 || kn == 1.0 || eave - ground < 1.5 || rnd(seed + 1u) > dripAmt)
    {
        hide();
        return;
    }
    // The drip's beat: it hangs, lets go and falls under gravity to the ground.
    float period = 0.7 + 1.6 * rnd(seed + 2u);
    float t = fract(time / period + rnd(seed + 3u)) * period;
    float fallTime = sqrt(2.0 * (eave - ground) / 20.0);
    float hang = period - fallTime;
    float y, speed;
    if (t < hang) { y = eave - 0.05 * t / max(hang, 0.01); speed = 0.0; }
    else { float s = t - hang; y = eave - 0.05 - 10.0 * s * s; speed = 20.0 * s; }
    if (y < ground) { hide(); return; }

    vec2 along = vec2(dir.y, dir.x) * (rnd(seed + 4u) - 0.5) * 0.8;
    vec3 p = vec3(float(c.x) + 0.5 + float(dir.x) * 0.45 + along.x + surfOrigin.x,
                  y + surfOrigin.y,
                  float(c.y) + 0.5 + float(dir.y) * 0.45 + along.y + surfOrigin.z);
    float dist = max(length(p), 0.1);
    float width = max(0.02, pxScale * dist * 1.2);
    float len = 0.05 + speed * 0.03;
    vec3 right = normalize(vec3(-p.z, 0.0, p.x) + vec3(1e-5, 0.0, 0.0));
    vec3 pos = p + right * (uvIn.x - 0.5) * width + vec3(0.0, uvIn.y * len, 0.0);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);

    float toSun = pow(max(0.0, dot(normalize(p), sunDir)), 6.0) * 0.5;
    vec3 lit = vec3(0.7, 0.76, 0.82) * (skyLight + lampLight) + skyLight * toSun;
    float fade = 1.0 - smoothstep(12.0, 16.0, length(p.xz));
    float f = fogAt(p);
    color = vec4(mix(lit, rgbaFogIn.rgb, f), (0.3 + 0.5 * dripAmt) * fade * (0.02 / width) * (1.0 - f));
}
