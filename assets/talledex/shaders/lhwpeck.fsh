#version 330 core
// The woodpecker: flat colours by index (black, white, red crown, beak, buff), a face normal from
// the screen derivatives for sun shading, sky and lamp light, fog, and amount as fade.
in vec3 worldPos;
flat in int colorIndex;

uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;
uniform float flatFogDensity;
uniform float flatFogStart;
uniform vec3 skyLight;
uniform vec3 lampLight;
uniform vec3 sunDir;
uniform float pxScale;
uniform float amount;

layout(location = 0) out vec4 outColor;

void main()
{
    vec3 col = colorIndex == 0 ? vec3(0.04, 0.04, 0.05)
             : colorIndex == 1 ? vec3(0.88, 0.87, 0.84)
             : colorIndex == 2 ? vec3(0.75, 0.06, 0.05)
             : colorIndex == 3 ? vec3(0.55, 0.5, 0.36)
             : vec3(0.8, 0.68, 0.52);
    vec3 n = normalize(cross(dFdx(worldPos), dFdy(worldPos)));
    float shade = 0.6 + 0.4 * max(0.0, dot(n, sunDir));
    vec3 light = clamp(skyLight + lampLight, 0.0, 1.2);
    float dist = length(worldPos);
    float fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * dist), 0.0, 1.0);
    if (worldPos.y < flatFogStart) fog = max(fog, 1.0 - exp(-flatFogDensity * dist));
    outColor = vec4(mix(col * light * shade, rgbaFogIn.rgb, fog), amount);
}
