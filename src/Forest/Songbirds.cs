/*
 * Declares plain data for forest birds: a species record with timing, habitat, pause, stint,
 * winter and volume fields, a four-state woodpecker enum, and a woodpecker trunk spot whose Ok
 * flag marks a valid find.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using TalleDex.Render;

namespace TalleDex.Forest
{
    /// <summary>Лесные птицы: описание вида.</summary>
    internal struct SongSpecies
    {
        public string Name;
        public int Files;
        public float Dawn, Day, Dusk;
        public float Dense;
        public float Edge;
        public float PauseMin, PauseMax;
        public int StintMin, StintMax;
        public bool Winter;
        public float Vol;
    }

    /// <summary>Состояние дятла.</summary>
    internal enum WoodpeckerState { None, Seeking, OnTrunk, Leaving }

    /// <summary>Место дятла на стволе.</summary>
    internal struct WoodpeckerSpot
    {
        public bool Ok;
        public int Tx, Tz;
        public int Nx, Nz;
        public int TrunkTop;
        public double By;
    }
}
