#version 330 core
// Stand-in for the game's own sun and moon program: the body's texture at its brightness.
uniform sampler2D objectTex;
uniform float brightness;
uniform float isMoon;

in vec2 texUv;
out vec4 outColor;

void main()
{
    vec4 t = texture(objectTex, texUv);
    float disc = 1.0 - smoothstep(0.45, 0.5, length(texUv - 0.5));
    outColor = vec4(t.rgb * brightness, t.a * disc);
}
