using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace TalleDex.Terrain
{
    /// <summary>
    /// Влажность: сколько дождей было недавно.
    /// </summary>
    public struct Wet { public double Hours; public float Rain36h, Rain12h; }
}
