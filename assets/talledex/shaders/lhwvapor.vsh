#version 330 core
// Vapour puffs: each quad is one puff, turned to face the camera, grown to its size and spun.
layout(location = 0) in vec3 position;   // puff centre relative to the camera
layout(location = 1) in vec2 uv;         // corner
layout(location = 2) in vec4 rgba;       // light r, g, b (over 1.5) and the puff's seed
layout(location = 3) in vec4 puff;       // size, rotation, alpha, kind + life (custom floats)

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform vec4 rgbaFogIn;
uniform float fogMinIn;
uniform float fogDensityIn;

out vec2 cornerUv;
out vec3 light;
out float alpha;
out float seed;
out float life;
out float depth;
out float size;
out float fog;
flat out int kind;

void main()
{
    vec4 c = modelViewMatrix * vec4(position, 1.0);
    float r = puff.y;
    vec2 o = mat2(cos(r), sin(r), -sin(r), cos(r)) * ((uv - 0.5) * puff.x);
    c.xy += o;
    gl_Position = projectionMatrix * c;
    cornerUv = uv;
    light = rgba.rgb * 1.5;
    seed = rgba.a;
    alpha = puff.z;
    kind = int(floor(puff.w));
    life = puff.w - floor(puff.w);
    depth = -c.z;
    size = puff.x;
    fog = clamp(fogMinIn + 1.0 - exp(-fogDensityIn * length(c.xyz)), 0.0, 1.0);
}
