/*
 * Plays forest ambience on the client from a game tick. Every two seconds a heightmap survey
 * refreshes the wooded share and the season. Once a second, sweeps rebuild the songbird voices,
 * the cuckoo nest and the owl perch from ForestSchedule plans. On every tick those voices play
 * whichever scheduled bursts have just come due, and a twig may snap under the walker. Voices are
 * derived from the world seed, a plan cell and an epoch, then hashed and timed against
 * BirdClock.Now, so the same seed, cell, epoch and clock always give the same voices. Gain and
 * Underground gate all of it, and Force and Describe serve a developer line whose trial voices the
 * sweeps leave alone until they end.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace TalleDex.Forest
{
    /// <summary>
    /// Birdsong and the other forest noises: an open choir around the walker, a cuckoo in the
    /// distance, an owl asking its one question.
    /// </summary>
    public class ForestSounds : IDisposable
    {
        /// <summary>
        /// Per-species weights. Dense and Edge weigh closed canopy against woodland edge, and Dawn,
        /// Day and Dusk weigh the three day parts. Files is how many numbered song files the
        /// species has, and StintMin..StintMax bounds how many bursts one voice sings. PauseMin and
        /// PauseMax go to the event timing, Winter lets the species sing in winter, and Vol scales
        /// its playback. Only robin and tit are marked Winter.
        /// </summary>
        private static readonly SongSpecies[] Songbirds = {
            new SongSpecies() { Name = "chaffinch", Dense = 0.4f, Edge = 1, Files = 4, Dawn = 1, Day = 1, Dusk = 0.5f,
                PauseMin = 10.8f, PauseMax = 24f, StintMin = 3, StintMax = 9, Vol = 0.5f },
            new SongSpecies() { Name = "robin", Dense = 1, Edge = 0.5f, Files = 5, Dawn = 1, Day = 0.5f, Dusk = 1,
                PauseMin = 6.3f, PauseMax = 18f, StintMin = 2, StintMax = 7, Winter = true, Vol = 0.45f },
            new SongSpecies() { Name = "thrush", Dense = 1, Edge = 0.6f, Files = 6, Dawn = 0.8f, Day = 0.3f, Dusk = 1.2f,
                PauseMin = 2.2f, PauseMax = 8f, StintMin = 4, StintMax = 11, Vol = 0.5f },
            new SongSpecies() { Name = "tit", Dense = 0.5f, Edge = 1, Files = 5, Dawn = 0.8f, Day = 0.8f, Dusk = 0.3f,
                PauseMin = 7.2f, PauseMax = 20f, StintMin = 2, StintMax = 6, Winter = true, Vol = 0.45f },
            new SongSpecies() { Name = "blackbird", Dense = 0.5f, Edge = 1, Files = 5, Dawn = 1, Day = 0.3f, Dusk = 1.2f,
                PauseMin = 5.4f, PauseMax = 16f, StintMin = 3, StintMax = 7, Vol = 0.5f },
            new SongSpecies() { Name = "wren", Dense = 1, Edge = 0.3f, Files = 3, Dawn = 0.6f, Day = 0.5f, Dusk = 0.3f,
                PauseMin = 14.4f, PauseMax = 32f, StintMin = 2, StintMax = 4, Vol = 0.45f },
        };

        /// The voice plans, one per kind of voice.
        private static readonly ForestPlan SongPlan = ForestSchedule.Song;
        private static readonly ForestPlan CuckooPlan = ForestSchedule.Cuckoo;
        private static readonly ForestPlan OwlPlan = ForestSchedule.Owl;

        /// <summary>
        /// Counts of numbered sound files per voice; the constructor builds one AssetLocation for
        /// each, numbered from 1.
        /// </summary>
        private const int CuckooFiles = 6;
        private const int OwlHoots = 2;
        private const int OwlCalls = 4;
        private const int TwigFiles = 2;

        /// <summary>
        /// Only two song voices play at once, the nearest the sweep finds; the found buffer holds
        /// more candidates than that.
        /// </summary>
        private const int MaxSingers = 2;

        private readonly ICoreClientAPI capi;
        private readonly Sky sky;
        private readonly SurfaceMap map;
        private readonly Random rnd = new Random();
        /// <summary>
        /// A slot whose Kind is below 0 is silent; slot 0 is the one Force takes over.
        /// </summary>
        private readonly Singer[] singers = new Singer[MaxSingers];
        private readonly AssetLocation[][] songs = new AssetLocation[Songbirds.Length][];
        private readonly AssetLocation[] cuckoo = new AssetLocation[CuckooFiles];
        private readonly AssetLocation[] hoots = new AssetLocation[OwlHoots];
        private readonly AssetLocation[] calls = new AssetLocation[OwlCalls];
        private readonly AssetLocation[] twigs = new AssetLocation[TwigFiles];
        /// <summary>
        /// Scratch position shared by Survey, Crown, DenseAt and OnForestFloor; each sets it right
        /// before use, and OnForestFloor reads its X and Z back after setting them.
        /// </summary>
        private readonly BlockPos bpos = new BlockPos(0, 0, 0, 0);
        private EnumSeason season = EnumSeason.Summer;
        /// <summary>
        /// Scratch point that the cuckoo and owl sweeps hand to Crown and that Twigs uses for the
        /// snap position.
        /// </summary>
        private readonly Vec3f where = new Vec3f();
        /// <summary>
        /// The nearest crown a cuckoo or owl sweep has found so far; copied to the voice only once
        /// the sweep picks a new nest or perch.
        /// </summary>
        private readonly Vec3f best = new Vec3f();
        /// <summary>
        /// forest is the eased share of surveyed spots that are forest; forestWait counts down to
        /// the next survey.
        /// </summary>
        private float forest, forestWait;
        private readonly long tickId;

        // Walking: twigs and dead sticks under the boot, now and then.
        private float walked = 0, snapAt = 90;
        /// <summary>
        /// The walker's position on the previous tick; both start at 0, so the first tick usually
        /// measures a jump of over 3 blocks and is skipped.
        /// </summary>
        private double lastX, lastZ;
        private bool wasOnGround = true;

        // The singers: one species per voice, each re-picked when its spell ends.
        private const int SaltSong = 100;
        /// <summary>
        /// How many leading slots of found hold valid candidates in the current sweep.
        /// </summary>
        private int foundN;
        /// <summary>
        /// Countdown to the next once-a-second sweep.
        /// </summary>
        private float scanIn;
        /// <summary>
        /// Species weights reused by SongKind, so picking a species allocates nothing.
        /// </summary>
        private readonly float[] weights = new float[Songbirds.Length];
        /// The nearest singers, sorted, and the candidate they are built from, so the sweeps
        /// allocate nothing.
        private readonly Singer[] found = {
            new Singer(), new Singer(), new Singer(), new Singer(),
            new Singer(), new Singer(), new Singer(), new Singer(),
        };
        private readonly Singer cand = new Singer();
        /// <summary>
        /// Copies every field of a into b, position included, so buffer slots and voices can be
        /// shuffled without new objects.
        /// </summary>
        private static void Copy(Singer a, Singer b)
        {
            b.Kind = a.Kind; b.Count = a.Count; b.Last = a.Last; b.Key = a.Key;
            b.H = a.H; b.Born = a.Born; b.Forced = a.Forced; b.Pitch = a.Pitch;
            b.Pos.Set(a.Pos.X, a.Pos.Y, a.Pos.Z);
        }

        // The cuckoo: the nearest nest in its plan.
        private const int SaltCuckoo = 200;
        /// <summary>
        /// Zero means no cuckoo, and Cuckoo plays nothing; Force sets -1 for a trial nest that does
        /// not come from the plan.
        /// </summary>
        private long cuckooKey;
        private ulong cuckooH;
        private double cuckooBorn;
        /// <summary>
        /// Index of the last call already handled; -1 before any.
        /// </summary>
        private int cuckooCount, cuckooLast = -1;
        private float cuckooPitch = 1;
        private readonly Vec3f cuckooPos = new Vec3f();

        // The owl: its hoot or call, and sometimes an answering call a few seconds after.
        private const int SaltOwl = 300;
        private long owlKey;
        private ulong owlH;
        private double owlBorn;
        private int owlCount, owlLast = -1;
        /// <summary>
        /// Time the owl's answering call is due, or -1 when none is pending.
        /// </summary>
        private double owlAnswerAt = -1;
        private readonly Vec3f owlPos = new Vec3f();
        /// <summary>
        /// Perch of the answering call; it equals owlPos when no other leafy spot was found.
        /// </summary>
        private readonly Vec3f owlPos2 = new Vec3f();

        /// Until when a dev-forced trial holds the cuckoo and the owl.
        private double forcedUntil = -1;

        /// <param name="map">The heightmap: a voice stands over ground, and the
        /// woodland survey asks it how many of 64 points are forest.</param>
        public ForestSounds(ICoreClientAPI api, Sky sky, SurfaceMap map)
        {
            // Asset paths are built once here. For example, the chaffinch with Files 4 gets
            // sounds/forest/chaffinch1.ogg through chaffinch4.ogg in the talledex domain.
            this.capi = api;
            this.sky = sky;
            this.map = map;
            for (int s = 0; s < Songbirds.Length; s++)
            {
                songs[s] = new AssetLocation[Songbirds[s].Files];
                for (int f = 0; f < Songbirds[s].Files; f++)
                    songs[s][f] = new AssetLocation("talledex", "sounds/forest/"
                        + Songbirds[s].Name + (f + 1) + ".ogg");
            }
            for (int f = 0; f < CuckooFiles; f++)
                cuckoo[f] = new AssetLocation("talledex", "sounds/forest/cuckoo" + (f + 1) + ".ogg");
            for (int f = 0; f < OwlHoots; f++)
                hoots[f] = new AssetLocation("talledex", "sounds/forest/owlhoot" + (f + 1) + ".ogg");
            for (int f = 0; f < OwlCalls; f++)
                calls[f] = new AssetLocation("talledex", "sounds/forest/owlcall" + (f + 1) + ".ogg");
            for (int f = 0; f < TwigFiles; f++)
                twigs[f] = new AssetLocation("talledex", "sounds/forest/twig" + (f + 1) + ".ogg");
            // A voice each, rather than one reused.
            for (int i = 0; i < MaxSingers; i++) singers[i] = new Singer();
            // An interval of 200 milliseconds, so Tick runs about five times a second; the id is
            // kept for Dispose.
            tickId = api.Event.RegisterGameTickListener(Tick, 200);
        }

        public void Dispose()
        {
            // Stops the ticks; sounds already started were loaded with DisposeOnFinish and go away
            // on their own.
            capi.Event.UnregisterGameTickListener(tickId);
        }

        // --- The shared gate ---

        /// The one gate for the whole subsystem, 0 for none: on, the sound gate, the forest
        /// toggle, the volumes, and the game's own room muffling.
        private float Gain()
        {
            // Any off switch, or the camera under water, yields 0, which Tick treats as silence.
            // Otherwise the two volumes multiply, and room muffling cuts up to three quarters:
            // with roomVolumePitchLoss at 1 the factor is 0.25, at 0 it is 1.
            var c = WeatherMod.Config;
            if (!c.On || !c.Sound || !ForestLife.Config.ForestSounds || sky.Underwater) return 0f;
            // Muffled in a room, like the game's own weather sounds.
            return c.SoundVolume * ForestLife.Config.ForestVolume
                * (1 - 0.75f * WeatherSimulationSound.roomVolumePitchLoss);
        }

        // --- The choir ---

        /// How much of a full chorus is out: day by day, and ramped through either twilight.
        private float Chorus(out float dawn, out float dusk)
        {
            // Returns the chorus strength and reports the dawn and dusk ramps. vol is the daylight
            // factor times 0.35 + 0.65 × the larger of dawn and 0.8 × dusk, so a day with both
            // ramps at 0 gives 0.35, a full dawn 1 and a full dusk 0.87. That is then scaled by
            // dryness and by season: spring 1, summer 0.7, fall 0.25, winter 0.15.
            float h = sky.HourOfDay;
            // Dawn before noon, dusk after it.
            dawn = h < 12 ? ForestLife.Smooth(-0.12f, 0.02f, sky.SunY) * (1 - ForestLife.Smooth(0.25f, 0.5f, sky.SunY)) : 0;
            dusk = h >= 12 ? ForestLife.Smooth(-0.1f, 0.03f, sky.SunY) * (1 - ForestLife.Smooth(0.2f, 0.45f, sky.SunY)) : 0;
            float vol = ForestLife.Smooth(-0.12f, 0.02f, sky.SunY) * (0.35f + 0.65f * Math.Max(dawn, dusk * 0.8f));
            // Weather chases the male away long before it buries him.
            float dry = (1 - ForestLife.Smooth(0.05f, 0.3f, sky.Rain)) * (1 - ForestLife.Smooth(0.2f, 0.5f, sky.Snow))
                * (1 - ForestLife.Smooth(0.7f, 1.2f, sky.WindSpeed)) * ForestLife.Smooth(-12, 2, sky.Temperature);
            float seasonal = season == EnumSeason.Spring ? 1f : season == EnumSeason.Summer ? 0.7f : season == EnumSeason.Fall ? 0.25f : 0.15f;
            return vol * dry * seasonal;
        }

        // --- Per frame ---

        private void Tick(float dt)
        {
            // Nothing runs until the heightmap is ready, not even the survey.
            if (!map.Ready) return;
            // The survey runs every two seconds whether or not sound is on, so forest and season
            // stay current for Describe and SongKind.
            if ((forestWait -= dt) <= 0)
            {
                forestWait = 2;
                Survey();
            }
            float gain = Gain();
            bool deaf = Underground();
            // Below 0.01 gain or underground, the song voices are dropped outright; the cuckoo and
            // owl keep their state and simply do not play this tick.
            if (gain < 0.01f || deaf)
            {
                SilenceSingers();
                return;
            }
            // One shared bird clock drives every schedule below; the sweeps compare plan times
            // against it.
            double now = TalleDex.Render.BirdClock.Now;

            // The sweeps are on their own clock, once a second.
            if ((scanIn -= dt) <= 0)
            {
                scanIn = 1;
                // The songbird sweep runs even during a Force trial because it never touches
                // forced slots; only the cuckoo and owl sweeps wait for forcedUntil.
                FindSingers(now);
                // A forced trial holds the cuckoo and the owl until it runs out.
                if (now >= forcedUntil)
                {
                    FindCuckoo(now);
                    FindOwl(now);
                }
            }
            Songs(now, gain);
            Cuckoo(now, gain);
            Owl(now, gain);
            Twigs(gain);
        }

        /// A woodland survey off the heightmap: 64 random spots around the walker, every two
        /// seconds, and the season from the game's own calendar at the walker.
        private void Survey()
        {
            // Samples 64 spots at random angles and radii of 3 to 26 blocks, counting heightmap
            // kind 2 as forest. The share eases halfway toward each new reading: forest 0.2 with
            // 48 of 64 wooded becomes 0.2 + (0.75 − 0.2) × 0.5 = 0.475.
            int wood = 0;
            for (int k = 0; k < 64; k++)
            {
                double theta = rnd.NextDouble() * 2 * Math.PI, r = 3 + rnd.NextDouble() * 23;
                map.TopAt((int)Math.Floor(sky.Cam.X + Math.Cos(theta) * r),
                    (int)Math.Floor(sky.Cam.Z + Math.Sin(theta) * r), out byte kind);
                if (kind == 2)
                    wood++;
            }
            forest += (wood / 64f - forest) * 0.5f;
            // Season is read at the camera's block, reusing bpos.
            season = capi.World.Calendar.GetSeason(bpos.Set((int)sky.Cam.X, (int)sky.Cam.Y, (int)sky.Cam.Z));
        }

        /// Underground: well below the heightmap top at the walker, deeper still under a forest.
        private bool Underground()
        {
            // A NaN top means no heightmap data there, which never counts as underground. With a
            // top of 80 and the camera at 71, the walker is underground on open ground (71 < 72)
            // but not under forest (71 < 50 fails).
            float top = map.TopAt((int)Math.Floor(sky.Cam.X), (int)Math.Floor(sky.Cam.Z), out byte kind);
            return !float.IsNaN(top) && sky.Cam.Y < top - (kind == 2 ? 30f : 8f);
        }

        /// A random forest spot in the ring [rMin .. rMax] out, a little below the heightmap top.
        private bool CrownSpot(float rMin, float rMax, float below, Vec3f into)
        {
            // Up to ten random tries in the ring, and the first forest column wins. The spot is
            // centred on the block and set below plus up to 2 more blocks under the top. After ten
            // misses it returns false and leaves into unchanged.
            for (int k = 0; k < 10; k++)
            {
                double th = rnd.NextDouble() * 2 * Math.PI, r = rMin + rnd.NextDouble() * (rMax - rMin);
                int px = (int)Math.Floor(sky.Cam.X + Math.Cos(th) * r), pz = (int)Math.Floor(sky.Cam.Z + Math.Sin(th) * r);
                float top = map.TopAt(px, pz, out byte kind);
                if (!float.IsNaN(top) && kind == 2)
                { into.Set(px + 0.5f, top - below - (float)rnd.NextDouble() * 2f, pz + 0.5f); return true; }
            }
            return false;
        }

        private float Dist(Vec3f p)
        {
            // Straight-line distance from the camera in blocks, height included.
            double dx = p.X - sky.Cam.X, dy = p.Y - sky.Cam.Y, dz = p.Z - sky.Cam.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// One forest voice, at a spot, through the falloff the rest of the game's sounds take.
        private void Play(AssetLocation loc, Vec3f pos, float pitch, float range, float refDist, float vol,
            EnumSoundType type = EnumSoundType.Ambient)
        {
            // Near-silent requests are dropped before loading, and volume is capped at 1. The
            // low-pass filter stays at 1 up to 15 blocks away, then falls by 1 per 140 blocks to a
            // floor of 0.4: at 85 blocks it is 0.5, and from 99 blocks on it is 0.4.
            if (vol < 0.01f) return;
            var s = capi.World.LoadSound(new SoundParams()
            {
                Location = loc, Position = pos.Clone(), DisposeOnFinish = true, Pitch = pitch, Range = range,
                ReferenceDistance = refDist, Volume = Math.Min(1f, vol), SoundType = type,
                LowPassFilter = GameMath.Clamp(1 - (Dist(pos) - 15) / 140f, 0.4f, 1f),
            });
            if (s == null) return;
            s.Start();
        }

        /// How many in-game hours one second of play is, now: the game's own clock, not a fixed one.
        private double HoursPerSecond => capi.World.Calendar.SpeedOfTime * capi.World.Calendar.CalendarSpeedMul / 3600;

        /// A voice's spot on a leafy crown of its plan cell: null when a spot is not loaded yet,
        /// false when none of the tried spots has leaves on top.
        private bool? Crown(ulong h, in ForestPlan pl, int cx, int cz, int t0, float below, Vec3f into)
        {
            // Tries the cell's plan spots t0 to t0+3 in order. An unloaded chunk stops the search
            // with null; callers accept only true, so null and false both skip the cell for this
            // sweep. A spot counts when its rain-map top block is leaves. Its height is the top
            // minus below minus up to 2 drawn with salt 30+t, so the same voice always lands at
            // the same height.
            var bk = capi.World.BlockAccessor;
            for (int t = t0; t < t0 + 4; t++)
            {
                ForestSchedule.Spot(h, pl, cx, cz, t, out int sx, out int sz);
                if (bk.GetChunkAtBlockPos(bpos.Set(sx, 1, sz)) == null) return null;
                int ty = bk.GetRainMapHeightAt(sx, sz);
                if (ty <= 0) continue;
                var b = bk.GetBlock(bpos.Set(sx, ty, sz));
                if (b?.BlockMaterial != EnumBlockMaterial.Leaves) continue;
                into.Set(sx + 0.5f, ty - below - (float)ForestSchedule.U(h, 30 + t) * 2f, sz + 0.5f);
                return true;
            }
            return false;
        }

        /// The share of an eight-step ring around a voice that has leaves on top.
        private float DenseAt(Vec3f p, ulong h)
        {
            // Eight rays 45 degrees apart, each at a radius of 6 to 12 drawn from the voice's
            // hash, so a voice always samples the same ring. The result is the leafy share in
            // eighths: 5 leafy tops give 0.625.
            var bk = capi.World.BlockAccessor;
            int wood = 0;
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 4, r = 6 + ForestSchedule.U(h, 40 + k) * 6;
                int x = (int)Math.Floor(p.X + Math.Cos(a) * r), z = (int)Math.Floor(p.Z + Math.Sin(a) * r);
                int ty = bk.GetRainMapHeightAt(x, z);
                if (ty <= 0) continue;
                var b = bk.GetBlock(bpos.Set(x, ty, z));
                if (b?.BlockMaterial == EnumBlockMaterial.Leaves) wood++;
            }
            return wood / 8f;
        }

        // --- The singers ---

        /// Every voice to silence, with its trial: gone underground or off the ground.
        private void SilenceSingers()
        {
            // Kind -1 silences a slot; clearing Forced also ends a running Force trial.
            foreach (var p in singers) { p.Kind = -1; p.Forced = false; }
        }

        /// Rebuilds the voices from the song plan around the walker. Until the bird clock is synced
        /// with the server, or while the chorus is nearly out, nothing is found and every voice but
        /// a dev-forced one falls silent.
        private void FindSingers(double now)
        {
            // Only the chorus strength is needed here; it also serves as the pass threshold for
            // each visit's draw.
            float vol = Chorus(out _, out _);
            foundN = 0;
            if (vol >= 0.02f && TalleDex.Render.BirdClock.Synced)
            {
                // Covers the cells within 60 blocks each way, and every epoch whose visits could
                // still be running: from the one containing now − Span to the one containing now.
                int seed = capi.World.Seed;
                int cx0 = ForestSchedule.CellOf(sky.Cam.X - 60, SongPlan.Cell), cx1 = ForestSchedule.CellOf(sky.Cam.X + 60, SongPlan.Cell);
                int cz0 = ForestSchedule.CellOf(sky.Cam.Z - 60, SongPlan.Cell), cz1 = ForestSchedule.CellOf(sky.Cam.Z + 60, SongPlan.Cell);
                long ep0 = (long)Math.Floor((now - SongPlan.Span) / SongPlan.Epoch);
                long ep1 = (long)Math.Floor(now / SongPlan.Epoch);
                for (int pcx = cx0; pcx <= cx1; pcx++)
                for (int pcz = cz0; pcz <= cz1; pcz++)
                for (long n = ep0; n <= ep1; n++)
                {
                    // Rare populations thin the whole choir, not this or that one.
                    if (!ForestSchedule.Visit(seed, SongPlan, pcx, pcz, n, out double bo, out var ph)
                            || now < bo || ForestSchedule.U(ph, 2) >= vol) continue;
                    // A visit survives the filter above only when it has begun and its salt-2 draw
                    // is under vol, so at vol 0.4 roughly four in ten begun visits sing. Its key
                    // from plan, cell and epoch is matched against voices already playing.
                    long key = ForestSchedule.Key(SongPlan, pcx, pcz, n);
                    // A singer still carrying its song keeps it; only the others re-pick.
                    int vi = -1;
                    // A forced voice never matches, so a plan visit cannot take over a trial slot.
                    for (int v = 0; v < MaxSingers; v++) if (singers[v].Kind >= 0 && !singers[v].Forced && singers[v].Key == key) vi = v;
                    // A matching voice is copied whole, keeping its Last so no burst repeats.
                    if (vi >= 0) Copy(singers[vi], cand);
                    else
                    {
                        // A new visit needs a leafy crown among its cell's first four plan spots,
                        // and a species with nonzero weight there.
                        if (Crown(ph, SongPlan, pcx, pcz, 0, 1, cand.Pos) != true) continue;
                        int k = SongKind(ph, bo, now, cand.Pos);
                        if (k < 0) continue;
                        var sp = Songbirds[k];
                        cand.Key = key; cand.H = ph; cand.Born = bo;
                        cand.Kind = k; cand.Forced = false;
                        // The stint comes from the species range: a chaffinch with a salt-4 draw
                        // of 0.5 gets 3 + floor(0.5 × 7) = 6 bursts. Pitch falls within
                        // 0.96..1.04.
                        cand.Count = sp.StintMin + (int)(ForestSchedule.U(ph, 4) * (sp.StintMax - sp.StintMin + 1));
                        cand.Pitch = 0.96f + (float)ForestSchedule.U(ph, 6) * 0.08f;
                        cand.Last = SongEvent(cand, now);   // advanced past what already played: no wind-up
                    }
                    // Finished songs are not kept: a nearer voice would never be let in.
                    if (cand.Last < cand.Count - 1 && Dist(cand.Pos) <= 60) InsertCand();
                }
            }
            // The buffer is kept, the voices are not: what was not folded back in is off the air.
            int next = 0;
            // Non-forced slots take the nearest candidates in order, so with slot 0 forced,
            // found[0] goes to slot 1; slots beyond foundN end silent.
            for (int i = 0; i < MaxSingers; i++)
            {
                if (singers[i].Forced && singers[i].Kind >= 0) continue;   // a dev-forced song holds
                singers[i].Kind = -1; singers[i].Forced = false;
                if (next < foundN) Copy(found[next++], singers[i]);
            }
        }

        /// Insertion by distance, capped at the buffer's size: the nearest sit ahead,
        /// the rest never enter the buffer at all. No allocation.
        private void InsertCand()
        {
            // Walks back from the end past every farther entry, then shifts the rest down one,
            // dropping the last when the buffer is full. With all eight slots used and the
            // candidate farther than each, at stays 8 and the candidate is discarded. If it is
            // nearer than found[3], it lands at 3 and found[7] falls off.
            float d = Dist(cand.Pos);
            int at = foundN;
            while (at > 0 && Dist(found[at - 1].Pos) > d) at--;
            if (at >= found.Length) return;
            for (int i = Math.Min(foundN, found.Length - 1); i > at; i--) Copy(found[i - 1], found[i]);
            Copy(cand, found[at]);
            foundN = Math.Min(found.Length, foundN + 1);
        }

        /// The species that sings at that spot and hour, drawn on the voice's own hash;
        /// winter leaves only the winter singers.
        int SongKind(ulong h, double born, double now, Vec3f pos)
        {
            // Hours the bird has now, not what the walker sees: a dawn stretched as the owner lets
            // time run slower must not draw the morning chorus at lunch.
            double hour = capi.World.Calendar.HourOfDay - (now - born) * HoursPerSecond;
            // DayPart values 0, 1 and 2 select the dawn, day or dusk weight, and only one of them
            // applies. Density is the ring's leafy share eased between 0.35 and 0.7, and edge is
            // its complement. At dusk in fully dense woods the thrush weighs 1.2 × 1 = 1.2 and the
            // wren 0.3 × 1 = 0.3. In winter only robin and tit keep any weight.
            int part = ForestSchedule.DayPart(hour);
            float atDawn = part == 0 ? 1 : 0, atDusk = part == 2 ? 1 : 0, atDay = part == 1 ? 1 : 0;
            float dense = ForestLife.Smooth(0.35f, 0.7f, DenseAt(pos, h)), edge = 1 - dense;
            bool winter = season == EnumSeason.Winter;
            for (int i = 0; i < Songbirds.Length; i++)
            {
                var s = Songbirds[i];
                weights[i] = winter && !s.Winter ? 0
                    : (s.Dawn * atDawn + s.Day * atDay + s.Dusk * atDusk) * (s.Dense * dense + s.Edge * edge);
            }
            // The draw uses salt 5 of the voice's hash, so the visit alone fixes its species;
            // callers skip the visit on a negative result.
            return ForestSchedule.Pick(h, 5, weights, Songbirds.Length);
        }
        /// <summary>
        /// Index of the latest burst due by now, from the voice's hash, birth time, stint and the
        /// species' pause range. SongAt gives the time of burst j from the same inputs, so the two
        /// must keep the same salt and arguments.
        /// </summary>
        private int SongEvent(Singer s, double now) {
            var sp = Songbirds[s.Kind];
            return ForestSchedule.LastEvent(s.H, SaltSong, s.Born, now, s.Count,
                0, 2, sp.PauseMin, sp.PauseMax);
        }
        /// <summary>
        /// Songs uses this time to tell a fresh burst from one already past.
        /// </summary>
        private double SongAt(Singer s, int j) {
            var sp = Songbirds[s.Kind];
            return ForestSchedule.EventAt(s.H, SaltSong, s.Born, j, 0, 2, sp.PauseMin, sp.PauseMax);
        }

        /// File for a song's j-th burst: a first pick, re-picked a quarter of the time after.
        private int SongFile(Singer s, int j)
        {
            // Rebuilt from the hash on every call. The first file is drawn with salt 7, and each
            // later burst k up to j re-draws with salt 700+k when its salt 600+k draw is under
            // 0.25. So a given burst always maps to the same file, and the % n keeps the index
            // below n.
            int n = Songbirds[s.Kind].Files;
            int f = (int)(ForestSchedule.U(s.H, 7) * n) % n;
            for (int k = 1; k <= j; k++)
            {
                if (ForestSchedule.U(s.H, 600 + k) < 0.25)
                    f = (int)(ForestSchedule.U(s.H, 700 + k) * n) % n;
            }
            return f;
        }

        /// <summary>
        /// Each voice plays at most its newest burst per tick, and Last jumps straight to it, so
        /// bursts skipped between ticks are never replayed. Songs carry to 56 blocks with a
        /// reference distance of 3.
        /// </summary>
        private void Songs(double now, float gain)
        {
            for (int i = 0; i < MaxSingers; i++)
            {
                var p = singers[i];
                if (p.Kind < 0) continue;
                int e = SongEvent(p, now);
                if (e <= p.Last) continue;
                p.Last = e;
                if (now - SongAt(p, e) > 1) continue;   // cold start: don't replay what has passed
                Play(songs[p.Kind][SongFile(p, e)], p.Pos, p.Pitch, 56, 3, Songbirds[p.Kind].Vol * gain);
                if (p.Forced && e >= p.Count - 1) { p.Kind = -1; p.Forced = false; }  // the dev's song is done
            }
        }

        // --- The cuckoo ---

        private void FindCuckoo(double now)
        {
            // Spring and early summer, by day and dry.
            if (!(season == EnumSeason.Spring || (season == EnumSeason.Summer && capi.World.Calendar.Month <= 7))
                || sky.SunY < 0.03f || sky.Rain > 0.2f || !TalleDex.Render.BirdClock.Synced)
            { if (cuckooKey != 0) cuckooKey = 0; return; }
            // Past the gate above (spring, or summer up to month 7, sun above 0.03, rain at most
            // 0.2, clock synced), this finds the nearest leafy nest among running visits within
            // 150 blocks.
            int seed = capi.World.Seed;
            double d2 = 150 * 150f;
            long bestKey = 0; ulong bestH = 0; double bestBorn = 0;
            int cx0 = ForestSchedule.CellOf(sky.Cam.X - 150, CuckooPlan.Cell), cx1 = ForestSchedule.CellOf(sky.Cam.X + 150, CuckooPlan.Cell);
            int cz0 = ForestSchedule.CellOf(sky.Cam.Z - 150, CuckooPlan.Cell), cz1 = ForestSchedule.CellOf(sky.Cam.Z + 150, CuckooPlan.Cell);
            long ep0 = (long)Math.Floor((now - CuckooPlan.Span) / CuckooPlan.Epoch);
            long ep1 = (long)Math.Floor(now / CuckooPlan.Epoch);
            for (int pcx = cx0; pcx <= cx1; pcx++)
            for (int pcz = cz0; pcz <= cz1; pcz++)
            for (long n = ep0; n <= ep1; n++)
            {
                if (!ForestSchedule.Visit(seed, CuckooPlan, pcx, pcz, n, out double bo, out var ph)
                    || now < bo || now > bo + CuckooPlan.Span) continue;
                long key = ForestSchedule.Key(CuckooPlan, pcx, pcz, n);
                // Meeting the current nest ends the whole sweep, so the running nest is kept even
                // if a nearer one would come later in the loop.
                if (key == cuckooKey) return;  // the same nest until it's over
                if (Crown(ph, CuckooPlan, pcx, pcz, 0, 2, where) != true) continue;  // off-chunk or no leaves
                float dist = Dist(where);
                if (dist * dist >= d2) continue;
                d2 = dist * dist; bestKey = key; bestH = ph; bestBorn = bo;
                best.Set(where.X, where.Y, where.Z);
            }
            // When no nest is found the key stays 0, which mutes Cuckoo.
            cuckooKey = bestKey;
            if (bestKey == 0) return;
            cuckooPos.Set(best.X, best.Y, best.Z);
            cuckooH = bestH; cuckooBorn = bestBorn;
            // The nest makes 4 to 12 calls at a pitch of 0.95..1.05. Last is advanced past calls
            // already due, so a newly found nest does not burst out its backlog.
            cuckooCount = 4 + (int)(ForestSchedule.U(bestH, 4) * 9);
            cuckooPitch = 0.95f + (float)ForestSchedule.U(bestH, 6) * 0.1f;
            cuckooLast = ForestSchedule.LastEvent(bestH, SaltCuckoo, bestBorn, now, cuckooCount,
                0, 1, 1.35, 1.65);
        }

        private void Cuckoo(double now, float gain)
        {
            if (cuckooKey == 0) return;
            int e = ForestSchedule.LastEvent(cuckooH, SaltCuckoo, cuckooBorn, now, cuckooCount,
                0, 1, 1.35, 1.65);
            if (e <= cuckooLast) return;
            cuckooLast = e;
            if (now - ForestSchedule.EventAt(cuckooH, SaltCuckoo, cuckooBorn, e,
                0, 1, 1.35, 1.65) > 1) return;
            // The file for each call is drawn with salt 800+e; calls play at 0.5 × gain and carry
            // to 150 blocks.
            Play(cuckoo[(int)(ForestSchedule.U(cuckooH, 800 + e) * CuckooFiles) % CuckooFiles],
                cuckooPos, cuckooPitch, 150, 6, 0.5f * gain);
        }

        // --- The owl ---

        private void FindOwl(double now)
        {
            // Night and dry.
            if (!(sky.SunY < -0.1f && sky.Rain < 0.2f) || !TalleDex.Render.BirdClock.Synced) { owlKey = 0; return; }
            // Past the gate above (sun below −0.1, rain under 0.2, clock synced), this runs the
            // same nearest-perch search as the cuckoo within 140 blocks, with the same early stop
            // when the running owl is met again.
            int seed = capi.World.Seed;
            double d2 = 140 * 140f;
            long bestKey = 0; ulong bestH = 0; double bestBorn = 0;
            int cx0 = ForestSchedule.CellOf(sky.Cam.X - 140, OwlPlan.Cell), cx1 = ForestSchedule.CellOf(sky.Cam.X + 140, OwlPlan.Cell);
            int cz0 = ForestSchedule.CellOf(sky.Cam.Z - 140, OwlPlan.Cell), cz1 = ForestSchedule.CellOf(sky.Cam.Z + 140, OwlPlan.Cell);
            long ep0 = (long)Math.Floor((now - OwlPlan.Span) / OwlPlan.Epoch);
            long ep1 = (long)Math.Floor(now / OwlPlan.Epoch);
            for (int pcx = cx0; pcx <= cx1; pcx++)
            for (int pcz = cz0; pcz <= cz1; pcz++)
            for (long n = ep0; n <= ep1; n++)
            {
                if (!ForestSchedule.Visit(seed, OwlPlan, pcx, pcz, n, out double bo, out var ph)
                    || now < bo || now > bo + OwlPlan.Span) continue;
                long key = ForestSchedule.Key(OwlPlan, pcx, pcz, n);
                if (key == owlKey) return;
                if (Crown(ph, OwlPlan, pcx, pcz, 0, 2, where) != true) continue;
                float dist = Dist(where);
                if (dist * dist >= d2) continue;
                d2 = dist * dist; bestKey = key; bestH = ph; bestBorn = bo;
                best.Set(where.X, where.Y, where.Z);
            }
            owlKey = bestKey;
            if (bestKey == 0) return;
            owlPos.Set(best.X, best.Y, best.Z);
            owlH = bestH; owlBorn = bestBorn;
            // The owl makes 1 to 3 calls, spaced by the 40..80 pause range passed to the schedule.
            owlCount = 1 + (int)(ForestSchedule.U(bestH, 4) * 3);
            owlLast = ForestSchedule.LastEvent(bestH, SaltOwl, bestBorn, now, owlCount,
                0, 20, 40, 80);
            // The answer's perch: further spots of the calling crown's cell, or the calling
            // crown itself when none has leaves.
            int ix = ForestSchedule.CellOf(owlPos.X, OwlPlan.Cell), iz = ForestSchedule.CellOf(owlPos.Z, OwlPlan.Cell);
            // Spots 4 to 7 of the same cell, so the answering perch differs from the caller's
            // spots 0 to 3.
            if (Crown(bestH, OwlPlan, ix, iz, 4, 2, owlPos2) != true) owlPos2.Set(owlPos.X, owlPos.Y, owlPos.Z);
            // A new owl drops any answer still pending from the last one.
            owlAnswerAt = -1;
        }

        /// <summary>
        /// Handles any pending answer first, then the newest due event. An event is a hoot with
        /// chance 0.65 (salt 900+e), otherwise a call. A hoot schedules an answer 2.5 to 6.5
        /// seconds after its own time with chance 0.35 (salt 1000+e), so about 23 in 100 events get
        /// one.
        /// </summary>
        private void Owl(double now, float gain)
        {
            if (owlKey == 0) return;
            // The answer, when one is due.
            if (owlAnswerAt >= 0 && now >= owlAnswerAt)
            {
                // An answer more than a second late, after a stall or a cold start, is dropped
                // rather than played.
                bool onTime = now - owlAnswerAt < 1;
                owlAnswerAt = -1;
                if (onTime)
                    Play(calls[(int)(ForestSchedule.U(owlH, 1100 + owlLast) * OwlCalls) % OwlCalls],
                        owlPos2, 0.95f + (float)ForestSchedule.U(owlH, 1200 + owlLast) * 0.1f, 120, 4, 0.45f * gain);
            }
            int e = ForestSchedule.LastEvent(owlH, SaltOwl, owlBorn, now, owlCount,
                0, 20, 40, 80);
            if (e <= owlLast) return;
            owlLast = e;
            double at = ForestSchedule.EventAt(owlH, SaltOwl, owlBorn, e,
                0, 20, 40, 80);
            bool hoot = ForestSchedule.U(owlH, 900 + e) < 0.65;
            if (hoot && ForestSchedule.U(owlH, 1000 + e) < 0.35)
                owlAnswerAt = at + 2.5 + ForestSchedule.U(owlH, 1300 + e) * 4;
            if (now - at > 1) return;   // cold start
            Play(hoot ? hoots[(int)(ForestSchedule.U(owlH, 1400 + e) * OwlHoots) % OwlHoots]
                      : calls[(int)(ForestSchedule.U(owlH, 1400 + e) * OwlCalls) % OwlCalls],
                owlPos, 0.95f + (float)ForestSchedule.U(owlH, 1500 + e) * 0.08f, 140, 5, 0.5f * gain);
        }

        // --- Walking ---

        private void Twigs(float gain)
        {
            // Measures horizontal movement since the last tick and adds it to walked. A snap plays
            // when walked reaches snapAt, and the threshold is then redrawn between 80 and 200
            // blocks.
            var p = capi.World.Player?.Entity;
            if (p == null) return;
            double dx = p.Pos.X - lastX, dz = p.Pos.Z - lastZ,
                dist = Math.Sqrt(dx * dx + dz * dz);
            lastX = p.Pos.X; lastZ = p.Pos.Z;
            // A landing: on the ground now, and not on the last tick.
            bool landed = p.OnGround && !wasOnGround;
            wasOnGround = p.OnGround;
            // Nothing is added while airborne, swimming, sneaking or mounted, or after a one-tick
            // jump over 3 blocks; the last position is already updated, so the next tick measures
            // from here.
            if (!p.OnGround || dist > 3 || p.Swimming || p.Controls.Sneak || p.MountedOn != null) return;
            // Forest floor only, and not under snow.
            if (!OnForestFloor(p)) return;
            // Sprinting counts 1.4 blocks per block walked.
            walked += (float)dist * (p.Controls.Sprint ? 1.4f : 1);
            // A landing knocks a stick loose now and then, regardless of distance walked.
            if (landed && rnd.NextDouble() < 0.1) walked = snapAt;
            if (walked < snapAt) return;
            walked = 0;
            snapAt = 80 + (float)rnd.NextDouble() * 120;
            where.Set((float)p.Pos.X, (float)p.Pos.Y + 0.05f, (float)p.Pos.Z);
            // Played just above the feet as a plain sound: range 16, volume 0.35..0.6 times gain,
            // pitch 0.85..1.2.
            Play(twigs[rnd.Next(TwigFiles)], where, 0.85f + (float)rnd.NextDouble() * 0.35f,
                16, 2, (0.35f + (float)rnd.NextDouble() * 0.25f) * gain, EnumSoundType.Sound);
        }

        /// What's under the walker's feet: the game's forest floor blocks, or bare soil
        /// under a forest stand.
        private bool OnForestFloor(EntityPlayer e)
        {
            // Reads the block 0.05 below the feet, so standing on a block checks that block.
            var b = capi.World.BlockAccessor.GetBlock(bpos.Set(
                (int)Math.Floor(e.Pos.X), (int)Math.Floor(e.Pos.Y - 0.05), (int)Math.Floor(e.Pos.Z)));
            if (b?.Code == null || b.Id == 0) return false;  // Id 0 is air
            string p = b.Code.Path;
            if (p.StartsWith("forestfloor", System.StringComparison.Ordinal)) return true;
            // Soil counts only without snow on it, and only with the forest's top more than
            // two blocks above the walker.
            if (b.BlockMaterial != EnumBlockMaterial.Soil || !p.StartsWith("soil-", System.StringComparison.Ordinal)
                || p.EndsWith("-snow", System.StringComparison.Ordinal)) return false;
            // bpos still holds the foot block's column, so the heightmap is read straight above
            // the walker. Kind 2 with its top more than two blocks above the feet counts as
            // standing under a forest stand.
            float top = map.TopAt(bpos.X, bpos.Z, out byte kind);
            return kind == 2 && top > e.Pos.Y + 2;
        }
        /// The forest sounds' DeveloperOnly line apiece: what's sounding and how far off.
        public string Describe()
        {
            // Builds the status line from live state: clock sync, forest share as a percent and
            // chorus strength. It adds each voice's species and distance, with trial voices
            // marked, then the cuckoo's distance and call count, the owl's distance, and the wind.
            int n = 0; foreach (var s in singers) if (s.Kind >= 0) n++;
            string birds = "";
            foreach (var p in singers) if (p.Kind >= 0)
                birds += (birds.Length > 0 ? ", " : "") + Songbirds[p.Kind].Name + " " + Dist(p.Pos).ToString("0")
                    + " бл." + (p.Forced ? " (пробный)" : "");
            return $"звуки леса (общие для всех: часы сервера {(TalleDex.Render.BirdClock.Synced ? "сверены" : "ещё нет")}): лес вокруг {forest:P0}, хор {Chorus(out _, out _):0.00}, певцов {n}"
                + (n > 0 ? $" ({birds})" : "")
                + (cuckooKey != 0 ? $", кукушка в {Dist(cuckooPos):0} бл. ({cuckooCount} раз)" : "")
                + (owlKey != 0 ? $", неясыть в {Dist(owlPos):0} бл." : "")
                + $", ветер {sky.WindSpeed:0.00}";
        }

        /// The dev line's switch: force a voice at a random forest spot nearby, for testing.
        private ulong LocalHash() { unchecked { return ((ulong)(uint)rnd.Next() << 32) | (uint)rnd.Next(); } }
        /// <summary>
        /// An argument of "cuckoo" or "owl" forces those voices, and anything else forces a song.
        /// Each first looks for a leafy spot in a ring around the camera and, if none turns up,
        /// returns a message without changing anything.
        /// </summary>
        public string Force(string what)
        {
            double now = TalleDex.Render.BirdClock.Now;
            if (what == "cuckoo")
            {
                if (!CrownSpot(20, 40, 2, cuckooPos)) return "нет листвы рядом";
                // Key -1 is nonzero, so Cuckoo plays it. The random hash makes each trial differ,
                // and the 20-second hold keeps FindCuckoo from replacing the nest.
                cuckooKey = -1; cuckooH = LocalHash(); cuckooBorn = now; cuckooCount = 8;
                cuckooLast = -1; cuckooPitch = 1;
                forcedUntil = now + 20;
                return "кукушка в " + Dist(cuckooPos).ToString("0") + " бл. (пробная)";
            }
            if (what == "owl")
            {
                if (!CrownSpot(15, 30, 2, owlPos)) return "нет листвы рядом";
                if (!CrownSpot(15, 30, 2, owlPos2)) owlPos2.Set(owlPos.X, owlPos.Y, owlPos.Z);   // like the natural roll: the answer from a second perch, else from the hoot's own
                // The hoot plays at once with gain floored at 0.3, so it plays at 0.6 × 0.3 = 0.18
                // whenever Gain is below 0.3.
                Play(hoots[rnd.Next(OwlHoots)], owlPos, 1, 140, 12, 0.6f * Math.Max(0.3f, Gain()));
                // owlKey -1 is nonzero, so Owl keeps running for the trial and plays the answer
                // set below.
                owlKey = -1; owlH = LocalHash(); owlBorn = now + 1000; owlCount = 1;
                owlLast = -1;
                owlAnswerAt = now + 3;   // the answer to the hoot just played, three seconds on
                forcedUntil = now + 10;
                return "неясыть в " + Dist(owlPos).ToString("0") + " бл. (пробная)";
            }
            // The first voice, whatever it was singing: six songs of a random species.
            var p = singers[0];
            // Slot 0 is overwritten whatever it held. Forced keeps FindSingers from reclaiming it,
            // and Songs clears it after the sixth song.
            int k = rnd.Next(Songbirds.Length);
            if (!CrownSpot(8, 20, 1, p.Pos)) return "нет листвы рядом";
            p.Kind = k; p.Key = 0; p.H = LocalHash(); p.Born = now;
            p.Count = 6; p.Last = -1; p.Pitch = 1; p.Forced = true;
            return Songbirds[k].Name + " в " + Dist(p.Pos).ToString("0") + " бл. (6 песен, пробный)";
        }
    }
}
