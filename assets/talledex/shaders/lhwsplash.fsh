#version 330 core
// Splash shapes over their short life: a thin ring widening on water, a crown of droplets thrown up
// and falling back, or a hail stone bouncing; all fade as they end.

in vec2 uv;
in vec4 color;
flat in float shape;
in float life;

layout(location = 0) out vec4 outColor;

void main()
{
    float a = 0.0;
    if (shape > 0.5 && shape < 1.5)
    {
        float d = length(uv * 2.0 - 1.0);
        a = smoothstep(0.72, 0.86, d) * (1.0 - smoothstep(0.88, 1.0, d)) * (1.0 - life);
    }
    else if (shape > 1.5)
    {
        float y = 0.15 + 0.75 * abs(sin(life * 6.283)) * (1.0 - life);
        a = 1.0 - smoothstep(0.1, 0.18, distance(uv, vec2(0.5, y)));
    }
    else
    {
        float t = life * 2.0;   // the crown lives the first half of the spot's life
        if (t < 1.0)
            for (int k = 0; k < 4; k++)
            {
                float o = (float(k) - 1.5) / 1.5;
                vec2 c = vec2(0.5 + o * 0.42 * t, 0.08 + 3.2 * t * (1.0 - t) * (1.0 - 0.35 * abs(o)) * 0.5);
                a += 1.0 - smoothstep(0.05, 0.11, distance(uv, c));
            }
        a = min(a, 1.0) * (1.0 - t);
    }
    a *= color.a;
    if (a < 0.003) discard;
    outColor = vec4(color.rgb, a);
}
