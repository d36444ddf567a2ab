#version 330 core
// Rain streaks. Quad i is one drop, placed by hash in a box that repeats around the camera and is
// carried by the layer's drift (wind and fall). It is stretched along its motion relative to the
// camera over the streak time, kept at least a pixel wide, faded across the layer's ring and hidden
// below the surface map's top (roofs and ground). Hail makes short, thick, white stones.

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

uniform vec3 camVel;
uniform float streakTime;
uniform float dropWidth;
uniform vec3 fallVel;
uniform float hail;
uniform float amount;
uniform vec3 boxSize;
uniform vec3 boxCam;
uniform vec3 boxDisp;
uniform float dropCount;
uniform float layerSeed;
uniform vec2 fadeRing;

out vec2 uv;
out vec4 color;
flat out float stone;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

// Top of the surface map cell under a camera-relative xz (camera-relative y); very low off the map.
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
    uv = uvIn;
    stone = hail;
    float i = vertexPositionIn.x;
    uint id = uint(i) * 3u + uint(layerSeed) * 131071u;
    vec3 h = vec3(rnd(id), rnd(id + 1u), rnd(id + 2u));
    // The drop's place in its cell, moved by the drift, taken to the cell around the camera.
    vec3 p = mod(h * boxSize + boxDisp - boxCam + boxSize * 0.5, boxSize) - boxSize * 0.5;

    float d = length(p.xz);
    float ring = (fadeRing.x > 0.0 ? smoothstep(fadeRing.x - 1.0, fadeRing.x + 1.0, d) : 1.0)
        * (1.0 - smoothstep(fadeRing.y - 2.0, fadeRing.y, d));
    if (i >= dropCount || ring <= 0.0 || p.y < surfTop(p.xz))
    {
        gl_Position = vec4(2.0, 2.0, 2.0, 1.0);   // outside the clip volume: nothing drawn
        color = vec4(0.0);
        return;
    }

    // The streak: what the eye sees the drop travel during the exposure, relative to the moving camera.
    vec3 v = fallVel - camVel;
    float speed = max(length(v), 0.001);
    vec3 dir = v / speed;
    float len = speed * streakTime * mix(1.0, 0.25, hail);
    float width = dropWidth * mix(1.0, 5.0, hail);
    // Never thinner than about a pixel; a drop widened so is made fainter to keep its weight.
    float dist = max(length(p), 0.1);
    float shown = max(width, pxScale * dist * 1.2);
    vec3 side = normalize(cross(dir, p) + vec3(1e-5, 0.0, 0.0));
    vec3 pos = p - dir * len * (1.0 - uvIn.y) + side * (uvIn.x - 0.5) * shown;
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);

    vec3 base = mix(vec3(0.62, 0.68, 0.76), vec3(0.92, 0.94, 0.97), hail);
    // Drops against the sun light up; each glints a little on its own beat.
    float toSun = pow(max(0.0, dot(normalize(p), sunDir)), 6.0) * 0.6;
    float glint = 0.85 + 0.15 * sin(time * 7.0 + h.x * 40.0);
    vec3 lit = base * (skyLight + lampLight) * glint + skyLight * toSun;
    float f = fogAt(p);
    color = vec4(mix(lit, rgbaFogIn.rgb, f), amount * ring * mix(0.35, 0.9, hail) * (width / shown) * (1.0 - 0.5 * f));
}
