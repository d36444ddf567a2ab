#version 330 core
// Motes and seed fluff: each quad is one speck kept in a box around the camera that repeats
// every period (camFrac is the camera's place within it), so specks stay put in the world while
// the camera moves. Mode 0: dust under a canopy, drifting slowly and glinting in the sun.
// Mode 1: seed fluff in the open, carried by the wind and sinking slowly.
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

uniform vec3 wind;
uniform float mode;
uniform vec3 camFrac;
uniform float moteCount;
uniform float amount;
uniform float sunLit;

out vec2 uv;
out vec4 color;
flat out float fluff;

float hash(float n) { return fract(sin(n) * 43758.5453); }

void main()
{
    uv = uvIn;
    fluff = mode;
    float i = floor(vertexPositionIn.x + 0.5);
    color = vec4(0.0);
    gl_Position = vec4(0.0, 0.0, -2.0, 1.0);
    if (i >= moteCount) return;

    bool dust = mode < 0.5;
    vec3 period = dust ? vec3(14.0, 7.0, 14.0) : vec3(22.0, 10.0, 22.0);
    vec3 r = vec3(hash(i * 1.3 + mode * 7.0), hash(i * 2.9 + 1.1 + mode * 3.0), hash(i * 5.7 + 2.3 + mode * 5.0));
    float ph = hash(i * 9.1 + 4.7) * 6.2832;
    vec3 drift;
    if (dust)
        drift = vec3(sin(time * 0.13 + ph), sin(time * 0.09 + ph * 1.7) + time * 0.01, cos(time * 0.11 + ph * 0.6)) * 0.6;
    else
        drift = wind * time * 0.7 + vec3(sin(time * 0.5 + ph) * 0.4, -0.08 * time + sin(time * 0.8 + ph) * 0.3, cos(time * 0.4 + ph) * 0.4);
    vec3 p = mod(r * period + drift - camFrac, period) - period * 0.5;

    // Fade towards the box's faces so a speck wrapping round is not seen to jump.
    vec3 e = 1.0 - smoothstep(period * 0.35, period * 0.5, abs(p));
    float fade = e.x * e.y * e.z;

    // The surface under the speck: dust only below a crown, fluff only above the surface.
    if (surfOn > 0.5)
    {
        ivec2 c = ivec2(floor(p.xz - surfOrigin.xz));
        if (c.x >= 0 && c.y >= 0 && c.x < 128 && c.y < 128)
        {
            vec4 t = texelFetch(surfMap, c, 0);
            if (t.a > 0.5)
            {
                float top = (floor(t.r * 255.0 + 0.5) + floor(t.g * 255.0 + 0.5) * 256.0) / 8.0 + surfOrigin.y;
                int kind = int(t.b * 255.0 + 0.5);
                if (dust && (kind != 2 || p.y > top)) fade = 0.0;
                if (!dust && p.y < top) fade = 0.0;
            }
        }
    }
    if (fade <= 0.0) return;

    float dist = length(p);
    float size = (dust ? 0.025 : 0.07) * (0.7 + 0.6 * hash(i * 3.7 + 8.1));
    size = max(size, dist * pxScale * 1.2);
    vec3 right = vec3(modelViewMatrix[0][0], modelViewMatrix[1][0], modelViewMatrix[2][0]);
    vec3 up = vec3(modelViewMatrix[0][1], modelViewMatrix[1][1], modelViewMatrix[2][1]);
    vec3 pos = p + (right * (uvIn.x - 0.5) + up * (uvIn.y - 0.5)) * size;

    vec3 rgb;
    float a;
    if (dust)
    {
        // Glints: brighter looking towards the sun, twinkling as a speck turns.
        float twinkle = 0.5 + 0.5 * sin(time * (1.5 + 2.0 * r.x) + ph);
        float towards = pow(max(dot(normalize(p), sunDir), 0.0), 4.0);
        rgb = vec3(1.0, 0.92, 0.75) * (skyLight * 0.6 + lampLight + sunLit * (0.8 + 2.0 * towards) * twinkle);
        a = (0.25 + 0.75 * sunLit * twinkle) * 0.8;
    }
    else
    {
        rgb = vec3(0.96, 0.95, 0.9) * (skyLight + lampLight) * (0.7 + 0.3 * sunLit);
        a = 0.85;
    }

    float fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * dist), 0.0, 1.0);
    if (p.y < flatFogStart) fog = max(fog, 1.0 - exp(-flatFogDensity * dist));
    color = vec4(mix(rgb, rgbaFogIn.rgb, fog), a * fade * amount);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(pos, 1.0);
}
