/*
 * Holds the mutable state of one bird flock as public fields for other code to read and write. The
 * six perch arrays are allocated once per flock with MaxPerches slots each.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace TalleDex.Render
{
    public class BirdFlock
    {
        /// <summary>
        /// Fixes the size of every perch array, so no more than 12 perch slots can be stored.
        /// </summary>
        public const int MaxPerches = 12;
        public BirdKind Kind;
        public long Key;
        public Random Rnd;

        public double SimT;
        public double RX, RY, RZ;
        public float Appear;
        public double X, Y, Z;
        public float VX, VY, VZ;
        /// <summary>
        /// Starts as the unit vector along X.
        /// </summary>
        public float DirX = 1f;
        public float DirZ;
        public float Radius;
        public float Count;
        public float Shown;
        public float Seed;
        public double Born;
        public double Life;
        public float Leave;
        public float Fade;
        public bool Done;
        public bool Far;
        public double NextTerrain;
        public float Climb;
        /// <summary>
        /// Starts null; any code that sets it owns the loaded sound.
        /// </summary>
        public ILoadedSound Loop = null;
        public float LoopVol;
        public float NextCall = 2f;
        public readonly Vec3f SoundPos = new Vec3f();
        public int Series;
        public int Alarm;
        public int State;
        public double StateAt, StateFor;
        public int Perches;
        public readonly double[] PX = new double[MaxPerches];
        public readonly double[] PY = new double[MaxPerches];
        public readonly double[] PZ = new double[MaxPerches];
        public readonly float[] PB = new float[MaxPerches];
        public readonly float[] PT = new float[MaxPerches];
        public readonly float[] PD = new float[MaxPerches];
        public bool Carrion;
        /// <summary>
        /// TargetX starts as NaN, while TargetZ starts at 0.
        /// </summary>
        public double TargetX = double.NaN, TargetZ;
    }
}
