#version 330 core
// Mosquitoes: a dark round speck lit by sky and lamp light, glinting against the sun, fading into
// the fog; amount is the swarm's visibility.
in vec2 uv;
in vec3 worldPos;

uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;
uniform float flatFogDensity;
uniform float flatFogStart;
uniform vec3 skyLight;
uniform vec3 lampLight;
uniform vec3 sunDir;
uniform float amount;

layout(location = 0) out vec4 outColor;

void main()
{
    float r = length(uv - 0.5);
    float a = amount * (1.0 - smoothstep(0.3, 0.5, r));
    if (a < 0.01) discard;
    float dist = length(worldPos);
    vec3 light = clamp(skyLight + lampLight, 0.0, 1.2);
    float glint = 0.5 * pow(max(0.0, dot(worldPos / max(dist, 0.001), sunDir)), 8.0);
    vec3 col = vec3(0.08, 0.07, 0.06) * light + glint * light;
    float fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * dist), 0.0, 1.0);
    if (worldPos.y < flatFogStart) fog = max(fog, 1.0 - exp(-flatFogDensity * dist));
    outColor = vec4(mix(col, rgbaFogIn.rgb, fog), a * (1.0 - fog * rgbaFogIn.a * 0.5));
}
