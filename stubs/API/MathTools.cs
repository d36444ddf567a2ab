/*
 * Stand-in for the game's API (Vintagestory.API.MathTools): positions, vectors, faces, boxes,
 * a position-seeded random and the math helpers the mod calls. Plain own implementations.
 */
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new BlockFacing("up", 4, new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        BlockFacing(string code, int index, Vec3i normal) { Code = code; Index = index; Normali = normal; }

        public string Code { get; }
        public int Index { get; }
        public Vec3i Normali { get; }
        public BlockFacing Opposite => ALLFACES[Index switch { 0 => 2, 1 => 3, 2 => 0, 3 => 1, 4 => 5, _ => 4 }];
        public override string ToString() => Code;
    }

    public class BlockPos
    {
        public int X, Y, Z;
        public int dimension;

        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public BlockPos(int x, int y, int z) : this(x, y, z, 0) { }

        public virtual BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos UpCopy(int length = 1) => new BlockPos(X, Y + length, Z, dimension);
        public BlockPos AddCopy(int x, int y, int z) => new BlockPos(X + x, Y + y, Z + z, dimension);
        public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public static bool operator ==(BlockPos left, BlockPos right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        public static bool operator !=(BlockPos left, BlockPos right) => !(left == right);
        public override string ToString() => X + ", " + Y + ", " + Z;
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public static class GameMath
    {
        public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Lerp(float v0, float v1, float t) => v0 + (v1 - v0) * t;
        public static double SmoothStep(double x) => x * x * (3 - 2 * x);
        public static float SmoothStep(float x) => x * x * (3 - 2 * x);
    }

    public class HorRectanglei
    {
        public int X1, Z1, X2, Z2;
        public HorRectanglei(int x1, int z1, int x2, int z2) { X1 = x1; Z1 = z1; X2 = x2; Z2 = z2; }
    }

    /// <summary>A linear congruential random seeded by the world seed and a position.</summary>
    public class LCGRandom
    {
        long worldSeed, state;
        public LCGRandom() { }
        public LCGRandom(long seed) { SetWorldSeed(seed); }
        public void SetWorldSeed(long seed) { worldSeed = seed; state = seed; }

        public void InitPositionSeed(int xPos, int zPos)
        {
            unchecked
            {
                long s = worldSeed;
                s = s * 6364136223846793005L + 1442695040888963407L + xPos * 341873128712L;
                s = s * 6364136223846793005L + 1442695040888963407L + zPos * 132897987541L;
                state = s;
            }
        }

        public int NextInt(int max)
        {
            unchecked
            {
                state = state * 6364136223846793005L + 1442695040888963407L;
                int r = (int)((ulong)state >> 33) % Math.Max(1, max);
                return r < 0 ? -r : r;
            }
        }

        public float NextFloat() => NextInt(1 << 24) / (float)(1 << 24);
    }

    public struct ThreeBytes
    {
        byte b0, b1, b2;
        public ThreeBytes(byte a, byte b, byte c) { b0 = a; b1 = b; b2 = c; }
        public byte this[int i]
        {
            get => i == 0 ? b0 : i == 1 ? b1 : b2;
            set { if (i == 0) b0 = value; else if (i == 1) b1 = value; else b2 = value; }
        }
    }

    public class Vec2d
    {
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
    }

    public class Vec2i
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Add(Vec3d a) { X += a.X; Y += a.Y; Z += a.Z; return this; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3d Mul(double val) { X *= val; Y *= val; Z *= val; return this; }
        public Vec3d Set(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; return this; }
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), 0);
        public override string ToString() => $"{X:0.##}, {Y:0.##}, {Z:0.##}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Normalize()
        {
            float l = Length();
            if (l > 0) { X /= l; Y /= l; Z /= l; }
            return this;
        }
        public Vec3f Set(Vec3f vec) { X = vec.X; Y = vec.Y; Z = vec.Z; return this; }
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public override string ToString() => $"{X:0.##}, {Y:0.##}, {Z:0.##}";
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }
        public override string ToString() => $"{X:0.###}, {Y:0.###}, {Z:0.###}, {W:0.###}";
    }
}
