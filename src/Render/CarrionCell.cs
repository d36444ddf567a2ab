using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    /// <summary>Клетка: открытая, жидкость или твёрдая.</summary>
    public enum CarrionCell { Open, Liquid, Solid }

    /// <summary>Вид клетки на высоте y.</summary>
    public delegate CarrionCell CarrionCellAt(int y);
}
