#version 330 core
// Mosquitoes: one tiny camera-facing quad per insect. The quad index is in position.x, the corner
// in uv. Each insect orbits its own home point in the swarm's ellipsoid and jitters fast; the swarm
// sways with the wind and stays above the surface map. With swarmPests = 1 the group circles the
// camera's head instead (centre 0, size 1).
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform float pxScale;
uniform float time;
uniform sampler2D surfMap;
uniform vec3 surfOrigin;
uniform float surfOn;
uniform vec3 wind;
uniform vec3 swarmCenter;
uniform vec3 swarmSize;
uniform float swarmCount;
uniform float swarmSeed;
uniform float swarmPests;

out vec2 uv;
out vec3 worldPos;

float hash(float n) { return fract(sin(n * 12.9898 + 78.233) * 43758.5453); }

void main()
{
    float i = vertexPositionIn.x;
    uv = uvIn;
    if (i >= swarmCount) { gl_Position = vec4(0.0, 0.0, -2.0, 1.0); worldPos = vec3(0.0); return; }
    float s = swarmSeed * 0.173 + i * 1.618;
    vec3 h = vec3(hash(s), hash(s + 3.1), hash(s + 7.7));
    // a slow orbit around the home point and a quick jitter on top
    vec3 orbit = vec3(sin(time * (1.3 + h.x * 1.7) + h.y * 6.283),
                      0.6 * sin(time * (2.1 + h.z * 1.5) + h.x * 6.283),
                      cos(time * (1.1 + h.y * 1.9) + h.z * 6.283));
    vec3 jitter = 0.03 * vec3(sin(time * 23.0 + h.z * 40.0), sin(time * 19.0 + h.x * 40.0), sin(time * 29.0 + h.y * 40.0));
    vec3 home = (h * 2.0 - 1.0) * 0.65;
    vec3 p = swarmCenter + (home + 0.35 * orbit) * swarmSize + jitter + wind * 0.15 * sin(time * 0.7 + h.x * 6.283);
    // pests: a shell of 0.3 to 0.7 blocks around the eye
    vec3 dir = normalize(home + vec3(0.0, 0.001, 0.0));
    vec3 pest = dir * (0.3 + 0.4 * h.y) + 0.15 * orbit + jitter;
    p = mix(p, pest, swarmPests);
    if (surfOn > 0.5 && swarmPests < 0.5)
    {
        ivec2 t = ivec2(floor(p.xz - surfOrigin.xz));
        vec4 c = texelFetch(surfMap, clamp(t, ivec2(0), ivec2(127)), 0);
        float top = (c.r * 255.0 + c.g * 255.0 * 256.0) / 8.0 + surfOrigin.y;
        if (t == clamp(t, ivec2(0), ivec2(127)) && c.a > 0.0) p.y = max(p.y, top + 0.15);
    }
    worldPos = p;
    vec4 v = modelViewMatrix * vec4(p, 1.0);
    // at least a pixel and a half wide at any distance
    float size = max(0.025, 1.5 * pxScale * max(0.05, -v.z));
    v.xy += (uvIn - 0.5) * size;
    gl_Position = projectionMatrix * v;
}
