#version 330 core
// Snow flakes. Quad i is one flake, placed by hash in a box that repeats around the camera and is
// carried by the layer's drift (wind and a slow fall). Each flake sways on its own beat, gusts swirl
// it through an eddy field that moves with the air, and wet snow falls as smaller, greyer flakes.
// The quad faces the camera, is stretched a little along its motion relative to the camera, kept at
// least a pixel wide, faded across the layer's ring and hidden below the surface map's top.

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
uniform vec3 fallVel;
uniform float amount;
uniform float flakeSize;
uniform float sway;
uniform float wet;
uniform float gustAmt;
uniform vec3 eddyCam;
uniform vec3 boxSize;
uniform vec3 boxCam;
uniform vec3 boxDisp;
uniform float dropCount;
uniform float layerSeed;
uniform vec2 fadeRing;

out vec2 uv;
out vec4 color;

uint mixu(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }
float rnd(uint x) { return float(mixu(x) >> 8) / 16777216.0; }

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
    float i = vertexPositionIn.x;
    uint id = uint(i) * 4u + uint(layerSeed) * 131071u;
    vec3 h = vec3(rnd(id), rnd(id + 1u), rnd(id + 2u));
    float k = rnd(id + 3u);
    vec3 p = mod(h * boxSize + boxDisp - boxCam + boxSize * 0.5, boxSize) - boxSize * 0.5;

    // Sway: each flake wanders on its own beat, more in the wind.
    float beat = time * (1.1 + k) + k * 6.283;
    p.x += sway * 0.35 * sin(beat);
    p.z += sway * 0.35 * cos(beat * 0.8 + h.x * 6.283);
    // Gust eddies: a swirl field fixed in the moving air.
    vec3 q = p + eddyCam;
    p += gustAmt * 0.9 * vec3(sin(q.z * 0.35 + time * 1.7), 0.5 * sin(q.x * 0.3 + q.z * 0.2 + time * 1.3), cos(q.x * 0.35 - time * 1.5));

    float d = length(p.xz);
    float ring = (fadeRing.x > 0.0 ? smoothstep(fadeRing.x - 1.0, fadeRing.x + 1.0, d) : 1.0)
        * (1.0 - smoothstep(fadeRing.y - 2.0, fadeRing.y, d));
    if (i >= dropCount || ring <= 0.0 || p.y < surfTop(p.xz))
    {
        gl_Position = vec4(2.0, 2.0, 2.0, 1.0);
        color = vec4(0.0);
        return;
    }

    float dist = max(length(p), 0.1);
    float size = flakeSize * (0.6 + 0.8 * k) * (1.0 - 0.25 * wet);
    float shown = max(size, pxScale * dist * 1.5);
    // Camera-facing corners from the view matrix's rows.
    vec3 right = vec3(modelViewMatrix[0][0], modelViewMatrix[1][0], modelViewMatrix[2][0]);
    vec3 up = vec3(modelViewMatrix[0][1], modelViewMatrix[1][1], modelViewMatrix[2][1]);
    vec3 v = fallVel - camVel;
    vec3 pos = p + (right * (uvIn.x - 0.5) + up * (uvIn.y - 0.5)) * shown - v * 0.012 * (uvIn.y - 0.5);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);

    vec3 base = mix(vec3(0.96, 0.97, 1.0), vec3(0.78, 0.82, 0.88), wet);
    float toSun = pow(max(0.0, dot(normalize(p), sunDir)), 8.0) * 0.3;
    vec3 lit = base * (skyLight + lampLight) + skyLight * toSun;
    float f = fogAt(p);
    float a = amount * ring * mix(0.85, 0.55, wet) * (size / shown) * (size / shown);
    color = vec4(mix(lit, rgbaFogIn.rgb, f), a * (1.0 - 0.5 * f));
}
