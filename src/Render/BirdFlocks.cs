/*
 * Keeps the list of flocks the client draws. Every couple of seconds PlanAll asks BirdSchedule
 * which slots in the cells around the camera hold a flock, and Make builds each one from a Random
 * seeded by the slot hash. Advance then fast-forwards the flock, so a flock first seen late is
 * where it would have been all along. Each frame Update steps every flock in fixed ticks and drops
 * those that finish or drift out of reach, recording dropped planned flocks in a skip table so
 * they are not rebuilt at once. The renderer reads the list through Count and the indexer, and
 * CrowBehavior adds flocks through AddCarrion.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    /// <summary>Поиск места посадки для стаи.</summary>
    public delegate bool PerchFinder(BirdFlock f, double cx, double cz, double rad, bool ground);

    // Which flocks are up is not decided by chance. Every occurrence is a function of the synced clock,
    // the coordinates of a coarse cell and the world seed (see BirdSchedule):
    //
    //   slot = floor(t / epoch)
    //   h    = hash(seed, species, cellX, cellZ, slot)
    //
    // Every couple of seconds the client looks through the recent slots around the camera. It keeps the flocks
    // that are still alive and within reach. After a clock jump, everything is planned anew.
    //
    // Starlings gather on warm evenings outside winter and crows fly by day. Geese pass in spring and autumn,
    // a hawk circles on clear days outside winter, and gulls fly over salt water.
    public class BirdFlocks
    {
        public const int MaxStarlings = 5000;
        // Advance step.
        public const double Tick = 0.1;
        // Size of a planning cell in blocks.
        public const double Cell = 320;
        const double PlanEvery = 2.0;
        const double ForgetDistance = 700;
        // An epoch, a chance, a lifetime span, a ring of cells and a reach for each kind.
        static readonly Plan[] Plans;
        /// <summary>
        /// The columns are: slot length in seconds, chance a slot holds a flock, seconds a slot
        /// stays plannable after it starts, cells searched around the camera's cell, and the
        /// farthest distance from the camera at which a new flock is accepted. The array is indexed
        /// by (int)BirdKind, so its order must match that enum.
        /// </summary>
        static BirdFlocks()
        {
            Plans = new Plan[5];
            Plans[0] = new Plan { Epoch = 150, P = 0.45, Span = 460, Ring = 1, Near = 450 };   // starlings
            Plans[1] = new Plan { Epoch = 600, P = 0.55, Span = 600, Ring = 1, Near = 420 };   // crows
            // Geese search two cells out and accept as far as ForgetDistance, because Make starts
            // them far back along their heading.
            Plans[2] = new Plan { Epoch = 300, P = 0.04, Span = 120, Ring = 2, Near = ForgetDistance }; // geese
            Plans[3] = new Plan { Epoch = 480, P = 0.30, Span = 480, Ring = 1, Near = 420 };   // hawk
            Plans[4] = new Plan { Epoch = 480, P = 0.70, Span = 480, Ring = 1, Near = 420 };   // gulls
        }

        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly SurfaceMap map;
        /// <summary>
        /// Unseeded source for what need not repeat: the test flock angle and seed, and BirdVoices.
        /// </summary>
        readonly Random local = new Random();
        readonly List<BirdFlock> list = new List<BirdFlock>();
        readonly Dictionary<long, double> skip = new Dictionary<long, double>(); // key -> until when not to measure again
        /// <summary>
        /// Scratch position reused for season and block queries, so these calls allocate nothing.
        /// </summary>
        readonly BlockPos tmp = new(0);
        readonly BirdVoices voices;
        public readonly CrowBehavior Crows;
        /// <summary>
        /// Clock time of the next planning pass. Zero forces one on the next Update.
        /// </summary>
        double nextPlan;
        /// <summary>
        /// Last seen BirdClock.Jumps. A change means the clock jumped.
        /// </summary>
        int jumps;

        public BirdFlocks(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            this.map = map; capi = api; this.sky = sky;
            voices = new BirdVoices(api, sky, local);
            Crows = new CrowBehavior(api, sky, this);
        }

        public int Count => list.Count;
        public BirdFlock this[int i] => list[i];

        public void Update(float dt)
        {
            // Planning and stepping both read BirdClock.Now, so nothing runs before the clock is
            // synced.
            if (!BirdClock.Synced) return;
            double now = BirdClock.Now;
            // After a jump, the current flocks and skip entries belong to the old timeline.
            // Zeroing nextPlan makes the check below plan afresh in this same call.
            if (jumps != BirdClock.Jumps) { jumps = BirdClock.Jumps; Clear(); skip.Clear(); nextPlan = 0; }

            if (now >= nextPlan)
            {
                nextPlan = now + PlanEvery;
                PlanAll(now);
                // Prune runs after planning, so the entries about to expire were still consulted
                // in this pass.
                Prune(now);
            }

            Crows.CarrionDue(now);

            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i];
                // Advance leaves RX/RZ at the extrapolated draw position, which the distance test
                // below uses.
                Advance(f, now);
                // Too far from the camera: the flock is dropped.
                double dx = f.RX - sky.Cam.X, dz = f.RZ - sky.Cam.Z;
                // Far makes Forget set only a 15-second skip, so the flock can be planned again if
                // the camera returns while its slot is still live.
                if (dx * dx + dz * dz > ForgetDistance * ForgetDistance) { f.Done = true; f.Far = true; }
                // grows into view even as it arrives, so it does not appear out of nowhere
                f.Appear = Math.Min(1, f.Appear + dt / 4f);
                voices.Update(f, dt);
            }

            // Walks backward so RemoveAt does not shift entries not yet visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (!list[i].Done) continue;
                Forget(list[i], now);
                list.RemoveAt(i);
            }
        }

        // A planned flock that is gone is not planned again for a while.
        void Forget(BirdFlock f, double now)
        {
            BirdVoices.Stop(f);
            // Flocks with Key 0 are never recorded. Example: a starling flock born at 1000 that
            // ends normally is skipped until 1000+460+60 = 1520, which is past 1460, the point at
            // which PlanKind stops accepting its slot.
            if (f.Key != 0) skip[f.Key] = f.Far ? now + 15 : f.Born + Plans[(int)f.Kind].Span + 60;
        }

        public void Clear()
        {
            // Stops each flock's sounds before dropping it. The skip table is left untouched.
            for (int i = 0; i < list.Count; i++) BirdVoices.Stop(list[i]);
            list.Clear();
        }

        // Only one crow flock on carrion at a time: the older one goes.
        public void AddCarrion(BirdFlock f, double now)
        {
            // Backward removal over the whole list, so every earlier carrion crow flock goes.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Kind == BirdKind.Crows && list[i].Carrion)
                { BirdVoices.Stop(list[i]); list.RemoveAt(i); }
            // Brings the new flock up to now before it joins, so its first draw position is
            // current.
            Advance(f, now);
            list.Add(f);
        }

        // A test flock near the player, without measuring visibility. Asking for the same kind again replaces
        // the previous test flock. null - not a kind we know.
        public string? Spawn(string what)
        {
            BirdKind k;
            // Each kind is accepted under two names. Carrion returns before the sync check below.
            switch (what)
            {
                case "starlings": case "скворцы": k = BirdKind.Starlings; break;
                case "crows":     case "вороны":  k = BirdKind.Crows; break;
                case "geese":     case "гуси":    k = BirdKind.Geese; break;
                case "ястреб":    case "hawk":    k = BirdKind.Hawk; break;
                case "gulls":     case "чайки":   k = BirdKind.Gulls; break;
                case "carrion":   case "падаль":
                    Crows.TestCarrion();
                    return "вороны летят на падаль в 25 блоках перед вами (через ~3 с, прилетят издалека)";
                default: return null;
            }
            if (!BirdClock.Synced) return "часы птиц ещё не сверены с сервером — через пару секунд";
            // Key 0 marks a test flock, so only an earlier test flock of the same kind is replaced
            // and planned flocks stay.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Kind == k && list[i].Key == 0) { BirdVoices.Stop(list[i]); list.RemoveAt(i); }

            var cam = sky.Cam;
            double ang = local.NextDouble() * Math.PI * 2;
            // Geese and gulls start at the camera point. Make then pushes geese 200 blocks back
            // along their heading, because near is true.
            double dist = k == BirdKind.Starlings ? 70 : k == BirdKind.Crows ? 35 : k == BirdKind.Hawk ? 30 : 0;
            double x = cam.X + Math.Cos(ang) * dist, z = cam.Z + Math.Sin(ang) * dist;
            // A test gull goes to where the map has found salt water, if it has found any.
            if (k == BirdKind.Gulls && map.SeaCells > 0) { x = map.SeaX; z = map.SeaZ; }

            // A fresh Random seeded from local, so every test flock differs.
            var f = Make(k, true, new Random(local.Next()), x, z, BirdClock.Now);
            // Make returns null when no ground column under the flock is loaded.
            if (f == null) return "под стаей не загружена земля";
            list.Add(f);
            return $"{k} (пробная — видна только вам)";
        }

        // Who is in the sky right now.
        public string Describe()
        {
            if (!BirdClock.Synced) return "часы не сверены";
            if (list.Count == 0) return "нет";
            var sb = new StringBuilder();
            foreach (var f in list)
            {
                double dx = f.RX - sky.Cam.X, dz = f.RZ - sky.Cam.Z;
                if (sb.Length > 0) sb.Append(", ");
                // Reports Shown, not Count, so a gathering starling flock shows its current
                // visible number.
                sb.AppendFormat("{0} ×{1:0} в {2:0} бл.{3}", f.Kind, f.Shown, Math.Sqrt(dx * dx + dz * dz),
                    f.Key == 0 ? " (своя)" : "");
            }
            return sb.ToString();
        }

        // Highest ground under the flock from four corners of a 24-block square, never below sea level.
        // NaN when none of the columns is loaded.
        public double Ground(double x, double z)
        {
            // Starting from sea level makes it the floor of the result.
            double ground = capi.World.SeaLevel;
            var ba = capi.World.BlockAccessor;
            int loaded = 0;
            for (int k = 0; k < 4; k++)
            {
                // Bit 0 of k picks the x side and bit 1 the z side, so k = 0..3 visits (-12,-12),
                // (12,-12), (-12,12), (12,12).
                double ox = (k & 1) == 0 ? -12 : 12, oz = (k & 2) == 0 ? -12 : 12;
                int y = ba.GetRainMapHeightAt((int)Math.Floor(x + ox), (int)Math.Floor(z + oz));
                // A rain map height of zero or less is treated as an unloaded column.
                if (y <= 0) continue;
                ground = Math.Max(ground, y);
                loaded++;
            }
            // Example: with sea level 110 and two loaded corners at 58 and 61, the result is 110.
            // With all four corners unloaded it is NaN.
            return loaded == 0 ? double.NaN : ground;
        }

        // Creation of a flock: its height above its own ground, its placement and its size, all of which are derived from
        // the random source it is given.
        public BirdFlock? Make(BirdKind k, bool near, Random r, double ox, double oz, double born)
        {
            // Seed is drawn first, so the same Random always yields the same Seed and the same
            // later draws.
            var f = new BirdFlock { Kind = k, Rnd = r, Seed = r.Next(1, 1000), Born = born, SimT = born };
            switch (k)
            {
                case BirdKind.Starlings:
                {
                    double g = Ground(ox, oz);
                    if (double.IsNaN(g)) return null;
                    // The flock sits 26 to 44 blocks above the ground.
                    f.X = ox; f.Z = oz; f.Y = g + 26 + r.NextDouble() * 18;
                    f.Radius = 12 + (float)r.NextDouble() * 9;
                    // From 2500 to 4999 birds.
                    f.Count = 2500 + r.Next(2500);
                    f.Life = 240 + r.NextDouble() * 150;
                    f.VX = (float)(r.NextDouble() - 0.5) * 2; f.VZ = (float)(r.NextDouble() - 0.5) * 2;
                    break;
                }
                case BirdKind.Crows:
                {
                    double g = Ground(ox, oz);
                    if (double.IsNaN(g)) return null;
                    f.X = ox; f.Z = oz; f.Y = g + 16 + r.NextDouble() * 14;
                    f.Radius = 14 + (float)r.NextDouble() * 8;
                    f.Count = 5 + r.Next(8);
                    f.Life = 150 + r.NextDouble() * 180;
                    f.StateAt = born; f.StateFor = 25 + r.NextDouble() * 50;
                    double a = r.NextDouble() * Math.PI * 2;
                    f.DirX = (float)Math.Cos(a); f.DirZ = (float)Math.Sin(a);
                    break;
                }
                case BirdKind.Geese:
                {
                    double g = Ground(ox, oz);
                    if (double.IsNaN(g)) return null;
                    // The season is read at the flock's own ground. In fall the heading is +Z
                    // (pi/2), in any other season -Z, with up to ±0.5 rad of spread.
                    var season = capi.World.Calendar.GetSeason(tmp.Set((int)ox, (int)g, (int)oz));
                    double a = (season == EnumSeason.Fall ? Math.PI / 2 : -Math.PI / 2) + (r.NextDouble() - 0.5) * 1.0;
                    f.DirX = (float)Math.Cos(a); f.DirZ = (float)Math.Sin(a);
                    double back = near ? 200 : 320;
                    // The start is pushed back along the heading, so the pass crosses the planned
                    // point halfway through.
                    f.X = ox - f.DirX * back; f.Z = oz - f.DirZ * back;
                    f.Y = g + 60 + r.NextDouble() * 30;
                    f.Count = 9 + r.Next(18);
                    float speed = 13f + (float)r.NextDouble() * 3;
                    f.VX = f.DirX * speed; f.VZ = f.DirZ * speed;
                    // Life is the time to fly twice the back distance. For example, back 320 at 14
                    // blocks/s gives about 45.7 s, ending 320 blocks past the point.
                    f.Life = back * 2 / speed;
                    f.Radius = 1f;
                    break;
                }
                case BirdKind.Gulls:
                {
                    // Gulls scatter up to 20 blocks from the point, and the ground is measured
                    // where they actually start.
                    double a = r.NextDouble() * Math.PI * 2, dist = r.NextDouble() * 20;
                    f.X = ox + Math.Cos(a) * dist; f.Z = oz + Math.Sin(a) * dist;
                    double g = Ground(f.X, f.Z);
                    if (double.IsNaN(g)) return null;
                    f.Y = g + 12 + r.NextDouble() * 12;
                    f.Radius = 18 + (float)r.NextDouble() * 12;
                    f.Count = 5 + r.Next(12);
                    f.Life = 200 + r.NextDouble() * 220;
                    f.VX = (float)((r.NextDouble() - 0.5) * 1.0); f.VZ = (float)((r.NextDouble() - 0.5) * 1.0);
                    break;
                }
                case BirdKind.Hawk:
                {
                    double g = Ground(ox, oz);
                    if (double.IsNaN(g)) return null;
                    f.X = ox; f.Z = oz; f.Y = g + 40 + r.NextDouble() * 30;
                    f.Radius = 18 + (float)r.NextDouble() * 10;
                    // One hawk, or a pair one time in five.
                    f.Count = r.NextDouble() < 0.2 ? 2 : 1;
                    f.Life = 150 + r.NextDouble() * 150;
                    f.VX = (float)(r.NextDouble() - 0.5) * 1.2f; f.VZ = (float)(r.NextDouble() - 0.5) * 1.2f;
                    break;
                }
            }
            // The draw position starts at the simulated one, and Advance overwrites it afterwards.
            f.RX = f.X; f.RY = f.Y; f.RZ = f.Z;
            return f;
        }

        void PlanAll(double now)
        {
            var cal = capi.World.Calendar;
            var cam = sky.Cam;
            // The season at the camera decides every kind in this pass.
            var season = cal.GetSeason(tmp.Set((int)cam.X, (int)cam.Y, (int)cam.Z));
            // No new birds in heavy rain, snow, hail or strong wind, nor under water.
            if (sky.Rain > 0.35f || sky.Snow > 0.5f || sky.Hail > 0.02f || sky.WindSpeed > 0.9f || sky.Underwater) return;

            // Walks kind indices 0..4, so Plans must have one entry per BirdKind value.
            for (int k = 0; k < Plans.Length; k++) PlanKind((BirdKind)k, now, season);
        }

        void PlanKind(BirdKind k, double now, EnumSeason season)
        {
            var plan = Plans[(int)k];
            float sunY = sky.SunY;
            // True only after hour 12 of the day.
            bool day = sky.HourOfDay > 12;
            bool winter = season == EnumSeason.Winter;
            switch (k)
            {
                case BirdKind.Starlings:
                    // Only on warm evenings with a low sun, and never in winter.
                    if (winter || !day || sunY < -0.04f || sunY > 0.22f || sky.Temperature < 2) return;
                    break;
                case BirdKind.Crows:
                    if (sunY < -0.03f) return;
                    break;
                case BirdKind.Geese:
                    // && binds before ||, so geese need spring or fall and also a sun height of at
                    // least 0.05.
                    if (season != EnumSeason.Spring && season != EnumSeason.Fall || sunY < 0.05f) return;
                    break;
                case BirdKind.Hawk:
                    if (winter || sunY < 0.45f || sky.Rain > 0.05f) return;
                    break;
                case BirdKind.Gulls:
                    if (sunY < 0.05f || sky.Temperature < -5 || sky.Rain > 0.1f) return;
                    break;
            }

            // Camera cell, floored so negative coordinates go down. X = -10 gives floor(-10/320) =
            // -1, not 0.
            int cx = (int)Math.Floor(sky.Cam.X / Cell), cz = (int)Math.Floor(sky.Cam.Z / Cell);
            double reach = Plans[(int)k].Span;
            // Any slot that began within the last Span seconds can still hold a live flock. For
            // starlings at now = 1000, newest is floor(1000/150) = 6 and oldest floor(540/150) =
            // 3, so slots 3 to 6 are tried.
            long newest = (long)Math.Floor(now / plan.Epoch);
            long oldest = (long)Math.Floor((now - reach) / plan.Epoch);
            // Whole days elapsed, used for the starling day-off test below.
            int sday = (int)Math.Floor(capi.World.Calendar.TotalDays);
            int seed = capi.World.Seed;
            for (int dz = cz - plan.Ring; dz <= cz + plan.Ring; dz++)
                for (int dx = cx - plan.Ring; dx <= cx + plan.Ring; dx++)
                    for (long e = oldest; e <= newest; e++)
                    {
                        // Whether the slot holds a flock, and when it starts.
                        if (!BirdSchedule.Slot(seed, (int)k, dx, dz, e, plan.Epoch, plan.P, plan.Span, out double born, out var h)) continue;
                        // The slot's start lies inside the slot, so it can still be ahead of now
                        // or older than the reach.
                        if (born > now || now > born + reach) continue;
                        long key = Key(k, dx, dz, e);
                        // Already in the list.
                        if (Live(key)) continue;
                        if (skip.TryGetValue(key, out double until) && now < until) continue;

                        // The flock's spot inside its cell comes from two hash fractions, offset
                        // by 0.1 cell. With U = 0.5 this gives (dx + 0.1 + 0.4) * 320, the centre
                        // of the cell.
                        double x = (dx + 0.1 + 0.8 * U(h, 2)) * Cell;
                        double z = (dz + 0.1 + 0.8 * U(h, 3)) * Cell;
                        double adx = x - sky.Cam.X, adz = z - sky.Cam.Z;
                        // The per-kind reach, not the ring alone, limits which cells' flocks are
                        // taken.
                        if (adx * adx + adz * adz > plan.Near * plan.Near) continue;

                        // Away from a low afternoon sun, a crow slot comes up less than half the time.
                        if (k == BirdKind.Crows && (!day || sunY >= 0.3f) && U(h, 4) > 0.45) continue;
                        // Starlings sit out some days in each cell.
                        if (k == BirdKind.Starlings && U(Hash(k, dx, dz, sday), 5) > 0.7) continue;
                        // Gulls only over salt water.
                        if (k == BirdKind.Gulls && !Sea(x, z)) { skip[key] = now + 20; continue; }
                        // No loaded ground under the flock yet.
                        var f = Make(k, false, new Random((int)(h >> 32) ^ (int)h), x, z, born);
                        // Retried after 10 s, once more chunks may be loaded.
                        if (f == null) { skip[key] = now + 10; continue; }
                        // The key ties the flock to its slot for Live and Forget.
                        f.Key = key;

                        // Fast-forwards from born to now in the same fixed ticks. A flock that
                        // already finished in that time is skipped for a whole Span.
                        Advance(f, now);
                        double fx = f.X - sky.Cam.X, fz = f.Z - sky.Cam.Z;
                        if (f.Done || fx * fx + fz * fz > ForgetDistance * ForgetDistance) { skip[key] = now + (f.Done ? plan.Span : 15); continue; }
                        // Only a flock born within the last second shows at full strength at once.
                        // Any older one fades in through Update, so a flock planned mid-life does
                        // not pop in.
                        f.Appear = now - born < 1 ? 1 : 0;
                        list.Add(f);
                    }
        }

        bool Live(long key)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Key == key) return true;
            return false;
        }

        void Prune(double now)
        {
            // Below 64 entries nothing is removed. PlanKind ignores expired entries anyway, so
            // pruning only frees memory.
            if (skip.Count < 64) return;
            var dead = new List<long>();
            foreach (var kv in skip) if (kv.Value < now) dead.Add(kv.Key);
            foreach (var k in dead) skip.Remove(k);
        }

        // Sea means saltwater on top at the centre and on a ring of eight points 24 blocks out;
        // at least seven of the nine points must be salt water, so a beach does not count.
        bool Sea(double x, double z)
        {
            var ba = capi.World.BlockAccessor;
            int n = 0;
            for (int k = 0; k < 9; k++)
            {
                double ox = 0, oz = 0;
                // The eight ring points sit 45 degrees apart, 24 blocks out.
                if (k > 0) { double ang = (k - 1) * Math.PI / 4; ox = Math.Cos(ang) * 24; oz = Math.Sin(ang) * 24; }
                int px = (int)Math.Floor(x + ox), pz = (int)Math.Floor(z + oz);
                int y = ba.GetRainMapHeightAt(px, pz);
                if (y <= 0) continue;
                var b = ba.GetBlock(tmp.Set(px, y, pz), BlockLayersAccess.Fluid);
                if (b?.Code != null && b.Code.Path.StartsWith("saltwater", StringComparison.Ordinal)) n++;
            }
            return n >= 7;
        }

        /// <summary>
        /// The same hash as the schedule, but keyed here with a day number instead of a slot.
        /// </summary>
        ulong Hash(BirdKind k, int cx, int cz, long e) => BirdSchedule.Hash(capi.World.Seed, (int)k, cx, cz, e);
        static double U(ulong h, int i) => BirdSchedule.U(h, i);
        static long Key(BirdKind k, int cx, int cz, long e) => BirdSchedule.Key((int)k, cx, cz, e);

        // Steps the flock in fixed ticks up to now, then extrapolates the rest for drawing. A flock that is
        // behind by more than its span is simply finished.
        void Advance(BirdFlock f, double now)
        {
            // For starlings, a flock more than 580 s behind is finished without stepping, so a
            // large gap never runs thousands of ticks.
            if (now - f.SimT > Plans[(int)f.Kind].Span + 120) { f.Done = true; return; }
            // Fixed 0.1 s ticks keep the simulation independent of frame rate.
            while (!f.Done && f.SimT + Tick <= now) { f.SimT += Tick; Step(f, (float)Tick, f.SimT - f.Born); }
            // Example: SimT 10.0 and now 10.27 step to 10.2, leaving 0.07 s to extrapolate.
            float rest = (float)Math.Max(0, now - f.SimT);
            // Climb is added to the drawn vertical motion, matching KeepAbove.
            f.RX = f.X + f.VX * rest; f.RY = f.Y + (f.VY + f.Climb) * rest; f.RZ = f.Z + f.VZ * rest;
        }

        void Step(BirdFlock f, float dt, double age)
        {
            // Fade rises toward 1 over 6 s of flock time. The kind steppers below may lower it
            // again.
            f.Fade = Math.Min(1, f.Fade + dt / 6f);

            switch (f.Kind)
            {
                case BirdKind.Starlings: StepStarlings(f, dt, age); break;
                case BirdKind.Crows: Crows.Step(f, dt, age); break;
                case BirdKind.Geese: StepGeese(f, dt, age); break;
                case BirdKind.Hawk:
                case BirdKind.Gulls:
                    f.Shown = f.Count;
                    // Rain above 0.2 or hail cuts the life to the current age, so leaving starts
                    // on this tick.
                    if (sky.Rain > 0.2f || sky.Hail > 0.02f) { if (age < f.Life) f.Life = age; }
                    // Past its life the flock rises at 1.2 blocks/s and fades linearly over 40 s,
                    // then it is done.
                    if (age > f.Life) { f.VY = 1.2f; f.Fade = Math.Max(0, 1f - (float)(age - f.Life) / 40f); if (age > f.Life + 40) f.Done = true; }
                    break;
            }

            // Movement comes after the kind logic, so velocity changes act on the same tick.
            // KeepAbove then corrects the new position.
            f.X += f.VX * dt; f.Y += f.VY * dt; f.Z += f.VZ * dt;
            KeepAbove(f, dt);
        }

        // Keeps the flock clear of the terrain. The ground is measured every half second of flock time:
        // under the flock it lifts it at once, ahead of it it sets a climb rate.
        void KeepAbove(BirdFlock f, float dt)
        {
            if (f.SimT >= f.NextTerrain)
            {
                // Half a second minus a tiny margin, so rounding error summed over five 0.1 s
                // ticks cannot push the next check to the sixth tick.
                f.NextTerrain = f.SimT + 0.5 - 1e-6;
                // Look up to eight seconds ahead along the flight, so the flock climbs before a slope.
                double r = Spread(f), need = Clearance(f);
                double ground = Top(f.X, f.Z, r), ahead = ground;
                // Samples points 2, 4, 6 and 8 seconds ahead at the current horizontal velocity.
                for (int s = 1; s <= 4; s++) ahead = Math.Max(ahead, Top(f.X + f.VX * 2 * s, f.Z + f.VZ * 2 * s, r));
                // double.MinValue means no sampled column was loaded, and then there is no lift.
                if (ground > double.MinValue && f.Y < ground + need) f.Y = ground + need;
                f.Climb = 0;
                if (ahead > double.MinValue)
                {
                    double up = ahead + need - f.Y;
                    // Climbs a third of the shortfall per second, clamped to 2..20. With ahead 70,
                    // need 9 and Y 60, up is 19 and the climb is about 6.3 blocks/s.
                    if (up > 0) f.Climb = (float)Math.Min(20, Math.Max(2, up / 3));
                }
            }
            // Climb acts on every tick until the next check resets it.
            if (f.Climb > 0) f.Y += f.Climb * dt;
        }

        /// <summary>
        /// Radius of the ring sampled for terrain. For 20 geese it is 2.3 * 11 = 25.3 blocks.
        /// </summary>
        static double Spread(BirdFlock f) => f.Kind switch
        {
            BirdKind.Starlings => f.Radius * 2.1,
            // Crows that are leaving spread out.
            BirdKind.Crows => f.Leave > 0 ? 4d * f.Count + 5 : f.Radius + 4,
            BirdKind.Geese => 2.3 * (f.Count / 2f + 1),
            _ => f.Radius * 1.15 + 10,
        };

        // How far above the highest ground the flock keeps.
        static double Clearance(BirdFlock f) => f.Kind switch
        {
            BirdKind.Starlings => f.Leave > 0 ? 3 : f.Radius * 1.1 + 6,
            BirdKind.Crows => 9,
            BirdKind.Geese => 12,
            _ => 8,
        };

        // Highest block top at the centre and on a ring of eight points at the flock's width, from the rain map.
        double Top(double x, double z, double r)
        {
            var ba = capi.World.BlockAccessor;
            // Stays double.MinValue when no point is loaded, which the callers test for.
            double high = double.MinValue;
            for (int k = 0; k < 9; k++)
            {
                double ox = 0, oz = 0;
                if (k > 0) { double ang = (k - 1) * Math.PI / 4; ox = Math.Cos(ang) * r; oz = Math.Sin(ang) * r; }
                int y = ba.GetRainMapHeightAt((int)Math.Floor(x + ox), (int)Math.Floor(z + oz));
                // The +1 gives the top face of the highest block.
                if (y > 0) high = Math.Max(high, y + 1);
            }
            return high;
        }

        // A starling flock gathers over 45 seconds and, once its life is over, sinks away over 25 seconds before it fades.
        static void StepStarlings(BirdFlock f, float dt, double age)
        {
            // Example: Count 4000 at age 9 shows 4000 * 0.2 + 20 = 820 birds, and the full count
            // comes near 45 s.
            f.Shown = Math.Min(f.Count, f.Count * (float)(age / 45) + 20);
            if (age > f.Life) f.Leave = Math.Min(1, f.Leave + dt / 25f);
            // Sinking speed grows with Leave up to 1.5 blocks/s. Fading starts only once Leave
            // reaches 1.
            if (f.Leave > 0) { f.VY = -1.5f * f.Leave; if (f.Leave >= 1) f.Fade = Math.Max(0, f.Fade - dt / 3f); }
            // A small random walk on the horizontal velocity, damped by 5% per second so the drift
            // stays slow.
            f.VX += (float)(f.Rnd.NextDouble() - 0.5) * 0.4f * dt;
            f.VZ += (float)(f.Rnd.NextDouble() - 0.5) * 0.4f * dt;
            f.VX *= 1 - 0.05f * dt; f.VZ *= 1 - 0.05f * dt;
            if (f.Leave >= 1 && f.Fade <= 0) f.Done = true;
        }

        // Geese fly straight through and fade out at the end of their pass.
        static void StepGeese(BirdFlock f, float dt, double age)
        {
            f.Shown = f.Count;
            // Past its life the fade falls over 10 s, after undoing Step's rise of dt/6.
            if (age > f.Life) f.Fade = Math.Max(0, f.Fade - dt / 6f - dt / 10f);
            if (f.Fade <= 0 && age > f.Life) f.Done = true;
        }

        public void Dispose()
        {
            Clear();
            Crows.Dispose();
        }

        struct Plan
        {
            public double Epoch, P, Span, Near;
            public int Ring;
        }
    }
}
