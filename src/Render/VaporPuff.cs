/*
 * Holds one vapour puff as plain data: position, velocity, age and life, start and end size,
 * alpha, spin, drag, rise, colour, kind and a live flag.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    /// <summary>Один клубок пара.</summary>
    internal struct VaporPuff
    {
        public double X, Y, Z;
        public float VX, VY, VZ;
        public float Age, Life;
        public float Size0, Size1;
        public float Alpha;
        public float Rot, Spin;
        public float Seed;
        public float Drag;
        public float Rise;
        public float LR, LG, LB;
        public byte Kind;
        public bool Live;
    }
}
