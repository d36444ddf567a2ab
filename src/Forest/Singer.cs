/*
 * Holds one singer's mutable state; Kind and Last start at -1.
 */
using Vintagestory.API.MathTools;

namespace TalleDex.Forest;

class Singer { public int Kind = -1, Last = -1, Count; public readonly Vec3f Pos = new(); public long Key; public ulong H; public double Born; public bool Forced; public float Pitch; }
