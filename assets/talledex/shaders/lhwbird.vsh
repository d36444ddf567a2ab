#version 330 core
// Birds of one flock, one draw. Every bird is the same small flat shape: its index is in
// vertexPositionIn.x, the corner's point of the shape in uvIn. The shader places each bird in its
// flock (a murmuration of starlings, crows on loose rings or strung out when leaving, a V of geese,
// a soaring hawk, wheeling gulls), flaps or glides its wings, sets crows down on their perches,
// keeps birds above the surface map, and lights and fogs them.

layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;
layout(location = 2) in vec4 colorIn;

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

uniform float flockType;    // 0 starlings, 1 crows, 2 geese, 3 hawk, 4 gulls
uniform vec3 flockCenter;   // relative to the camera
uniform vec3 flockVel;
uniform vec3 flockDir;
uniform float flockRadius;
uniform float flockCount;
uniform float flockT;       // seconds since the flock was born
uniform float flockSeed;
uniform float flockLeave;
uniform float amount;
uniform vec4 perch[12];     // crows: perch relative to the flock centre, w = how far down on it
uniform vec4 species;       // size, wing beats a second, beat amplitude, share of time gliding
uniform vec3 albedo;
uniform vec3 shape;         // wing span, body length, tail

out vec4 birdColor;

float hash(float n) { return fract(sin(n * 12.9898 + flockSeed * 78.233) * 43758.5453); }

mat2 turn(float a) { return mat2(cos(a), sin(a), -sin(a), cos(a)); }

// Where bird b flies at time t, relative to the flock centre.
vec3 place(float b, float t)
{
    vec3 fwd = normalize(vec3(flockDir.x, 0.0, flockDir.z) + vec3(1e-4, 0.0, 0.0));
    vec3 side = vec3(-fwd.z, 0.0, fwd.x);
    int kind = int(flockType + 0.5);
    if (kind == 0)
    {
        // a point in a flattened ball, turned about and rippled by slow waves
        vec3 p = vec3(hash(b), hash(b + 0.31), hash(b + 0.67)) * 2.0 - 1.0;
        p *= pow(hash(b + 0.93), 0.33) / max(length(p), 0.001);
        float a = t * 0.35 + p.y * 1.7 + sin(t * 0.13 + flockSeed) * 2.0;
        p.xz = turn(a) * p.xz;
        p.y = p.y * 0.45 + 0.25 * sin(p.x * 2.5 + t * 0.9);
        p.x *= 1.0 + 0.35 * sin(t * 0.21);
        // leaving: the flock draws together and pours down
        p.xz *= 1.0 - 0.6 * flockLeave;
        p.y -= flockLeave * 0.8 * hash(b + 0.5);
        return p * flockRadius;
    }
    if (kind == 1)
    {
        float r = flockRadius * (0.35 + 0.65 * hash(b));
        float w = (hash(b + 0.2) < 0.5 ? -1.0 : 1.0) * (5.0 + 3.0 * hash(b + 0.4)) / max(r, 1.0);
        float a = hash(b + 0.6) * 6.2832 + t * w;
        vec3 ring = vec3(cos(a) * r, (hash(b + 0.8) - 0.5) * 6.0 + sin(t * 0.7 + b), sin(a) * r);
        // leaving crows string out behind the first one
        vec3 line = -fwd * b * 4.0 + side * (hash(b + 0.45) - 0.5) * 8.0 + vec3(0.0, ring.y * 0.5, 0.0);
        return mix(ring, line, flockLeave);
    }
    if (kind == 2)
    {
        // b 0 leads, the others alternate right and left down the arms of the V
        float rank = floor((b + 1.0) * 0.5);
        float s = mod(b, 2.0) < 0.5 ? 1.0 : -1.0;
        return -fwd * rank * 2.3 + side * s * rank * 1.9
            + vec3(0.0, sin(t * 0.8 + b) * 0.3, 0.0) + fwd * sin(t * 0.5 + b * 1.3) * 0.4;
    }
    if (kind == 3)
    {
        float r = flockRadius * (1.0 - 0.25 * b);
        float a = hash(b + 0.1) * 6.2832 + t * (7.0 + 2.0 * hash(b)) / max(r, 1.0);
        return vec3(cos(a) * r, b * 4.0 + sin(t * 0.3 + b) * 2.0, sin(a) * r);
    }
    // gulls: each on its own circle somewhere in the cloud
    vec2 c = (vec2(hash(b + 0.15), hash(b + 0.35)) * 2.0 - 1.0) * flockRadius * 0.5;
    float r = 4.0 + hash(b + 0.25) * flockRadius * 0.5;
    float a = hash(b + 0.55) * 6.2832 + t * (hash(b + 0.65) < 0.5 ? -1.0 : 1.0) * (5.0 + 2.0 * hash(b + 0.75)) / r;
    return vec3(c.x + cos(a) * r, (hash(b + 0.85) - 0.5) * 10.0 + sin(t * 0.4 + b) * 2.0, c.y + sin(a) * r);
}

