using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    /// <summary>Виды стай.</summary>
    public enum BirdKind { Starlings, Crows, Geese, Hawk, Gulls }
}
