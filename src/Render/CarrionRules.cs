/*
 * Scans a column down from the rain-map height, at most MaxScan+1 cells, through a caller-supplied
 * cell probe, to decide whether carrion at height y can be reached from above.
 */
using System;

namespace TalleDex.Render
{
    // Достижимость падали: ворона дотянется до туши, если в колонне над ней нет воды, а первая твёрдая
    // преграда сверху лежит не выше туши более чем на 6 м.
    public static class CarrionRules
    {
        public const int MaxScan = 32;

        // h — высота по карте дождя в колонне, y — высота туши (NaN — неизвестна)
        public static bool Reachable(int h, double y, CarrionCellAt cellAt)
        {
            if (h <= 0) return false;
            int start = double.IsNaN(y) ? h - MaxScan : (int)Math.Floor(y);
            int top = h - MaxScan;
            for (int i = 0; i <= MaxScan; i++)
            {
                int b = h - i;
                var cell = cellAt(b);
                if (cell == CarrionCell.Liquid) return false;   // вода над тушей
                if (b < start) return true;      // спустились ниже туши — путь сверху свободен
                if (cell == CarrionCell.Solid) { top = b; break; }
            }
            // Example: h 70 and y 65.2 give start 65. A solid cell at 68 sets top 68, and 65.2 >=
            // 62 passes. With unknown y, only water above the first solid cell fails.
            return double.IsNaN(y) || y >= top - 6;     // туша не глубже 6 м под преградой
        }
    }
}
