/*
 * Checks world generation, backfill and their commands by starting a small test world with chosen
 * mod config files and then reading the result back. Chat commands run through t.Do, and /run
 * advances server time so that ticking work can happen. The helpers N, Under, Marked and B count
 * blocks or decors by code prefix, read GenMark flags on map chunks, and fetch single blocks. Each
 * test disposes its TestGame through using; the one persistence test reuses a single data folder
 * across three starts.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TalleDex.Backfill;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

namespace TalleDex.Tests
{
    /// <summary>
    /// World generation, backfill and their commands on tests/worlds/worldgen.json: 4 × 2 chunks,
    /// soil top at y 12. Column 0,0 is thick forest with trees and a raised soil step; 1,0 open
    /// dry land (forest 0.1, rainfall 0.4) with a pond; 2,0 at 31 °C; 2,1 at 0 °C; 0,1 has a
    /// shallow pond; 3,0 and 3,1 are old (generated as before the mod), with trees and a pond.
    /// The player stands at 8.5, 40.5 looking west, away from the old columns.
    /// </summary>
    public class WorldGenTests
    {
        /// <summary>Starts with mod config files written first (name, JSON), in data or a fresh folder.</summary>
        static TestGame Start(string data = null, Action<StandIn.Game> before = null, params (string file, string json)[] configs) =>
            new("worldgen.json", data, g =>
            {
                // WriteAllText does not create folders, so ModConfig is made first. This runs in
                // the setup callback, so the configs are on disk before the mod reads them; the
                // before hook runs after them.
                Directory.CreateDirectory(Path.Combine(g.DataPath, "ModConfig"));
                foreach (var (file, json) in configs) File.WriteAllText(Path.Combine(g.DataPath, "ModConfig", file), json);
                before?.Invoke(g);
            });

        /// <summary>Blocks (or with decor, decors) whose code starts with prefix, in a column or the world.</summary>
        static int N(TestGame t, string prefix, int cx = -1, int cz = -1, bool decor = false) =>
            t.Game.Count(cx, cz, prefix).Where(kv => kv.Key.StartsWith("decor ") == decor).Sum(kv => kv.Value);

        /// <summary>
        /// N counts only non-decor entries by default, so this sums the placed undergrowth blocks
        /// of every kind in one column; cx and cz of -1 count the whole world.
        /// </summary>
        static int Under(TestGame t, int cx, int cz) =>
            new[] { "grassclump-", "tallplant-", "waterplant-", "tina-", "driftwood", "floatsticks" }.Sum(p => N(t, "talledex:" + p, cx, cz));

        /// <summary>
        /// The cx and cz values are chunk-column coordinates, not block coordinates.
        /// </summary>
        static bool Marked(TestGame t, int cx, int cz, string key) => GenMark.Has(t.Game.World.GetMapChunk(cx, cz), key);
        /// <summary>
        /// The layer defaults to Solid; the scum check passes Fluid to find the water beneath a
        /// neighbour.
        /// </summary>
        static Block B(TestGame t, int x, int y, int z, int layer = BlockLayersAccess.Solid) =>
            t.Game.Server.World.BlockAccessor.GetBlock(new BlockPos(x, y, z, 0), layer);

        // ---------------- job 1: forest decoration ----------------

        [Fact]
        public void NewForestColumnsGetMossLogsStumpsAndSnags()
        {
            // Version 2 is the current config version, so these values are read as given and not
            // migrated; the test at the end shows what older versions become.
            using var t = Start(configs: ("talledex-forest.json", "{\"Version\":2,\"Deadfall\":3,\"Snags\":3}"));
            // Count returns codes as keys, so each moss form only has to occur in some moss code
            // in column 0,0.
            foreach (var form in new[] { "-patch", "-e", "-fringe", "-climb", "-s", "-x" })
                Assert.True(t.Game.Count(0, 0, "talledex:moss-").Keys.Any(k => k.Contains(form)), "moss form " + form);
            foreach (var code in new[] { "talledex:deadfall-", "talledex:snag-trunk-up", "talledex:snag-top-up", "talledex:snag-branch-" })
                Assert.True(N(t, code, 0, 0) > 0, code);
            // A stump may be either the mod's own block or the game's rotten-log stump; either one
            // passes.
            Assert.True(N(t, "talledex:stump-", 0, 0) + N(t, "game:rottenlog-stump", 0, 0) > 0);
            // Lichen is placed as a decor, so the decor flag is set.
            Assert.True(N(t, "game:attachingplant-lichen", 0, 0, decor: true) > 0);
            // Trunk moss sits on the faces of the file's trees.
            Assert.Contains(Enumerable.Range(13, 3).SelectMany(y => new[] { (6, y, 6), (16, y, 8), (26, y, 5), (22, y, 20), (26, y, 26) }),
                p => t.Game.Server.World.BlockAccessor.GetSubDecors(new BlockPos(p.Item1, p.Item2, p.Item3, 0))?.Values.Any(d => d.Code.Path.EndsWith("-patch")) == true);
            // The forest job marks the chunk so that backfill will not redo it.
            Assert.True(Marked(t, 0, 0, GenMark.Forest));
        }

        // ---------------- job 2: undergrowth ----------------

        [Fact]
        public void NewColumnsGetUndergrowthFittedToTheirNeighbours()
        {
            // Water 4 raises pond output so that every pond plant, drift and scum code below can
            // appear.
            using var t = Start(configs: ("talledex-undergrowth.json", "{\"Version\":2,\"Water\":4}"));
            foreach (var code in new[] { "grassclump-dry", "grassclump-reed", "grassclump-lodged", "tallplant-fireweed", "tallplant-angelica",
                "tallplant-ostrich", "waterplant-sedge", "waterplant-arrowhead", "driftwood", "floatsticks", "tina-scum", "tina-duck" })
                Assert.True(N(t, "talledex:" + code) > 0, code);
            var ba = t.Game.Server.World.BlockAccessor;
            int tinas = 0;
            // The y range 12 to 15 covers the soil top and the few blocks above it, where plants
            // and surface scum sit.
            for (int x = 0; x < t.Game.World.SizeX; x++)
                for (int z = 0; z < t.Game.World.SizeZ; z++)
                    for (int y = 12; y < 16; y++)
                    {
                        var b = B(t, x, y, z);
                        // Ostrich fern grows only under a canopy.
                        if (b.Code.Path.StartsWith("tallplant-ostrich")) Assert.True(ba.GetRainMapHeightAt(x, z) > y + 1);
                        // (x & 31) % 31 is 0 when x mod 32 is 0 or 31, for example at x 31 and x
                        // 32, but not at x 5. Skipping the first and last block of each chunk
                        // keeps every Own lookup inside the same chunk.
                        if (!b.Code.Path.StartsWith("tina-") || (x & 31) % 31 == 0 || (z & 31) % 31 == 0) continue;
                        // Same scum, land or a plant beside it joins the edge; a corner shows where both edges join but the diagonal doesn't.
                        bool Own(int dx, int dz)
                        {
                            var n = B(t, x + dx, y, z + dz);
                            // The first nine characters are "tina-scum" or "tina-duck", so only
                            // the same kind of cover joins. A neighbour with no liquid one block
                            // down counts as land.
                            return n.Code.Path.StartsWith(b.Code.Path.Substring(0, 9)) || !B(t, x + dx, y - 1, z + dz, BlockLayersAccess.Fluid).IsLiquid()
                                || n.Code.Path.StartsWith("waterplant-") || n.Code.Path == "driftwood";
                        }
                        // Edge bits are north (z-1) 1, east 2, south 4 and west 8. A tile joined
                        // on all four sides gets e15.
                        int e = (Own(0, -1) ? 1 : 0) | (Own(1, 0) ? 2 : 0) | (Own(0, 1) ? 4 : 0) | (Own(-1, 0) ? 8 : 0), c = 0;
                        // The corners are NE, SE, SW and NW, each paired with its two sides: 3 is
                        // north plus east, 6 is east plus south, 12 is south plus west, and 9 is
                        // west plus north.
                        int[] cdx = { 1, 1, -1, -1 }, cdz = { -1, 1, 1, -1 }, sides = { 3, 6, 12, 9 };
                        // Example: e is 15 and only the NE diagonal is open water, so c is 1 and
                        // the form must be e15c1.
                        for (int i = 0; i < 4; i++) if ((e & sides[i]) == sides[i] && !Own(cdx[i], cdz[i])) c |= 1 << i;
                        Assert.Equal($"e{e}c{c}", b.Variant["form"]);
                        tinas++;
                    }
            // More than ten scum tiles must be checked, so the rule cannot pass on an empty loop.
            Assert.True(tinas > 10);
            // Both pond columns carry the undergrowth mark.
            Assert.True(Marked(t, 0, 1, GenMark.Under) && Marked(t, 1, 0, GenMark.Under));
        }

        // ---------------- job 3: backfill ----------------

        [Fact]
        public void OldColumnsAreDecoratedOnePerTickOutOfSight()
        {
            // The default start leaves both old columns, 3,0 and 3,1, waiting for backfill.
            using var t = Start();
            // A sheet of water straight on old soil in 3,1: the block above the ground is looked at, so nothing grows there.
            for (int x = 98; x <= 110; x++) for (int z = 34; z <= 44; z++) t.Do($"/setblock {x} 13 {z} game:water-still-7");
            // The status output reports two columns in the queue before any time has passed.
            Assert.Contains("в очереди 2", t.Do("/lhgen"));
            // Nothing is placed in old columns at start, neither blocks nor decors.
            Assert.Equal(0, N(t, "talledex:", 3, 0) + N(t, "talledex:", 3, 1) + N(t, "talledex:", 3, 0, decor: true));
            // After 1.6 s exactly one column has had both jobs done, so only one column is handled
            // per step.
            t.Do("/run 1.6");
            Assert.Equal(1, new[] { 0, 1 }.Count(cz => Marked(t, 3, cz, GenMark.Forest) && Marked(t, 3, cz, GenMark.Under)));
            Assert.Contains("украшено 1", t.Do("/lhgen"));
            // Six more seconds are enough for the second column.
            t.Do("/run 6");
            Assert.Contains("в очереди 0, украшено 2", t.Do("/lhgen"));
            Assert.True(N(t, "talledex:moss-", 3, 0, decor: true) > 0);
            Assert.True(Under(t, 3, 1) > 0);
            // Because the water sits straight on the soil at y 13, no pond plant, scum or drift
            // appears in 3,1, although land undergrowth does.
            Assert.Equal(0, new[] { "tina-", "waterplant-", "driftwood", "floatsticks" }.Sum(p => N(t, "talledex:" + p, 3, 1)));
        }

        [Fact]
        public void BackfillWaitsWhileAPlayerIsNearOrLooksOnWithinSight()
        {
            // SightDistance 80 sets the distance inside which a player looking toward a column
            // blocks it.
            using var t = Start(configs: ("talledex-backfill.json", "{\"SightDistance\":80}"));
            // 60 blocks off, looking east at the old columns.
            t.Do("/tp 36.5 13 40.5"); t.Do("/look -90");
            t.Do("/run 5");
            Assert.Contains("в очереди 2, украшено 0", t.Do("/lhgen"));
            // 26 blocks off: too near, even looking away.
            t.Do("/tp 70.5 13 40.5"); t.Do("/look 90");
            t.Do("/run 5");
            Assert.Contains("в очереди 2, украшено 0", t.Do("/lhgen"));
            // Looking east again, but 88 blocks off: beyond sight.
            t.Do("/tp 8.5 13 40.5"); t.Do("/look -90");
            t.Do("/run 5");
            // At least one column has been decorated once the player is far enough away.
            Assert.DoesNotContain("украшено 0", t.Do("/lhgen"));
        }

        [Fact]
        public void BackfillMarksClaimedAndAlreadyDecoratedColumnsWithoutTouchingThem()
        {
            // The claim covers x 100 to 104 and z 4 to 8, which lies inside column 3,0 (x 96 to
            // 127, z 0 to 31).
            using var t = Start(before: g => g.World.Claims.Add(new LandClaim { Areas = { new Cuboidi(100, 0, 4, 104, 31, 8) } }));
            // This mod block in column 3,1 (z 60) makes that column count as already decorated.
            t.Do("/setblock 110 13 60 talledex:stump-oak-roots");
            t.Do("/run 8");
            // The counts are none decorated, one skipped for the claim and one found already
            // decorated.
            Assert.Contains("украшено 0, пропущено приватов/без карты высот 1, уже были украшены 1", t.Do("/lhgen"));
            // Skipped columns are still marked, so they are not queued again.
            Assert.True(Marked(t, 3, 0, GenMark.Forest) && Marked(t, 3, 1, GenMark.Under));
            Assert.Equal(0, N(t, "talledex:", 3, 0) + N(t, "talledex:", 3, 0, decor: true) + N(t, "talledex:", 3, 1, decor: true));
            // The only mod block left is the stump placed above.
            Assert.Equal(1, N(t, "talledex:", 3, 1));
        }

        [Fact]
        public void LhgenOffStopsBackfillInThisWorldAndTheSaveKeepsIt()
        {
            // A unique temp folder lets the three starts below share one save.
            string data = Path.Combine(Path.GetTempPath(), "talledex-test-" + Guid.NewGuid().ToString("N"));
            const string notice = "догенерация в старых чанках включена";
            using (var t = Start(data))
            {
                // The backfill notice needs old columns, and a new world has none at first start.
                Assert.DoesNotContain(t.Printed, l => l.Contains(notice));    // a new world has no old columns
                // Turning backfill off also empties the queue.
                Assert.Contains("выключена (очередь очищена)", t.Do("/lhgen off"));
                t.Do("/run 5");
                Assert.Contains("выключена в этом мире (/lhgen on)\nв очереди 0, украшено 0", t.Do("/lhgen"));
                Assert.Equal(0, N(t, "talledex:", 3, 0, decor: true));
            }
            // On restart from the same data, the off state is read back from the save.
            using (var t = Start(data))
            {
                Assert.Contains("выключена в этом мире (/lhgen on)\nв очереди 0", t.Do("/lhgen"));
                // Turning it back on here takes effect at the next start.
                Assert.Contains("в этом мире включена", t.Do("/lhgen on"));
            }
            // The old columns were never marked, so the third start queues both again and prints
            // the notice.
            using (var t = Start(data))
            {
                Assert.Contains(t.Printed, l => l.Contains(notice));
                Assert.Contains("работает\nв очереди 2", t.Do("/lhgen"));
            }
        }

        [Fact]
        public void BackfillSlowsAfterSlowColumnsAndPausesWhenTicksLag()
        {
            // With a limit this small, every column counts as slow.
            using var t = Start(configs: ("talledex-backfill.json", "{\"SlowColumnMs\":0.0001}"));
            t.Do("/run 1.6");
            // One slow column moved the step from 1500 to 3000 ms, within the 1500 to 15000 range.
            Assert.Contains("шаг сейчас — раз в 3000 мс (от 1500 до 15000); замедлялась 1 раз", t.Do("/lhgen"));
            // One server tick 3 s long: 1.5 s late, over LagMs 1000.
            t.Game.Dt = 3f; t.Game.Step(); t.Game.Dt = 0.05f;
            t.Do("/run 20");
            string s = t.Do("/lhgen");
            // The lag pause holds the second column through 20 s.
            Assert.Contains("в очереди 1, украшено 1", s);
            Assert.Contains("паузы из-за просадки тиков сервера: 1, сейчас пауза ещё", s);
            // Once the pause ends, the last column is done.
            t.Do("/run 15");
            Assert.Contains("в очереди 0, украшено 2", t.Do("/lhgen"));
        }

        // ---------------- job 4: /lhmoss, /lhunder ----------------

        [Fact]
        public void LhmossDescribesTheMossInSight()
        {
            using var t = Start();
            // Standing above 6,13,13 and looking straight down makes that soil block the target.
            t.Do("/tp 6.5 14 13.5"); t.Do("/look 0 -90");
            // The report gives the block, its decor in slot 0, the carpet form, and the form its
            // neighbours call for.
            Assert.Contains("6,13,13: game:soil-medium-normal\n  наклейка [0]: talledex:moss-haircap-e15\n  ковёр: e15, по соседям нужен e15", t.Do("/lhmoss"));
            // Bare ground whose only carpeted neighbour is the north-east diagonal: spill form x16.
            t.Do("/tp 3.5 14 15.5");
            Assert.Contains("ковра нет; переход по соседям: x16, земля годится: True", t.Do("/lhmoss"));
            // Looking up targets no block, so only the prompt comes back.
            t.Do("/look 0 90");
            Assert.Equal("смотрите на блок (землю с мхом)", t.Do("/lhmoss"));
        }

        [Fact]
        public void LhunderTestPlantsSampleRowsAhead()
        {
            using var t = Start();
            // Without an argument the command only prints its usage.
            Assert.Equal("«/lhunder test» — образцы вокруг вас", t.Do("/lhunder"));
            t.Do("/tp 28.5 13 34.5");
            // The reply starts with the count of 60 plants placed.
            Assert.StartsWith("посажено 60:", t.Do("/lhunder test"));
            string[] rows = { "grassclump-dry", "grassclump-reed", "grassclump-lodged", "tallplant-fireweed", "tallplant-angelica", "tallplant-ostrich" };
            // The rows run at x 26, y 13 and start at z 37, three blocks apart, each with the -l
            // variant; for example, r 2 puts lodged grass at z 43.
            for (int r = 0; r < rows.Length; r++) Assert.Equal("talledex:" + rows[r] + "-l", B(t, 26, 13, 37 + 3 * r).Code.ToString());
        }

        [Fact]
        public void ServerCommandsRefuseAPlayerWithoutControlserver()
        {
            using var t = Start();
            // Without controlserver the player keeps chat, which is enough for /lhmoss.
            t.Game.Player.Privileges.Remove(Privilege.controlserver);
            Assert.StartsWith("Error: Sorry, you don't have the privilege", t.Do("/lhunder test"));
            // The player stands in column 0,1, so a refused test leaves no sample plants there.
            Assert.Equal(0, N(t, "talledex:grassclump-dry", 0, 1));
            Assert.StartsWith("Error: Sorry, you don't have the privilege", t.Do("/lhgen off"));
            // The refused /lhgen off leaves backfill running, so an old column gets marked.
            t.Do("/run 1.6");
            Assert.True(Marked(t, 3, 0, GenMark.Forest) || Marked(t, 3, 1, GenMark.Forest));
            // /lhmoss needs only chat.
            Assert.Equal("смотрите на блок (землю с мхом)", t.Do("/lhmoss"));
        }

        // ---------------- job 5: pondscum ----------------

        [Fact]
        public void PondscumRemovesItselfOnItsNextTick()
        {
            using var t = Start();
            // A scum block is set by command and must exist before its tick.
            t.Do("/setblock 40 13 40 talledex:pondscum-full");
            Assert.Equal("talledex:pondscum-full", B(t, 40, 13, 40).Code.ToString());
            // Forcing one block tick removes it, leaving air with Id 0.
            t.Do("/tick 40 13 40");
            Assert.Equal(0, B(t, 40, 13, 40).Id);
        }

        // ---------------- rules ----------------

        [Fact]
        public void ForestNeedsMinForestAndAtMost30DegreesUndergrowth2To32()
        {
            // The default forest config applies here.
            using (var t = Start())
            {
                // Open land and the 31 °C column stay bare of forest, yet are marked; the cold one mosses.
                foreach (var (cx, cz) in new[] { (1, 0), (2, 0) })
                    Assert.True(N(t, "talledex:moss-", cx, cz, decor: true) == 0 && Marked(t, cx, cz, GenMark.Forest));
                Assert.True(N(t, "talledex:moss-", 2, 1, decor: true) > 0);
                // Undergrowth grows at 31 °C, not at 0 °C.
                Assert.True(Under(t, 2, 0) > 0);
                Assert.Equal(0, Under(t, 2, 1));
                Assert.True(Marked(t, 2, 1, GenMark.Under));
            }
            // MinForest 0.05 is below the 0.1 forest value of column 1,0, so that column now gets
            // moss.
            using (var t = Start(configs: ("talledex-forest.json", "{\"Version\":2,\"MinForest\":0.05}")))
                Assert.True(N(t, "talledex:moss-", 1, 0, decor: true) > 0);
        }

        [Fact]
        public void OldForestAndUndergrowthConfigsAreMigrated()
        {
            // Version 0 and 1 configs exercise the migration path.
            using var t = Start(configs: new[] {
                ("talledex-forest.json", "{\"Version\":0,\"Deadfall\":3,\"Snags\":0.55,\"TrunkMoss\":0.9}"),
                ("talledex-undergrowth.json", "{\"Version\":1,\"On\":false,\"Dry\":5}") });
            var f = JObject.Parse(t.Config("talledex-forest.json"));
            // Version 0 becomes 2; Deadfall and TrunkMoss are kept, while Snags 0.55 is replaced
            // by 0.03.
            Assert.Equal((2, 3f, 0.03f, 0.9f), ((int)f["Version"], (float)f["Deadfall"], (float)f["Snags"], (float)f["TrunkMoss"]));
            var u = JObject.Parse(t.Config("talledex-undergrowth.json"));
            // Version 1 becomes 2; On stays false, and Dry 5 becomes 1.
            Assert.Equal((2, false, 1f), ((int)u["Version"], (bool)u["On"], (float)u["Dry"]));
            // Undergrowth stays off: no command, no plants.
            Assert.StartsWith("Error: unknown command", t.Do("/lhunder"));
            // Passing -1 and -1 counts undergrowth across the whole world.
            Assert.Equal(0, Under(t, -1, -1));
        }
    }
}
