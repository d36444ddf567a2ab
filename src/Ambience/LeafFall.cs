/*
 * Draws falling leaves under broadleaf crowns within 18 blocks of the camera. Every two seconds it
 * turns the season into a base rate and a tint. It then samples the surface map on a 3-block grid
 * and probes the world for each crown's species, lower leaf edge and landing ground. It keeps the
 * 24 nearest crowns in fixed slots and reads the light at their ground. Every frame it fades an
 * overall amount in or out, packs each slot into camera-relative uniform arrays and draws a fixed
 * pool of quads. Probe results are cached by packed column coordinates, so unchanged crowns are
 * not probed again.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using TalleDex.Render;

namespace TalleDex.Ambience
{
    /// <summary>
    /// Листопад: падающие листья под лиственными кронами.
    /// Кроны ищутся по карте поверхности вокруг камеры. Для каждой найденной колонки
    /// определяется порода, нижний край листвы и земля, на которую ложатся листья.
    /// Частота и окраска зависят от сезона, сила — от ветра, порывов и дождя.
    /// </summary>
    public sealed class LeafFall : IRenderer, IDisposable
    {
        /// <summary>
        /// Size of the quad pool in the mesh. The drawn count scales this by the leaf density
        /// clamped to 0..1, so a density of 0.5 draws 360 leaves.
        /// </summary>
        private const int MaxLeaves = 720;
        /// <summary>
        /// Number of emitter slots. Each of the three uniform arrays stores four floats per slot.
        /// </summary>
        private const int MaxEmit = 24;
        private const int Radius = 18;
        /// <summary>
        /// Grid spacing for sampling. Samples sit at gx*3+1, which is the middle block of each
        /// 3-block cell.
        /// </summary>
        private const int Step = 3;
        /// <summary>
        /// Limits how many new columns one scan may probe, so a large batch of new columns is read
        /// over several scans.
        /// </summary>
        private const int MaxProbes = 24;

        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        private readonly Shader shader;
        private MeshRef mesh;

        private int active;
        /// <summary>
        /// scanIn counts down the seconds to the next scan. amount is the faded overall strength
        /// from 0 to 1. forceT holds the seconds of forced autumn that remain.
        /// </summary>
        private float scanIn, amount, autumn, baseRate, forceT;

        public double RenderOrder => 0.38;
        public int RenderRange => 9999;

        /// <summary>
        /// Holds every probed column by Key, including failed ones marked 255. A column is probed
        /// again only when its surface height changes.
        /// </summary>
        private readonly Dictionary<long, CrownColumn> cache = new Dictionary<long, CrownColumn>();
        private readonly List<CrownColumn> found = new List<CrownColumn>();
        /// <summary>
        /// A Species value of 255 marks a free slot. Scan keeps a column in the same slot for as
        /// long as it stays wanted.
        /// </summary>
        private readonly CrownColumn[] slots = new CrownColumn[MaxEmit];
        private readonly float[] ePos = new float[MaxEmit * 4];
        private readonly float[] eInfo = new float[MaxEmit * 4];
        private readonly float[] eLight = new float[MaxEmit * 4];
        /// <summary>
        /// Four floats for each of up to 32 point lights.
        /// </summary>
        private readonly float[] plPos = new float[128];
        private readonly float[] plCol = new float[128];
        /// <summary>
        /// One scratch position shared by Season, Probe and LightUp so that block lookups allocate
        /// nothing.
        /// </summary>
        private readonly BlockPos bp = new BlockPos(0);
        private string seasonName = "—";
        /// <summary>
        /// Reused on every scan: want holds the keys of the nearest crowns, and have holds those
        /// keys already placed in a slot.
        /// </summary>
        private readonly HashSet<long> want = new HashSet<long>();
        private readonly HashSet<long> have = new HashSet<long>();

        public LeafFall(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            capi = api;
            this.sky = sky;
            this.map = map;
            // A default CrownColumn has Species 0, which would count as a broadleaf crown, so
            // every slot is marked free at the start.
            for (int i = 0; i < MaxEmit; i++) slots[i].Species = 255;
            shader = new Shader(api, "lhwleaf");
            mesh = Common.IndexQuads(api, MaxLeaves);
            api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "talledex-leaves");
        }

        /// <summary>Включает осенний листопад на заданное число секунд.</summary>
        public void ForceAutumn(float seconds)
        {
            forceT = seconds;
            // Setting this to zero makes the next frame rescan, so the forced rate takes effect at
            // once.
            scanIn = 0f;
        }

        /// <summary>
        /// Puts x in the high 32 bits and z, read as unsigned, in the low 32 bits, so each pair
        /// gets its own key. For example, x 1 and z -1 give 0x1FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => (long)x << 32 ^ (uint)z;

        private void Season()
        {
            Vec3d cam = sky.Cam;
            float rel = capi.World.Calendar.GetSeasonRel(bp.Set((int)cam.X, (int)cam.Y, (int)cam.Z));
            // Across this range t runs from 0 to 1. Worked example at t 0.4: the rate is
            // 0.35+0.65*sin(0.5*π/2), about 0.81, and the tint is 0.4+0.6*0.56, about 0.74. The
            // rate reaches 1 at t 0.8.
            if (rel >= 0.726f && rel < 0.9726f)
            {
                float t = (rel - 0.726f) / 0.2466f;
                baseRate = 0.35f + 0.65f * (float)Math.Sin(Math.Min(1f, t * 1.25f) * Math.PI * 0.5);
                autumn = 0.4f + 0.6f * Math.Min(1f, t * 1.4f);
                seasonName = "осень";
            }
            else if (rel >= 0.4685f && rel < 0.726f)
            {
                // Summer climbs linearly: the rate goes from 0.06 to 0.16 and the tint from 0 to
                // 0.12.
                float t = (rel - 0.4685f) / 0.2575f;
                baseRate = 0.06f + 0.1f * t;
                autumn = 0.12f * t;
                seasonName = "лето";
            }
            else if (rel >= 0.2164f && rel < 0.4685f)
            {
                baseRate = 0.03f;
                autumn = 0f;
                seasonName = "весна";
            }
            else
            {
                // Covers every rel below 0.2164 or at or above 0.9726: a low rate with full tint.
                baseRate = 0.04f;
                autumn = 1f;
                seasonName = "зима";
            }
            // Applied after the season branches so that a forced test overrides any season.
            if (forceT > 0f)
            {
                baseRate = 1f;
                autumn = 0.9f;
                seasonName = "осень (проверка)";
            }
        }

        /// <summary>Порода по коду блока листвы; 255 — хвойные.</summary>
        private static byte SpeciesOf(string path)
        {
            // Checks run in order and the first match wins, so a code matching a conifer name
            // returns 255 even if it also contains a later name.
            if (path.Contains("pine") || path.Contains("redwood") || path.Contains("spruce") || path.Contains("fir") || path.Contains("cypress")) return 255;
            if (path.Contains("birch")) return 1;
            if (path.Contains("maple")) return 2;
            if (path.Contains("oak")) return 3;
            if (path.Contains("kapok") || path.Contains("ebony") || path.Contains("purpleheart") || path.Contains("acacia")) return 4;
            // Unmatched leaves get 0 and still count as broadleaf.
            return 0;
        }

        private bool Probe(int x, int z, float top, out CrownColumn c)
        {
            // Species starts at 255 so that every false return leaves the column marked as having
            // no crown.
            c = new CrownColumn { X = x, Z = z, Species = 255 };
            IBlockAccessor ba = capi.World.BlockAccessor;
            // The block just under the map height must be leaves. For example, a top of 70.0
            // checks y 69.
            int y = (int)Math.Floor(top) - 1;
            Block block = ba.GetBlock(bp.Set(x, y, z));
            if (block?.Code == null || block.BlockMaterial != EnumBlockMaterial.Leaves) return false;

            c.Species = SpeciesOf(block.Code.Path);
            c.Top = y + 1;

            // Спускаемся по листве не дальше 12 блоков.
            int bottom = y;
            // Walks down through continuous leaves for at most 12 steps. bottom ends on the lowest
            // leaf block found.
            while (bottom > y - 12)
            {
                Block below = ba.GetBlock(bp.Set(x, bottom - 1, z));
                if (below == null || below.BlockMaterial != EnumBlockMaterial.Leaves) break;
                bottom--;
            }
            c.Bottom = bottom;

            // Ищем, куда лягут листья.
            for (int gy = bottom - 1; gy > bottom - 40; gy--)
            {
                Block b = ba.GetBlock(bp.Set(x, gy, z));
                if (b == null) return false;
                // Air, plants and more leaves let falling leaves pass through, as do snow and wood
                // blocks that are not solid on top.
                if (b.Id == 0 || b.BlockMaterial == EnumBlockMaterial.Plant || b.BlockMaterial == EnumBlockMaterial.Leaves) continue;
                if (b.BlockMaterial == EnumBlockMaterial.Snow && !b.SideSolid[BlockFacing.UP.Index]) continue;
                if (b.IsLiquid())
                {
                    // A liquid surface counts as 0.9 above the block base. Both landing cases need
                    // at least 1.5 blocks of clear fall, so a bottom of 65 over ground at 64.0
                    // fails.
                    c.Ground = gy + 0.9f;
                    return c.Bottom - c.Ground >= 1.5f;
                }
                if (b.BlockMaterial == EnumBlockMaterial.Wood && !b.SideSolid[BlockFacing.UP.Index]) continue;
                c.Ground = gy + 1f;
                return c.Bottom - c.Ground >= 1.5f;
            }
            return false;
        }

        private void Scan()
        {
            found.Clear();
            Vec3d cam = sky.Cam;
            int camX = (int)Math.Floor(cam.X);
            int camZ = (int)Math.Floor(cam.Z);
            // Floors a double division so negative coordinates round down. For example, camX -20
            // gives -38/3 = -12.67, which becomes -13.
            int gx0 = (int)Math.Floor((camX - Radius) / (double)Step);
            int gz0 = (int)Math.Floor((camZ - Radius) / (double)Step);
            int probes = 0;

            // The loops cover a square. The distance test below keeps only samples inside the
            // 18-block circle.
            for (int gz = gz0; gz * Step <= camZ + Radius; gz++)
            {
                for (int gx = gx0; gx * Step <= camX + Radius; gx++)
                {
                    int x = gx * Step + 1;
                    int z = gz * Step + 1;
                    double dx = x - cam.X;
                    double dz = z - cam.Z;
                    if (dx * dx + dz * dz > Radius * Radius) continue;

                    float top = map.TopAt(x, z, out byte kind);
                    // Skips columns with no map height or with a kind other than 2.
                    if (float.IsNaN(top) || kind != 2) continue;

                    long key = Key(x, z);
                    // Probes again on a cache miss or when the surface top has moved by more than
                    // 0.6.
                    if (!cache.TryGetValue(key, out CrownColumn col) || Math.Abs(col.Top - top) > 0.6f)
                    {
                        // A column over the budget is neither cached nor added this time, so a
                        // later scan tries it.
                        if (probes++ >= MaxProbes) continue;
                        // A failed probe is still cached, as 255, with the map height, so the next
                        // scan compares against the same source.
                        if (!Probe(x, z, top, out col)) col.Species = 255;
                        col.Top = top;
                        col.X = x;
                        col.Z = z;
                        // The whole cache is cleared once it holds more than 6000 entries.
                        if (cache.Count > 6000) cache.Clear();
                        cache[key] = col;
                    }
                    if (col.Species != 255) found.Add(col);
                }
            }

            // Sorts nearest first by squared distance from the block centre and keeps the 24
            // closest.
            found.Sort((a, b) => D2(a).CompareTo(D2(b)));
            if (found.Count > MaxEmit) found.RemoveRange(MaxEmit, found.Count - MaxEmit);

            // Оставляем на местах колонки, которые ещё в списке, чтобы листья не прыгали.
            want.Clear();
            foreach (CrownColumn col in found) want.Add(Key(col.X, col.Z));

            have.Clear();
            // Frees slots whose column is no longer wanted and leaves the rest where they are.
            for (int i = 0; i < MaxEmit; i++)
            {
                if (slots[i].Species == 255) continue;
                long key = Key(slots[i].X, slots[i].Z);
                if (!want.Contains(key)) slots[i].Species = 255;
                else have.Add(key);
            }

            int slot = 0;
            foreach (CrownColumn col in found)
            {
                // Skips crowns that already have a slot and puts new ones into the lowest free
                // slots, nearest first. Stops when no slot is free.
                if (have.Contains(Key(col.X, col.Z))) continue;
                while (slot < MaxEmit && slots[slot].Species != 255) slot++;
                if (slot >= MaxEmit) break;
                slots[slot] = col;
            }

            active = 0;
            for (int i = 0; i < MaxEmit; i++)
            {
                if (slots[i].Species != 255) active++;
            }
        }

        private void LightUp()
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            for (int i = 0; i < MaxEmit; i++)
            {
                CrownColumn col = slots[i];
                // Empty slots get black RGB with A set to 1.
                if (col.Species == 255)
                {
                    eLight[i * 4] = eLight[i * 4 + 1] = eLight[i * 4 + 2] = 0f;
                    eLight[i * 4 + 3] = 1f;
                    continue;
                }
                // Floor(Ground+0.2) gives gy+1 both for solid ground at gy+1 and for liquid at
                // gy+0.9, so light is read in the block the leaves settle into.
                bp.Set(col.X, (int)Math.Floor(col.Ground + 0.2f), col.Z);
                Vec4f light = ba.GetLightRGBs(bp);
                eLight[i * 4] = light.R;
                eLight[i * 4 + 1] = light.G;
                eLight[i * 4 + 2] = light.B;
                eLight[i * 4 + 3] = light.A;
            }
        }

        /// <summary>
        /// Squared horizontal distance from the block centre to the camera. It is used only to
        /// order the crowns.
        /// </summary>
        private double D2(CrownColumn c)
        {
            double dx = c.X + 0.5 - sky.Cam.X;
            double dz = c.Z + 0.5 - sky.Cam.Z;
            return dx * dx + dz * dz;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            // Caps dt at 0.1 so a long stall cannot jump the timers or the fade.
            dt = Math.Min(dt, 0.1f);
            if (forceT > 0f) forceT -= dt;

            AmbienceConfig cfg = AmbienceSystem.Config;
            bool should = WeatherMod.Config.On && cfg.LeafFall && !sky.Underwater && map.Ready;
            // Rescans every two seconds. When the effect is off, it frees all slots instead.
            if ((scanIn -= dt) <= 0f)
            {
                scanIn = 2f;
                if (should)
                {
                    Season();
                    Scan();
                    LightUp();
                }
                else
                {
                    for (int i = 0; i < MaxEmit; i++) slots[i].Species = 255;
                    active = 0;
                }
            }

            // Eases amount toward 1 or 0. At dt 0.1 it closes 5% of the gap per frame.
            amount += ((should && active > 0 ? 1f : 0f) - amount) * Math.Min(1f, dt * 0.5f);
            if (amount < 0.01f || active == 0 || !shader.Ok || mesh == null) return;

            // Worked example: wind 0.5 with no gust or rain gives 0.45+0.55 = 1.0. The result is
            // kept between 0.3 and 2.5.
            float windFactor = Math.Clamp(0.45f + 1.1f * sky.WindSpeed + 1.6f * sky.Gust + 0.4f * sky.Rain, 0.3f, 2.5f);
            Vec3d cam = sky.Cam;
            for (int i = 0; i < MaxEmit; i++)
            {
                CrownColumn col = slots[i];
                // Species 4 always uses 0.12, and empty slots use 0, so the shader sees no
                // emission from them.
                float rate = col.Species == 255 ? 0f : col.Species == 4 ? 0.12f : baseRate;
                // The density here is not clamped, but the final rate is capped at 1.
                rate = Math.Min(1f, rate * windFactor * cfg.LeafDensity);
                // emitPos holds x, z, leaf bottom and ground per slot. emitInfo holds rate,
                // species, crown top and 1.6. All positions are relative to the camera.
                ePos[i * 4] = (float)(col.X + 0.5 - cam.X);
                ePos[i * 4 + 1] = (float)(col.Z + 0.5 - cam.Z);
                ePos[i * 4 + 2] = (float)(col.Bottom - cam.Y);
                ePos[i * 4 + 3] = (float)(col.Ground - cam.Y);
                eInfo[i * 4] = rate;
                eInfo[i * 4 + 1] = col.Species;
                eInfo[i * 4 + 2] = (float)(col.Top - cam.Y);
                eInfo[i * 4 + 3] = 1.6f;
            }

            int leaves = (int)(MaxLeaves * Math.Clamp(cfg.LeafDensity, 0f, 1f));

            IShaderProgram prog = shader.Prog;
            prog.Use();
            Common.SetFrame(prog, capi, sky, map, 0);
            prog.Uniforms4("emitPos", MaxEmit, ePos);
            prog.Uniforms4("emitInfo", MaxEmit, eInfo);
            prog.Uniforms4("emitLight", MaxEmit, eLight);

            DefaultShaderUniforms su = capi.Render.ShaderUniforms;
            // Capped at 32 to fit the 128-float arrays at four floats per light.
            int lights = Math.Min(su.PointLightsCount, 32);
            for (int i = 0; i < lights; i++)
            {
                plPos[i * 4] = su.PointLights3[i * 3];
                plPos[i * 4 + 1] = su.PointLights3[i * 3 + 1];
                plPos[i * 4 + 2] = su.PointLights3[i * 3 + 2];
                plCol[i * 4] = su.PointLightColors3[i * 3];
                plCol[i * 4 + 1] = su.PointLightColors3[i * 3 + 1];
                plCol[i * 4 + 2] = su.PointLightColors3[i * 3 + 2];
            }
            // The count is always sent, so the shader sees 0 when there are no lights.
            prog.Uniform("pointLightQuantity", lights);
            if (lights > 0)
            {
                prog.Uniforms4("pointLights", lights, plPos);
                prog.Uniforms4("pointLightColors", lights, plCol);
            }

            // All 24 slots are sent. Empty ones carry a rate of 0.
            prog.Uniform("emitCount", (float)MaxEmit);
            prog.Uniform("leafCount", (float)leaves);
            prog.Uniform("wind", sky.WindX * 2.5f, 0f, sky.WindZ * 2.5f);
            prog.Uniform("autumn", autumn);
            prog.Uniform("amount", amount);
            // Culling is turned off so leaf quads show from both sides, then turned back on after
            // the draw.
            capi.Render.GlDisableCullFace();
            capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);
            Common.RenderQuads(capi, mesh, leaves);
            capi.Render.GlEnableCullFace();
            prog.Stop();
        }

        /// <summary>
        /// Builds a one-line status text from the current season, rate, tint, active slots and
        /// wind.
        /// </summary>
        public string Describe() =>
            $"листопад: {(AmbienceSystem.Config.LeafFall ? "вкл" : "выкл")}, {seasonName}, сила {baseRate:0.00}, окраска {autumn:0.00}, мест {active}, ветер {sky.WindSpeed:0.00}, порыв {sky.Gust:0.00}";

        public void Dispose()
        {
            // Setting mesh to null makes a repeated Dispose skip the deletion and stops
            // OnRenderFrame from drawing.
            if (mesh != null) { capi.Render.DeleteMesh(mesh); mesh = null; }
            shader.Dispose();
            capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
        }
    }

    /// <summary>
    /// A value type: slots and the cache hold copies, and writes through slots[i] change the array
    /// element itself.
    /// </summary>
    internal struct CrownColumn
    {
        public int X, Z;
        public float Bottom, Top;   // нижний край листвы и верх кроны
        public float Ground;        // Y слоя, на который они ложатся
        public byte Species;        // 0 неизвестная, 1 береза, 2 клен, 3 дуб, 4 жесткая крона, 255 не лиственное
    }
}
