/*
 * Turns nearby creature deaths into crow flocks that fly to the body. Death events and
 * death-despawns feed OnDeath, which deduplicates by entity id, filters by distance and a
 * per-entity chance, and queues a record. CarrionDue, polled with the bird clock, removes due
 * records and checks light, weather, ground and reachability before handing a flock to BirdFlocks.
 * The class also gives PerchFinder a block-based perch search and passes flight steps to
 * CrowFlight.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Render
{
    public class CrowBehavior
    {
        readonly ICoreClientAPI capi;
        readonly Sky sky;
        readonly BirdFlocks flocks;

        // не больше 8 туш в очереди одновременно
        const int MaxCarrion = 8;
        readonly Random rnd = new Random();
        readonly BlockPos tmp = new BlockPos(0);
        /// <summary>
        /// Each entry is {due time, x, y, z, seed}, and y is NaN when the height is unknown.
        /// </summary>
        readonly List<double[]> carrion = new List<double[]>();
        readonly PerchFinder finder;

        public CrowBehavior(ICoreClientAPI api, Sky sky, BirdFlocks flocks)
        {
            capi = api; this.sky = sky; this.flocks = flocks;
            finder = new PerchFinder(FindPerches);
            carrionProbe = new CarrionCellAt(CellAt);
            // смерти существ рядом — источник падали
            api.Event.OnEntityDeath += OnEntityDeath;
            api.Event.OnEntityDespawn += OnEntityDespawn;
        }
        // смерть приходит и как OnEntityDeath, и как despawn с причиной Death — dedup по deadSeen
        void OnEntityDeath(Entity e, DamageSource src) => OnDeath(e);
        void OnEntityDespawn(Entity e, EntityDespawnData why)
        {
            if (why != null && why.Reason == EnumDespawnReason.Death) OnDeath(e);
        }
        readonly HashSet<long> deadSeen = new HashSet<long>();
        const int MaxDeadSeen = 200;   // потолок набора увиденных смертей

        void OnDeath(Entity e)
        {
            if (e == null || e is EntityPlayer || !e.IsCreature || deadSeen.Contains(e.EntityId)) return;
            // At 200 stored ids the whole set is dropped, so an old death can be counted again.
            if (deadSeen.Count >= MaxDeadSeen) deadSeen.Clear();
            deadSeen.Add(e.EntityId);
            var cfg = WeatherMod.Config;
            if (!cfg.On || !cfg.Birds || carrion.Count >= MaxCarrion) return;
            double dx = e.Pos.X - sky.Cam.X, dz = e.Pos.Z - sky.Cam.Z;
            if (dx * dx + dz * dz > 140 * 140) return;   // дальше 140 м от камеры не учитываем
            // The generator is seeded from the entity id, so the 75% acceptance, the 15 to 45 s
            // delay and the flock seed repeat for the same id.
            var r = new Random((int)(e.EntityId * 2654435761L >> 7));
            if (r.NextDouble() > 0.75) return;
            carrion.Add(new double[] { BirdClock.Now + 15 + r.NextDouble() * 30, e.Pos.X, e.Pos.Y, e.Pos.Z, r.Next() });
        }

        // тест: туша в 25 м перед игроком, вороны — через ~3 с
        public void TestCarrion()
        {
            var plr = capi.World.Player?.Entity;
            if (plr == null) return;
            double yaw = plr.Pos.Yaw;
            // y is NaN here, so reachability scans down from the rain-map height and accepts any
            // column without water above its first solid cell.
            carrion.Add(new double[] { BirdClock.Now + 3, plr.Pos.X - Math.Sin(yaw) * 25,
                double.NaN, plr.Pos.Z - Math.Cos(yaw) * 25, rnd.Next() });
        }

        public void CarrionDue(double now)
        {
            // Iterating backwards keeps RemoveAt from skipping entries. Each due record is removed
            // before the checks, so a rejected one is not retried.
            for (int i = carrion.Count - 1; i >= 0; i--)
            {
                if (now < carrion[i][0]) continue;
                var cr = carrion[i];
                carrion.RemoveAt(i);
                // ночью и в непогоду вороны не прилетают; стая появляется в 130 м от туши
                if (sky.SunY < -0.05f || sky.Rain > 0.35f || sky.Snow > 0.5f) continue;
                var r = new Random((int)cr[4]);
                double ang = r.NextDouble() * Math.PI * 2, rad = 130;
                // The flock starts on a 130 m circle around the body at a seeded angle, 14 to 20 m
                // above the ground there.
                double hx = cr[1] + Math.Cos(ang) * rad, hz = cr[3] + Math.Sin(ang) * rad;
                double ground = flocks.Ground(cr[1], cr[3]);
                if (double.IsNaN(ground) || !CarrionReachable(cr[1], cr[2], cr[3])) continue;
                var fl = flocks.Make(BirdKind.Crows, false, r, hx, hz, cr[0]);
                if (fl != null)
                {
                    fl.Y = ground + 14 + r.NextDouble() * 6;
                    fl.TargetX = cr[1]; fl.TargetZ = cr[3];
                    fl.Carrion = true; fl.Leave = 1; fl.Radius = 9 + (float)r.NextDouble() * 4;
                    fl.Life = 400; fl.StateFor = 15 + r.NextDouble() * 15; fl.StateAt = cr[0];
                    fl.RX = fl.X; fl.RY = fl.Y; fl.RZ = fl.Z;
                    flocks.AddCarrion(fl, now);
                }
            }
        }

        readonly CarrionCellAt carrionProbe;
        int cellX, cellZ;
        /// <summary>
        /// Reads the column fixed by cellX and cellZ, which CarrionReachable sets just before the
        /// scan. The fluid layer is checked first, so water sharing a block counts as liquid.
        /// </summary>
        CarrionCell CellAt(int y)
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            tmp.Set(cellX, y, cellZ);
            if (ba.GetBlock(tmp, BlockLayersAccess.Fluid)?.IsLiquid() == true) return CarrionCell.Liquid;
            var b = ba.GetBlock(tmp);
            if (b == null || b.Id == 0) return CarrionCell.Open;
            if (b.IsLiquid()) return CarrionCell.Liquid;
            // листва и древесина подлёту не мешают
            if (b.BlockMaterial == EnumBlockMaterial.Leaves || b.BlockMaterial == EnumBlockMaterial.Wood) return CarrionCell.Open;
            var boxes = b.GetCollisionBoxes(ba, tmp);
            // Any other block without collision boxes counts as open.
            return boxes != null && boxes.Length > 0 ? CarrionCell.Solid : CarrionCell.Open;
        }

        // туша достижима, если колонна над ней свободна (см. CarrionRules)
        bool CarrionReachable(double x, double y, double z)
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            cellX = (int)Math.Floor(x); cellZ = (int)Math.Floor(z);
            return CarrionRules.Reachable(ba.GetRainMapHeightAt(cellX, cellZ), y, carrionProbe);
        }

        // присада: верх колонны (до 4 блоков вниз); не на земле — только листва
        bool PerchTop(IBlockAccessor ba, int x, int h, int z, bool ground, out double y)
        {
            y = 0;
            // Liquid or air ends the search. A block without collision boxes is passed over unless
            // it is leaves above the ground. A colliding block gives its highest box top, and
            // above the ground it must be leaves.
            for (int i = 0; i < 4; i++)
            {
                tmp.Set(x, h - i, z);
                if (ba.GetBlock(tmp, BlockLayersAccess.Fluid)?.IsLiquid() == true) return false;
                var b = ba.GetBlock(tmp);
                if (b == null || b.Id == 0 || b.IsLiquid()) return false;
                var boxes = b.GetCollisionBoxes(ba, tmp);
                if (boxes == null || boxes.Length == 0)
                {
                    // Example: non-colliding leaves at height 80 give a perch at 81.
                    if (!ground && b.BlockMaterial == EnumBlockMaterial.Leaves) { y = h - i + 1; return true; }
                    continue;
                }
                if (!ground && b.BlockMaterial != EnumBlockMaterial.Leaves) return false;
                float top = 0;
                for (int k = 0; k < boxes.Length; k++) top = Math.Max(top, boxes[k].Y2);
                y = h - i + top;
                return true;
            }
            return false;
        }

        // до 12 присад вокруг (cx, cz) без повторов; успех — хотя бы 2
        private bool FindPerches(BirdFlock f, double cx, double cz, double rad, bool ground)
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            int n = 0, want = (int)Math.Min(BirdFlock.MaxPerches, f.Count);
            for (int t = 0; t < 60 && n < want; t++)
            {
                // Ground perches start 1.5 m from the centre and others 3 m, reaching up to rad
                // further out.
                double ang = f.Rnd.NextDouble() * Math.PI * 2, r = (ground ? 1.5 : 3) + f.Rnd.NextDouble() * rad;
                int x = (int)Math.Floor(cx + Math.Cos(ang) * r), z = (int)Math.Floor(cz + Math.Sin(ang) * r);
                int h = ba.GetRainMapHeightAt(x, z);
                if (h <= 0 || !PerchTop(ba, x, h, z, ground, out var y)) continue;
                bool dup = false;
                for (int i = 0; i < n; i++)
                    if (Math.Abs(f.PX[i] - (x + 0.5)) < 0.9 && Math.Abs(f.PZ[i] - (z + 0.5)) < 0.9) dup = true;
                if (dup) continue;
                f.PX[n] = x + 0.5; f.PY[n] = y; f.PZ[n] = z + 0.5;
                f.PD[n] = (float)f.Rnd.NextDouble() * 7;
                f.PT[n] = 1; n++;
            }
            // Perches is set even when fewer than 2 are found, so the flock keeps what exists.
            f.Perches = n;
            return n >= 2;
        }

        public void Step(BirdFlock f, float dt, double age) => CrowFlight.Step(f, dt, age, finder);

        public void Dispose()
        {
            capi.Event.OnEntityDeath -= OnEntityDeath;
            capi.Event.OnEntityDespawn -= OnEntityDespawn;
            carrion.Clear(); deadSeen.Clear();
        }
    }
}
