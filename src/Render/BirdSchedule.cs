/*
 * Decides, without shared state, whether a bird event of a given kind happens in a cell during
 * time slot e, and when it starts. Hash folds seed, kind, cell and slot into 64 bits, and U turns
 * that hash into indexed uniform numbers in [0,1). Slot uses the first number for the open test
 * and the second for the birth time, then rehashes earlier slots to drop events that would overlap
 * one still running.
 */
using System;

namespace TalleDex.Render
{
    // Детерминированное расписание эпизодов: слот e открывается по hash(seed, kind, cx, cz, e),
    // поэтому у всех клиентов с одним seed события одинаковы.
    public static class BirdSchedule
    {
        /// <summary>
        /// Coordinates go through uint before widening, so negative values map to fixed large
        /// numbers rather than sign-extended ones. The slot product wraps in unchecked long
        /// arithmetic.
        /// </summary>
        public static ulong Hash(int seed, int kind, int cx, int cz, long e)
        {
            ulong a = Mix((uint)seed * 11400714819323198485UL ^ (ulong)kind * 13787848793156543929UL);
            ulong b = Mix(a ^ (uint)cx * 10723151780598845931UL);
            ulong c = Mix(b ^ (uint)cz * 2685821657736338717UL);
            return Mix(c ^ (ulong)(e * unchecked((long)0x9E3779B97F4A7C15UL)));
        }
        public static ulong Mix(ulong z)
        {
            z = (z + 11400714819323198485UL);
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }
        public static double U(ulong h, int i) { return (Mix(h + (ulong)(i + 1) * 15111065706836454659UL) >> 11) / 9007199254740992D; }

        public static long Key(int kind, int cx, int cz, long e)
        { return ((long)kind << 60) ^ ((long)(cx & 0xFFFFF) << 40) ^ ((long)(cz & 0xFFFFF) << 20) ^ (e & 0xFFFFF) | 0x800000000000000L; }

        // Слот e: открыт с вероятностью p, рождение — в первых 0.6 эпохи слота. Возвращает false, если слот
        // закрыт или событие одного из предыдущих слотов (в пределах span) ещё длится к моменту born.
        public static bool Slot(int seed, int kind, int cx, int cz, long e, double epoch, double p, double span, out double born, out ulong h)
        {
            h = Hash(seed, kind, cx, cz, e);
            born = 0;
            if (!(U(h, 0) < p)) return false;
            born = e * epoch + U(h, 1) * epoch * 0.6;
            // Example: epoch 100 and span 150 give backs 2. Slot 10 born at 1020 closes if slot 9
            // is open and was born after 870, or if slot 8 is open and was born after 870.
            int backs = (int)Math.Ceiling(span / epoch);
            for (int back = 1; back <= backs; back++)
            {
                var prev = Hash(seed, kind, cx, cz, e - back);
                // открытый предыдущий слот, чьё событие перекрывает born, закрывает этот
                if (U(prev, 0) < p && (e - back) * epoch + U(prev, 1) * epoch * 0.6 + span > born) return false;
            }
            return true;
        }
    }
}