void main()
{
    float b = vertexPositionIn.x;
    if (b >= flockCount)
    {
        // birds past the shown count stay out of view
        gl_Position = vec4(0.0, 0.0, 2.0, 1.0);
        birdColor = vec4(0.0);
        return;
    }
    float t = flockT;
    vec3 p = place(b, t);
    vec3 heading = place(b, t + 0.1) - p + flockVel * 0.1;

    // crows going down on their perches fold their wings
    float down = 0.0;
    if (int(flockType + 0.5) == 1 && b < 12.0)
    {
        vec4 pr = perch[int(b)];
        down = smoothstep(0.0, 1.0, pr.w);
        p = mix(p, pr.xyz, down);
        heading = mix(heading, flockDir, down);
    }

    vec3 wp = flockCenter + p;
    // flying birds keep above the surface under them
    if (surfOn > 0.5 && down < 0.5)
    {
        ivec2 cell = ivec2(floor(wp.xz - surfOrigin.xz));
        if (cell.x >= 0 && cell.y >= 0 && cell.x < 128 && cell.y < 128)
        {
            vec4 s = texelFetch(surfMap, cell, 0);
            float h8 = floor(s.r * 255.0 + 0.5) + floor(s.g * 255.0 + 0.5) * 256.0;
            if (h8 > 0.0) wp.y = max(wp.y, h8 / 8.0 + surfOrigin.y + 1.0);
        }
    }

    // the bird's own frame: forward along its flight, level wings
    vec3 fwd = length(heading) > 1e-4 ? normalize(heading) : vec3(flockDir.x, 0.0, flockDir.z + 1e-4);
    fwd = normalize(vec3(fwd.x, clamp(fwd.y, -0.4, 0.4), fwd.z));
    vec3 right = normalize(cross(fwd, vec3(0.0, 1.0, 0.0)) + vec3(1e-4, 0.0, 0.0));
    vec3 up = cross(right, fwd);

    // wings beat, or hold still for the share of time the kind glides
    float flap = 0.15;
    if (fract(t * 0.12 + hash(b + 0.7)) >= species.w)
        flap = sin(t * species.y * 6.2832 + hash(b + 0.9) * 6.2832) * species.z;
    float fold = mix(1.0, 0.3, down);
    flap *= 1.0 - down;

    bool tail = uvIn.y < -0.3;
    bool wing = !tail && abs(uvIn.x) > 0.1;
    float lat = uvIn.x * (tail ? shape.z : wing ? shape.x * fold : 1.0);
    float along = tail ? -0.18 * shape.y + (uvIn.y + 0.18) * shape.z : uvIn.y * shape.y;
    float lift = wing ? (abs(uvIn.x) - 0.06) * shape.x * fold * flap : 0.0;

    // never smaller than about a pixel; such far birds are fainter instead
    float dist = length(wp);
    float size = species.x * (0.85 + 0.3 * hash(b + 0.11));
    float seen = max(size, dist * pxScale * 1.2);
    wp += (right * lat + fwd * along + up * lift) * seen;

    gl_Position = projectionMatrix * modelViewMatrix * vec4(wp, 1.0);

    float sunSide = max(0.0, dot(up, normalize(sunDir + vec3(0.0, 1e-4, 0.0))));
    vec3 col = albedo * (skyLight * (0.7 + 0.3 * sunSide) + lampLight);
    float fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * dist), 0.0, 1.0);
    if (wp.y < flatFogStart) fog = max(fog, clamp(1.0 - exp(-flatFogDensity * dist), 0.0, 1.0));
    birdColor = vec4(mix(col, rgbaFogIn.rgb, fog), amount * colorIn.a * clamp(size / seen, 0.35, 1.0));
}
