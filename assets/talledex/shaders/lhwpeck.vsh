#version 330 core
// The woodpecker: a small box model (colour index in uv.x, head flag in uv.y) turned by rotY so
// its front faces away from the trunk, the beak at the origin (camera-relative). peck swings the
// head toward the trunk; flying tips the body level and bobs it as it flies off.
layout(location = 0) in vec3 vertexPositionIn;
layout(location = 1) in vec2 uvIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;
uniform float time;
uniform vec3 origin;
uniform float rotY;
uniform float peck;
uniform float flying;
uniform sampler2D surfMap;
uniform vec3 surfOrigin;
uniform float surfOn;

out vec3 worldPos;
flat out int colorIndex;

vec3 rotX(vec3 p, float a) { float c = cos(a), s = sin(a); return vec3(p.x, c * p.y - s * p.z, s * p.y + c * p.z); }

void main()
{
    vec3 p = vertexPositionIn;
    if (uvIn.y > 0.5)
    {
        // the head nods about the neck toward the trunk (-z)
        vec3 neck = vec3(0.0, 0.15, 0.06);
        p = neck + rotX(p - neck, peck * 0.35) - vec3(0.0, 0.0, 0.035 * peck);
    }
    // flying: the body tips from upright to level and bobs with the wing beats
    p = rotX(p, -1.2 * flying) + vec3(0.0, 0.02 * flying * sin(time * 30.0), 0.0);
    float c = cos(rotY), s = sin(rotY);
    p = vec3(c * p.x + s * p.z, p.y, -s * p.x + c * p.z);
    worldPos = origin + p;
    colorIndex = int(uvIn.x + 0.5);
    gl_Position = projectionMatrix * modelViewMatrix * vec4(worldPos, 1.0);
}
