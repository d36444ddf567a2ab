/*
 * Renders and voices one client-side woodpecker on a tree trunk near the camera. Each frame,
 * OnRenderFrame calls Update. In state None, Update looks once a second for a scheduled visit
 * (Choose) or a trial visit (ChooseForced). In OnTrunk it runs Live, and in Leaving it counts down
 * the fly-off. Visit start, stay length, drum times, hops and the perch spot all come from
 * ForestSchedule with the world seed and the per-visit hash h, so clients on the same server clock
 * replay the same bird; only the tap sounds use the local Random. Sit must run before Live,
 * because it loads the trunk fields and event counters that Live then advances.
 */
using TalleDex.Render;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Forest
{
    public class Woodpecker : IRenderer
    {
        // черно-белый дятел-самец: черная спинка и тулово, белые бока, красная корона, желтоватый клюв
        const int Black = 0, White = 1, Red = 2, Beak = 3, Buff = 4;

        /// <summary>
        /// Lengths in seconds of the eight drum recordings, indexed by recording number minus one;
        /// Drum divides the chosen one by pitch to time the head motion.
        /// </summary>
        static readonly float[] DrumLen = { 0.79f, 0.63f, 0.83f, 0.79f, 0.84f, 0.6f, 1.05f, 0.71f };
        static readonly ForestPlan Plan = ForestSchedule.Peck;
        /// <summary>
        /// Candidates is how many points FindSpot tries per cell; MaxSpots and MaxGone cap the two
        /// caches, which are emptied whole when full.
        /// </summary>
        const int Taps = 6, Candidates = 8, MaxSpots = 64, MaxGone = 64;
        /// <summary>
        /// Separate salts passed to ForestSchedule, so hop and drum event times come from different
        /// draws on the same h.
        /// </summary>
        const int SaltHop = 100, SaltDrum = 300;

        /// <summary>
        /// Passed by ref through AddQuad so every face of a box writes into the same mesh with the
        /// same head flag.
        /// </summary>
        struct QuadTarget
        {
            public MeshData m;
            public float h;                 // 1 — часть головы
        }

        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly SurfaceMap map;
        readonly TalleDex.Render.Shader shader;
        readonly Random rnd = new Random();
        /// <summary>
        /// Scratch position shared by every block lookup in this class; each call overwrites it
        /// before reading.
        /// </summary>
        readonly BlockPos bpos = new BlockPos(0, 0, 0, 0);
        MeshRef mesh;

        WoodpeckerState state;
        /// <summary>
        /// ForestSchedule key of the current visit; 0 marks a trial visit, which Leave keeps out of
        /// gone.
        /// </summary>
        long key;
        /// <summary>
        /// Per-visit hash; stay length, hops, drums, pitch and recording choice are all drawn from
        /// it.
        /// </summary>
        ulong h;
        /// <summary>
        /// born is the visit start on BirdClock and stayEnd the moment the bird must leave.
        /// </summary>
        double born, stayEnd;
        /// <summary>
        /// fade ramps 0 to 1 on arrival, drumLeft and tapLeft are seconds of head motion left, and
        /// hopTarget is the height that by climbs toward.
        /// </summary>
        float drumLeft, tapLeft, leaveT, fade, hopTarget;
        double bx, by, bz;                  // точка вбивания клюва на стволе сейчас, блоки
        float nx, nz;                       // наружу от ствола
        int trunkTop, tx, tz;               // верх ствола, блок-ствол
        int stuckY = int.MinValue;          // высота, на которой посчитаны bx/bz
        int hopIdx, drumIdx;
        /// <summary>
        /// Set by Force; skips the clock-sync and weather checks, and is cleared by Leave or by a
        /// trial search that finds no trunk.
        /// </summary>
        bool forced;
        float peck;                         // 0..1 насколько опущен, 1 — наклон к стволу
        /// <summary>
        /// checkIn throttles the perch and player checks, and scanIn throttles visit searches, both
        /// to about once a second.
        /// </summary>
        float nextKnock, checkIn, scanIn;

        /// <summary>
        /// Found spots per visit key, including Ok=false misses, so each cell's candidates are
        /// searched only once while cached.
        /// </summary>
        readonly Dictionary<long, WoodpeckerSpot> spots = new Dictionary<long, WoodpeckerSpot>();
        /// <summary>
        /// Keys of visits the bird has already left, so Choose never seats it again on the same
        /// visit while the key is kept.
        /// </summary>
        readonly HashSet<long> gone = new HashSet<long>();

        public double RenderOrder { get { return 0.365; } }
        public int RenderRange { get { return 9999; } }

        /// <summary>
        /// Compiles the shader and uploads the mesh once, then registers for the AfterOIT stage;
        /// from then on OnRenderFrame drives everything.
        /// </summary>
        public Woodpecker(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            capi = api;
            this.sky = sky;
            this.map = map;
            shader = new TalleDex.Render.Shader(api, "lhwpeck");
            mesh = BuildMesh();
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-woodpecker");
        }

        MeshRef BuildMesh()
        {
            // Room for 24 boxes of six faces, each face having four vertices and six indices; the
            // model uses 19 boxes.
            var m = new MeshData(4 * 6 * 24, 6 * 6 * 24, false, true, true, false);
            // тулово, наклонное
            Box(m, -0.045f, 0f, 0.02f, 0.045f, 0.15f, 0.09f, Black, Buff, -1);
            // брюхо
            Box(m, -0.026f, -0.085f, 0.006f, 0.026f, 0.005f, 0.026f, Black);
            // бока
            Box(m, -0.053f, 0.02f, 0.028f, -0.045f, 0.14f, 0.085f, Black);
            Box(m, 0.045f, 0.02f, 0.028f, 0.053f, 0.14f, 0.085f, Black);
            // белые пятна на крыльях
            Box(m, -0.042f, 0.075f, 0.09f, -0.016f, 0.135f, 0.096f, White);
            Box(m, 0.016f, 0.075f, 0.09f, 0.042f, 0.135f, 0.096f, White);
            // Three pairs of thin white bars on the flanks, starting at y 0.03, 0.052 and 0.074.
            for (int i = 0; i < 3; i++) {
                float y0 = 0.03f + i * 0.022f;
                Box(m, -0.055f, y0, 0.04f, -0.05f, y0 + 0.008f, 0.08f, White);
                Box(m, 0.05f, y0, 0.04f, 0.055f, y0 + 0.008f, 0.08f, White);
            }
            // красная корона
            Box(m, -0.047f, -0.005f, 0.018f, 0.047f, 0.03f, 0.06f, Red);
            // ноги
            Box(m, -0.03f, 0.03f, 0f, -0.018f, 0.045f, 0.025f, Beak);
            // Both legs use the Beak colour.
            Box(m, 0.018f, 0.03f, 0f, 0.03f, 0.045f, 0.025f, Beak);
            // голова
            Box(m, -0.034f, 0.15f, 0.03f, 0.034f, 0.215f, 0.098f, Black, White, White, true);
            Box(m, -0.036f, 0.163f, 0.045f, 0.036f, 0.172f, 0.09f, Black, -1, -1, true);
            Box(m, -0.022f, 0.19f, 0.096f, 0.022f, 0.212f, 0.103f, Red, -1, -1, true);
            Box(m, -0.007f, 0.168f, -0.008f, 0.007f, 0.182f, 0.032f, Beak, -1, -1, true);
            // Only the returned MeshRef is kept; Dispose deletes it.
            return capi.Render.UploadMesh(m);
        }

        /// <summary>
        /// Adds the six faces of an axis-aligned box. The face at z2 and the top and bottom faces
        /// get col, the face at z1 gets back, and the two x faces get sides; a negative back or
        /// sides falls back to col.
        /// </summary>
        static void Box(MeshData m, float x1, float y1, float z1, float x2, float y2, float z2, int col, int back = -1, int sides = -1, bool head = false)
        {
            QuadTarget a;
            a.m = m;
            a.h = head ? 1 : 0;
            int bk = back < 0 ? col : back, sd = sides < 0 ? col : sides;
            AddQuad(new float[] { x1, y1, z2, x2, y1, z2, x2, y2, z2, x1, y2, z2 }, col, ref a);
            AddQuad(new float[] { x2, y1, z1, x1, y1, z1, x1, y2, z1, x2, y2, z1 }, bk, ref a);
            AddQuad(new float[] { x2, y1, z2, x2, y1, z1, x2, y2, z1, x2, y2, z2 }, sd, ref a);
            AddQuad(new float[] { x1, y1, z1, x1, y1, z2, x1, y2, z2, x1, y2, z1 }, sd, ref a);
            AddQuad(new float[] { x1, y2, z2, x2, y2, z2, x2, y2, z1, x1, y2, z1 }, col, ref a);
            AddQuad(new float[] { x1, y1, z1, x2, y1, z1, x2, y1, z2, x1, y1, z2 }, col, ref a);
        }

        // четыре вершины: цвет в u, признак головы в v
        static void AddQuad(float[] p, int col, ref QuadTarget a)
        {
            // Indices are offset from the current vertex count so each quad refers to its own four
            // vertices, as triangles (0,1,2) and (0,2,3).
            int start = a.m.VerticesCount;
            for (int i = 0; i < 4; i++)
                a.m.AddVertex(p[i * 3], p[i * 3 + 1], p[i * 3 + 2], col, a.h, -1);
            a.m.AddIndex(start);
            a.m.AddIndex(start + 1);
            a.m.AddIndex(start + 2);
            a.m.AddIndex(start);
            a.m.AddIndex(start + 2);
            a.m.AddIndex(start + 3);
        }

        /// <summary>
        /// For example, at hour 5.4 or with rain at 0.3 this is false; then Update does not search,
        /// and Live sends a non-trial bird away.
        /// </summary>
        bool Allowed()
        {
            return WeatherMod.Config.On && ForestLife.Config.Woodpecker && !sky.Underwater
                && sky.HourOfDay > 5.5f && sky.HourOfDay < 19.5f
                && sky.Rain < 0.3f && sky.Temperature > -18f;
        }

        /// <summary>
        /// Straight-line distance from the camera to the beak point, used only in the status text.
        /// </summary>
        float DistToCam()
        {
            var dx = bx - sky.Cam.X;
            var dy = by - sky.Cam.Y;
            var dz = bz - sky.Cam.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Resets to None with scanIn 0 so the very next Update runs ChooseForced, even before the
        /// clock is synced.
        /// </summary>
        public string Force()
        {
            forced = true;
            state = WoodpeckerState.None;
            scanIn = 0;
            return "дятел ищет ствол рядом (до 18 бл.; пробный — только у вас)";
        }

        /// <summary>
        /// The next drum time comes from EventAt for drumIdx + 1, the event after the last one
        /// counted.
        /// </summary>
        public string Describe()
        {
            if (state == WoodpeckerState.OnTrunk)
                return "дятел: на стволе в " + DistToCam().ToString("0") + " бл. ("
                    + bx.ToString("0") + ", " + by.ToString("0") + ", " + bz.ToString("0")
                    + "), до следующей дроби "
                    + Math.Max(0, ForestSchedule.EventAt(h, SaltDrum, born, drumIdx + 1, 1.5, 4.5, 7, 29) - BirdClock.Now).ToString("0")
                    + " с, улетит через " + Math.Max(0, stayEnd - BirdClock.Now).ToString("0") + " с" + (key == 0 ? " (пробный)" : "");
            if (state == WoodpeckerState.Leaving) return "дятел: улетает";
            return BirdClock.Synced ? "дятел: нет рядом (общий для всех: клетки 56 бл., по часам сервера)" : "дятел: нет (часы сервера ещё не сверены)";
        }

        /// <summary>
        /// dt is at most 0.1 here because OnRenderFrame clamps it.
        /// </summary>
        void Update(float dt)
        {
            double now = BirdClock.Now;
            switch (state) {
              case WoodpeckerState.None: {
                // важнее проверки Allowed стоит синхронизация часов — до неё никаких случайных визитов
                if (!forced && (!BirdClock.Synced || !Allowed())) return;
                if ((scanIn -= dt) > 0) return;
                scanIn = 1f;
                if (forced) ChooseForced(now);
                else Choose(now);
                return;
              }
              case WoodpeckerState.OnTrunk:
                Live(dt, now);
                return;
              case WoodpeckerState.Leaving:
                leaveT += dt;
                peck = 0;
                // After 3 s the fly-off is over; fade 0 makes the next arrival ramp in again, and
                // scanIn 2 delays the next search.
                if (leaveT > 3f) {
                    state = WoodpeckerState.None;
                    fade = 0;
                    scanIn = 2f;
                }
                return;
              default:
                return;
            }
        }

        // ищем идущий визит в соседних клетках, берем ближний к камере
        void Choose(double now)
        {
            int seed = capi.World.Seed;
            // Cells covering a square 40 blocks each way from the camera, in cells of Plan.Cell
            // blocks.
            int c0 = ForestSchedule.CellOf(sky.Cam.X - 40, Plan.Cell), c1 = ForestSchedule.CellOf(sky.Cam.X + 40, Plan.Cell);
            int r0 = ForestSchedule.CellOf(sky.Cam.Z - 40, Plan.Cell), r1 = ForestSchedule.CellOf(sky.Cam.Z + 40, Plan.Cell);
            // Epoch indices n0 to n1 cover every visit that could have started within Plan.Span
            // before now.
            long n0 = (long)Math.Floor((now - Plan.Span) / Plan.Epoch), n1 = (long)Math.Floor(now / Plan.Epoch);
            // Search radius of 40 blocks, compared as a squared horizontal distance.
            double bestD2 = 40.0 * 40.0;
            long bestKey = 0;
            ulong bestH = 0;
            double bestStart = 0;
            WoodpeckerSpot bestSpot = default(WoodpeckerSpot);
            for (int cx = c0; cx <= c1; cx++) {
                for (int cz = r0; cz <= r1; cz++) {
                    for (long n = n0; n <= n1; n++) {
                        double start;
                        ulong hh;
                        if (!ForestSchedule.Visit(seed, Plan, cx, cz, n, out start, out hh)) continue;
                        // A visit counts only from its start until 3 s before it ends, so the bird
                        // is never seated just to leave at once.
                        if (now < start || now > start + Stay(hh) - 3) continue;
                        long k = ForestSchedule.Key(Plan, cx, cz, n);
                        if (gone.Contains(k)) continue;
                        WoodpeckerSpot sp;
                        if (!spots.TryGetValue(k, out sp)) {
                            // A false result means an unloaded chunk; nothing is cached, so the
                            // cell is retried on a later scan.
                            if (!FindSpot(hh, cx, cz, out sp)) continue;
                            // The cache is cleared whole rather than trimmed, so later scans may
                            // search cells again.
                            if (spots.Count >= MaxSpots) spots.Clear();
                            spots[k] = sp;
                        }
                        if (!sp.Ok) continue;
                        // Distance from the camera to the centre of the trunk block; height is
                        // ignored.
                        double ddx = sp.Tx + 0.5 - sky.Cam.X, ddz = sp.Tz + 0.5 - sky.Cam.Z;
                        double d = ddx * ddx + ddz * ddz;
                        if (d < bestD2) {
                            bestD2 = d;
                            bestKey = k;
                            bestH = hh;
                            bestStart = start;
                            bestSpot = sp;
                        }
                    }
                }
            }
            // bestKey stays 0 when no visit qualifies.
            if (bestKey == 0) return;
            Sit(bestKey, bestH, bestStart, bestSpot, now);
            // игрок рядом — сразу улетает
            if (PlayerNear(5f)) Leave();
        }

        /// <summary>
        /// Example: a draw of 0.5 gives 180 s. Choose and Sit both call this, so they agree on when
        /// the visit ends.
        /// </summary>
        static double Stay(ulong hh)
        {
            return 120.0 + ForestSchedule.U(hh, 3) * 120.0;
        }

        // сидит с момента начала визита, пройденные события не озвучивает — иначе оглушит
        void Sit(long k, ulong hh, double start, WoodpeckerSpot sp, double now)
        {
            key = k;
            h = hh;
            born = start;
            stayEnd = start + Stay(hh);
            tx = sp.Tx;
            tz = sp.Tz;
            nx = sp.Nx;
            nz = sp.Nz;
            trunkTop = sp.TrunkTop;
            by = sp.By;
            hopTarget = (float)by;
            // Past hops are replayed silently from index 0 up to the last one due, so a late
            // arrival sits at the height the visit would have reached by now; show=false keeps
            // them from setting tapLeft.
            hopIdx = -1;
            int last = ForestSchedule.LastEvent(h, SaltHop, born, now, 200, 1, 1, 2, 7);
            while (hopIdx < last) HopEvent(++hopIdx, false);   // пройденные переносы — только по высоте
            by = hopTarget;
            // drumIdx starts at the last past drum, so Live plays only drums that fall after
            // arrival.
            drumIdx = ForestSchedule.LastEvent(h, SaltDrum, born, now, 60, 1.5, 4.5, 7, 29);
            // Forces Stick to recompute bx and bz for the new trunk.
            stuckY = int.MinValue;
            Stick();
            state = WoodpeckerState.OnTrunk;
            fade = 0;
            checkIn = 1f;
            drumLeft = tapLeft = 0;
        }

        void Live(float dt, double now)
        {
            // Reaches full opacity and volume in 0.5 s.
            fade = Math.Min(1f, fade + dt * 2f);
            if ((checkIn -= dt) <= 0) {
                checkIn = 1f;
                // Leaves if the trunk, or the air in front of it at the current height, is no
                // longer there, or if a player is within 5 blocks.
                if (!Perchable((int)Math.Floor(by)) || PlayerNear(5f)) {
                    Leave();
                    return;
                }
            }
            // время вышло или погода не та (пробный на погоду не смотрит)
            if (now > stayEnd || (!forced && !Allowed())) {
                Leave();
                return;
            }
            // дробь по расписанию; озвучиваем только ту, что началась за последнюю секунду
            int nd = ForestSchedule.LastEvent(h, SaltDrum, born, now, 60, 1.5, 4.5, 7, 29);
            if (nd > drumIdx) {
                drumIdx = nd;
                // After a stall longer than a second, drumIdx still advances but the missed drum
                // stays silent.
                if (now - ForestSchedule.EventAt(h, SaltDrum, born, nd, 1.5, 4.5, 7, 29) < 1) Drum(nd);
            }
            // переносы по расписанию
            int nh = ForestSchedule.LastEvent(h, SaltHop, born, now, 200, 1, 1, 2, 7);
            while (hopIdx < nh) HopEvent(++hopIdx, true);
            // качка головой во время перестука и осматривания, иначе ровно стоит
            if (drumLeft > 0) {
                drumLeft -= dt;
                // With |sin| at 18π, the bird strikes 18 times a second during a drum.
                peck = (float)Math.Abs(Math.Sin(sky.Time * Math.PI * 18));
            } else if (tapLeft > 0) {
                tapLeft -= dt;
                // Cubed |sin| at 3.2π gives 3.2 sharp dips a second while tapping.
                peck = (float)Math.Pow(Math.Abs(Math.Sin(sky.Time * Math.PI * 3.2)), 3);
                if ((nextKnock -= dt) <= 0) {
                    // Knock sounds come 0.22 to 0.42 s apart, using the local random, so they
                    // differ between clients.
                    nextKnock = 0.22f + (float)rnd.NextDouble() * 0.2f;
                    Knock();
                }
            } else {
                // At 60 fps, peck shrinks by about a sixth per frame back toward upright.
                peck *= Math.Max(0f, 1f - dt * 10f);
            }
            // плавно поднимается к новой высоте
            if (hopTarget > by) {
                by = Math.Min(hopTarget, by + dt * 1.6);
                // Stick does work only when by crosses into another block row.
                Stick();
            }
        }

        // точечный эпизод: перескок выше (если слот чист) или отдельные удары
        void HopEvent(int j, bool show)
        {
            // Candidate height is 0.2 plus 0.3 times a draw above the current target; event j
            // draws at salts 1000, 2000 and 3000 plus j.
            double t = hopTarget + 0.2 + ForestSchedule.U(h, 2000 + j) * 0.3;
            // A hop needs a draw under 0.4, a target more than 0.4 below the trunk top, and a
            // perchable block at the new height. Example: target 64.3 with a draw of 0.5 gives
            // 64.65, which is checked at block 64.
            if (ForestSchedule.U(h, 1000 + j) < 0.4 && hopTarget + 0.4 < trunkTop && Perchable((int)Math.Floor(t))) {
                hopTarget = (float)t;
                return;
            }
            // Otherwise, when shown, the bird taps for 0.6 plus 1.4 times a draw seconds.
            if (show) tapLeft = 0.6f + (float)ForestSchedule.U(h, 3000 + j) * 1.4f;
        }

        void Leave()
        {
            // The bird is still drawn during Leaving; Update returns to None after 3 s.
            state = WoodpeckerState.Leaving;
            leaveT = 0;
            forced = false;
            if (key != 0) {
                if (gone.Count >= MaxGone) gone.Clear();
                gone.Add(key);
            }
        }

        /// <summary>
        /// Checks every online player in 3D, the local one included; for example, r=5 compares the
        /// squared distance with 25.
        /// </summary>
        bool PlayerNear(float r)
        {
            foreach (var p in capi.World.AllOnlinePlayers) {
                var e = p?.Entity;
                if (e == null) continue;
                double dx = e.Pos.X - bx, dy = e.Pos.Y - by, dz = e.Pos.Z - bz;
                if (dx * dx + dy * dy + dz * dz < r * r) return true;
            }
            return false;
        }

        float Gain()
        {
            // Shared by drums and taps: config volume, reduced by 0.75 times
            // WeatherSimulationSound.roomVolumePitchLoss, then times fade so sounds grow with the
            // fade-in.
            if (!WeatherMod.Config.Sound) return 0;
            return WeatherMod.Config.SoundVolume * (1 - 0.75f * WeatherSimulationSound.roomVolumePitchLoss) * fade;
        }

        void Drum(int d)
        {
            // одна из восьми записей дроби, без повтора подряд
            int k = (int)(ForestSchedule.U(h, 4000 + d) * DrumLen.Length) % DrumLen.Length;
            // Example: if draw d gives 3 and draw d-1 also gave 3, k becomes 4, which is recording
            // 5. The modulo keeps k in range even if the product reaches 8.
            if (d > 0 && k == (int)(ForestSchedule.U(h, 4000 + d - 1) * DrumLen.Length) % DrumLen.Length) k = (k + 1) % DrumLen.Length;
            float pitch = 0.96f + (float)ForestSchedule.U(h, 5000 + d) * 0.08f;
            // Example: recording 7 (1.05 s) at pitch 1.05 gives drumLeft 1.0 s.
            drumLeft = DrumLen[k] / pitch;
            Play("sounds/birds/woodpecker-drum" + (k + 1) + ".ogg", pitch, 64f, 4f, 0.6f * Gain());
        }

        void Knock()
        {
            Play("sounds/birds/woodpecker-tap" + (1 + rnd.Next(Taps)) + ".ogg", 0.9f + (float)rnd.NextDouble() * 0.2f, 24f, 2f, 0.22f * Gain());
        }

        void Play(string path, float pitch, float range, float refDist, float vol)
        {
            // Skipped when the gain is near zero.
            if (vol < 0.01f) return;
            var s = capi.World.LoadSound(new SoundParams()
            {
                Location = new AssetLocation("talledex", path),
                Position = new Vec3f((float)bx, (float)by + 0.15f, (float)bz),
                DisposeOnFinish = true,
                Pitch = pitch,
                Range = range,
                ReferenceDistance = refDist,
                Volume = vol,
                SoundType = EnumSoundType.Ambient
            });
            if (s == null) return;
            s.Start();
        }

        /// <summary>
        /// Puts the beak point on the outer face of the trunk block: the block centre plus half a
        /// block along (nx, nz). For example, tx 10 with nx 1 gives bx 11.0. Only runs when the
        /// block row changes.
        /// </summary>
        void Stick()
        {
            int y = (int)Math.Floor(by);
            if (y == stuckY) return;
            stuckY = y;
            float bcx = tx + 0.5f, bcz = tz + 0.5f;
            float depth = 0.5f;
            bool snag;
            IsTrunk(capi.World.BlockAccessor.GetBlock(bpos.Set(tx, y, tz)), out snag);
            // на поверхности блока-ствола
            bx = bcx + nx * depth;
            bz = bcz + nz * depth;
        }

        // годится ли высота под клюв: ствол на этой высоте, открытый воздух впереди
        bool Perchable(int y)
        {
            var ba = capi.World.BlockAccessor;
            bool snag;
            if (!IsTrunk(ba.GetBlock(bpos.Set(tx, y, tz)), out snag)) return false;
            // nx and nz come from a horizontal facing, so the cast picks the neighbouring block on
            // the air side.
            return ba.GetBlock(bpos.Set(tx + (int)nx, y, tz + (int)nz)).Id == 0;
        }

        // ствол: выросшее вертикальное бревно или наш сухостой
        static bool IsTrunk(Block b, out bool snag)
        {
            // snag reports the mod's own upright snag trunk.
            snag = false;
            if (b?.Code == null || b.Id == 0) return false;
            string p = b.Code.Path;
            if (b.Code.Domain == "talledex" && p == "snag-trunk-up") {
                snag = true;
                return true;
            }
            // Vanilla trunks must be wood blocks whose path starts with "log-grown-" and ends with
            // "-ud".
            return b.BlockMaterial == EnumBlockMaterial.Wood && p.StartsWith("log-grown-", StringComparison.Ordinal) && p.EndsWith("-ud", StringComparison.Ordinal);
        }

        // перебор точек клетки; false — чанк еще не загружен, Ok = false — ствола нет
        bool FindSpot(ulong hh, int cx, int cz, out WoodpeckerSpot sp)
        {
            // sp stays default, with Ok false, when all candidates fail.
            sp = default(WoodpeckerSpot);
            var ba = capi.World.BlockAccessor;
            for (int i = 0; i < Candidates; i++) {
                int px, pz;
                ForestSchedule.Spot(hh, Plan, cx, cz, i, out px, out pz);
                // Any candidate in an unloaded chunk aborts with false, so the result is not
                // cached.
                if (ba.GetChunkAtBlockPos(bpos.Set(px, 1, pz)) == null) return false;
                int top = ba.GetRainMapHeightAt(px, pz);
                if (top <= 0) continue;
                // Per-candidate draws at salts 40, 50, 60 and 70 plus i. A draw under 0.35 accepts
                // only snags; the others give the height draw, the starting side 0 to 3, and the
                // perch offset draw.
                if (TrunkAt(ba, px, pz, top, ForestSchedule.U(hh, 40 + i) < 0.35, ForestSchedule.U(hh, 50 + i), (int)(ForestSchedule.U(hh, 60 + i) * 4), ForestSchedule.U(hh, 70 + i), out sp))
                    return true;
            }
            sp.Ok = false;
            return true;
        }

        // ствол под точкой (px, top, pz) и сторона с воздухом; skipLog — годится только сухостой
        bool TrunkAt(IBlockAccessor ba, int tx, int tz, int top, bool skipLog, double uh, int side0, double uy, out WoodpeckerSpot sp)
        {
            sp = default(WoodpeckerSpot);
            int wHi = -1, wLo = -1;
            bool anySnag = false;
            // Scans down at most 34 blocks from top to the first run of trunk blocks. wHi is the
            // run's highest block and wLo its lowest, and the loop stops at the first non-trunk
            // block below the run.
            for (int y = top; y > top - 34; y--) {
                bool isSnag;
                if (IsTrunk(ba.GetBlock(bpos.Set(tx, y, tz)), out isSnag)) {
                    if (wHi < 0) wHi = y;
                    wLo = y;
                    anySnag |= isSnag;
                } else if (wHi >= 0) {
                    break;
                }
            }
            // Needs a span of at least 3 (four blocks) and, when skipLog is set, at least one snag
            // block in the run.
            if (wHi < 0 || wHi - wLo < 3 || (skipLog & !anySnag)) return false;
            // Example: wLo 60 and wHi 66 give a span of 4, so the height is 60 + 2 + (int)(uh*4);
            // with uh 0.5 that is 64.
            int perchY = wLo + 2 + (int)(uh * Math.Max(1, Math.Min(5, wHi - wLo - 2)));
            for (int i = 0; i < 4; i++) {
                // Tries the four horizontal sides, starting at side0 and wrapping with & 3; the
                // first side with air at that height is used.
                var f = BlockFacing.HORIZONTALS[(side0 + i) & 3];
                if (ba.GetBlock(bpos.Set(tx + f.Normali.X, perchY, tz + f.Normali.Z)).Id != 0) continue;
                sp.Ok = true;
                sp.Tx = tx;
                sp.Tz = tz;
                sp.Nx = f.Normali.X;
                sp.Nz = f.Normali.Z;
                sp.TrunkTop = wHi;
                // By is a quarter block plus 0.4 times uy above the base of the block.
                sp.By = perchY + 0.25 + uy * 0.4;
                return true;
            }
            return false;
        }

        // пробный визит — на глаз, без поисков в окрестности игрока: ближайший ствол 6..18 блоков
        void ChooseForced(double now)
        {
            var ba = capi.World.BlockAccessor;
            // Up to 40 random points 6 to 18 blocks from the camera.
            for (int i = 0; i < 40; i++) {
                double a = rnd.NextDouble() * Math.PI * 2, d = 6 + rnd.NextDouble() * 12;
                int px = (int)Math.Floor(sky.Cam.X + Math.Cos(a) * d), pz = (int)Math.Floor(sky.Cam.Z + Math.Sin(a) * d);
                int top = ba.GetRainMapHeightAt(px, pz);
                if (top <= 0) continue;
                WoodpeckerSpot sp;
                if (!TrunkAt(ba, px, pz, top, false, rnd.NextDouble(), rnd.Next(4), rnd.NextDouble(), out sp)) continue;
                // Builds a random hash from two rnd.Next draws, used as the high and low halves.
                ulong hh = ((ulong)(uint)rnd.Next() << 32) | (uint)rnd.Next();
                // пробному — родился секунду назад: сядет и начнет бить сразу
                Sit(0, hh, now - 1, sp, now);
                return;
            }
            // No trunk found: the trial request is dropped and Update goes back to scheduled
            // scanning.
            forced = false;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Keeps a stall from advancing timers, climbs and fades by more than 0.1 s at once.
            dt = Math.Min(dt, 0.1f);
            Update(dt);
            // Update runs even when nothing is drawn; a failed shader or a missing mesh only skips
            // drawing.
            if ((state != WoodpeckerState.OnTrunk && state != WoodpeckerState.Leaving) || !shader.Ok || mesh == null) return;
            double x = bx, y = by, z = bz;
            float amt = fade;
            if (state == WoodpeckerState.Leaving) {
                float t = leaveT;
                // улетает наружу от ствола, набирая высоту, и гаснет к 3 с
                double dist = 0.15 + 4.5 * t, rise = 1.1 * t + 0.35 * Math.Sin(t * 7) * Math.Min(1, t);
                x += nx * dist;
                z += nz * dist;
                y += rise;
                // Fades out between 2.2 and 3 s through ForestLife.Smooth, ending as Update resets
                // the state.
                amt = fade * (1 - ForestLife.Smooth(2.2f, 3f, t));
            }
            if (amt < 0.01f) return;
            var c = sky.Cam;
            var p = shader.Prog;
            p.Use();
            Common.SetFrame(p, capi, sky, map, 0);
            // The origin is passed relative to the camera.
            p.Uniform("origin", (float)(x - c.X), (float)(y - c.Y), (float)(z - c.Z));
            // Turns the model toward (nx, nz), the side of the trunk with air.
            p.Uniform("rotY", (float)Math.Atan2(nx, nz));
            p.Uniform("peck", peck);
            p.Uniform("amount", amt);
            p.Uniform("flying", state == WoodpeckerState.Leaving ? 1f : 0f);
            capi.Render.GlToggleBlend(true);
            capi.Render.GlDisableCullFace();
            capi.Render.RenderMesh(mesh);
            // вернули отсечение граней
            capi.Render.GlEnableCullFace();
            p.Stop();
        }

        public void Dispose()
        {
            // The mesh is freed only once; setting it to null also stops OnRenderFrame from
            // drawing.
            if (mesh != null) {
                capi.Render.DeleteMesh(mesh);
                mesh = null;
            }
            shader.Dispose();
        }
    }
}
