/*
 * Holds one mosquito swarm as plain data: its position, size, count and seed.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using TalleDex.Render;

namespace TalleDex.Forest
{
    /// <summary>Рой комаров.</summary>
    internal struct MosquitoSwarm
    {
        public double X, Y, Z;
        public float Size;
        public float Count;
        public float Seed;
    }
}
