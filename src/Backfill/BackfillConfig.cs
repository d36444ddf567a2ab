/*
 * Settings for the background fill pass: an on switch, timing, player distance and view limits, a
 * queue cap, and load thresholds for backing off.
 */
namespace TalleDex.Backfill
{
    public class BackfillConfig
    {
        public bool On = true;
        public int IntervalMs = 1500;
        public int MinPlayerDistance = 48;
        public int SightDistance = 192;
        public float ViewHalfAngle = 80;
        public int QueueCap = 8192;
        // самоприглушение под нагрузкой
        public float SlowColumnMs = 8;
        public int MaxIntervalMs = 15000;
        public int LagMs = 1000;
        public int LagPauseMs = 30000;
    }
}
