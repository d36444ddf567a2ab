#version 330 core
// TalleDex's version of the game's sun and moon fragment shader: the same body, plus the lunar
// eclipse. lhEclipse: xy the centre of the earth's shadow from the moon's centre, in moon
// diameters; z 1 while an eclipse is on; w 1 while the mod's sky is on (0: the game's own look).
uniform sampler2D objectTex;
uniform float brightness;
uniform float isMoon;
uniform vec4 lhEclipse;

in vec2 texUv;
out vec4 outColor;

void main()
{
    vec4 t = texture(objectTex, texUv);
    float disc = 1.0 - smoothstep(0.45, 0.5, length(texUv - 0.5));
    vec3 col = t.rgb * brightness;
    if (isMoon > 0.5 && lhEclipse.w > 0.5 && lhEclipse.z > 0.5)
    {
        // The quad spans one moon diameter. The umbra's radius is 0.85 diameters and the penumbra's
        // 1.95, so the disc is wholly in the umbra while the shadow centre is within 0.35 of it.
        float r = length(texUv - 0.5 - lhEclipse.xy);
        float umbra = 1.0 - smoothstep(0.8, 0.9, r);
        float penumbra = 1.0 - smoothstep(0.85, 1.95, r);
        col *= 1.0 - 0.45 * penumbra;
        // Inside the umbra the moon keeps only the reddened light bent through the air.
        col = mix(col, t.rgb * vec3(0.42, 0.12, 0.05) * max(brightness, 0.5), umbra);
    }
    outColor = vec4(col, t.a * disc);
}
