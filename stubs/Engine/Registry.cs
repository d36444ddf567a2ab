/*
 * Stand-in game engine: each side's block and item registry, loaded from the asset folders'
 * blocktypes/ and itemtypes/ JSON in a plain subset of the game's format: code, class (a registered
 * block class), variantgroups (expanded to code-state-state, with the Variant dictionary),
 * allowedVariants / skipVariants, *ByType values, blockmaterial, sidesolid, replaceable,
 * matterstate, liquidcode, liquidLevel, lightHsv, rainPermeable, collisionbox, snowLevel and
 * attributes. Air is id 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace StandIn
{
    public partial class Registry
    {
        public readonly List<Block> Blocks = new();
        public readonly List<Item> Items = new();
        public readonly Dictionary<string, Block> BlockByCode = new();
        public readonly Dictionary<string, Item> ItemByCode = new();
        public readonly Dictionary<string, Type> BlockClasses = new();
        readonly HashSet<int> rainPermeable = new();
        readonly Dictionary<int, int> light = new();
        public bool AnyGlowing => light.Count > 0;

        public Registry()
        {
            // Only these four class names are known here. A type file naming any other class gets
            // a plain Block, and Load logs an error for it, whereas the game's registry knows many
            // more block classes.
            BlockClasses["Block"] = typeof(Block);
            BlockClasses["Soil"] = typeof(Vintagestory.GameContent.BlockSoil);
            BlockClasses["SnowLayer"] = typeof(Vintagestory.GameContent.BlockSnowLayer);
            BlockClasses["ForestFloor"] = typeof(Vintagestory.GameContent.BlockForestFloor);
            var air = new Block
            {
                Code = new AssetLocation("game", "air"), BlockMaterial = EnumBlockMaterial.Air, SideSolid = new SmallBoolArray(false),
                Replaceable = 9999, CollisionBoxes = null, MatterState = EnumMatterState.Gas
            };
            Add(air);
            rainPermeable.Add(0);
        }

        void Add(Block b)
        {
            b.BlockId = Blocks.Count;
            Blocks.Add(b);
            BlockByCode[b.Code.ToString()] = b;
        }

        public bool RainPermeable(int id) => rainPermeable.Contains(id);
        public int LightLevel(int id) => light.TryGetValue(id, out var v) ? v : 0;
        public Block Get(int id) => id >= 0 && id < Blocks.Count ? Blocks[id] : Blocks[0];
        public Block Get(AssetLocation code) => code != null && BlockByCode.TryGetValue(code.ToString(), out var b) ? b : null;
        public Item GetItem(AssetLocation code) => code != null && ItemByCode.TryGetValue(code.ToString(), out var i) ? i : null;

        /// <summary>Reads every block and item type under the asset roots (game domain first), then calls OnLoaded on each block.</summary>
        public void Load(ICoreAPI api, Assets assets, ILogger log)
        {
            foreach (var (domain, file) in assets.Files("itemtypes", ".json"))
                foreach (var (code, variant, obj) in Expand(domain, file, log))
                {
                    // Items get no class lookup, and unlike in the game, OnLoaded is never called
                    // on them. Only the code, the variant and the attributes are set.
                    var item = new Item { Code = code, Variant = new RelaxedReadOnlyDictionary<string, string>(variant), ItemId = Items.Count + 1 };
                    if (obj["attributes"] is JObject at) item.Attributes = new JsonObject(at);
                    Items.Add(item);
                    ItemByCode[code.ToString()] = item;
                }
            foreach (var (domain, file) in assets.Files("blocktypes", ".json"))
                foreach (var (code, variant, obj) in Expand(domain, file, log))
                {
                    string cls = (string)obj["class"] ?? "Block";
                    if (!BlockClasses.TryGetValue(cls, out var type))
                    {
                        log.Error("Block class {0} for {1} is not registered, using Block", cls, code);
                        type = typeof(Block);
                    }
                    var b = (Block)Activator.CreateInstance(type);
                    b.Code = code;
                    b.Variant = new RelaxedReadOnlyDictionary<string, string>(variant);
                    Fill(b, obj);
                    Add(b);
                    if ((bool?)obj["rainPermeable"] == true) rainPermeable.Add(b.BlockId);
                    if (b.LightHsv[2] > 0) light[b.BlockId] = b.LightHsv[2];
                }
            foreach (var b in Blocks)
            {
                try { b.OnLoaded(api); }
                catch (Exception e) { log.Error("Block {0} failed to load: {1}", b.Code, e); }
            }
        }

        /// <summary>
        /// Only the properties read below are taken. Shapes, textures, drops, behaviors and the
        /// other keys of the game's type files are ignored in this stub, while the game reads them.
        /// </summary>
        static void Fill(Block b, JObject o)
        {
            if (o["blockmaterial"] is JValue m && Enum.TryParse<EnumBlockMaterial>((string)m, true, out var mat)) b.BlockMaterial = mat;
            if (o["replaceable"] is JValue r) b.Replaceable = (int)r;
            if ((string)o["matterstate"] == "liquid") { b.MatterState = EnumMatterState.Liquid; b.CollisionBoxes = null; }
            if (o["liquidcode"] is JValue lc) b.LiquidCode = (string)lc;
            if (o["liquidLevel"] is JValue ll) b.LiquidLevel = (int)ll;
            if (o["snowLevel"] is JValue sl) b.snowLevel = (float)sl;
            if (o["lightHsv"] is JArray hsv && hsv.Count == 3) b.LightHsv = new ThreeBytes((byte)(int)hsv[0], (byte)(int)hsv[1], (byte)(int)hsv[2]);
            if (o["attributes"] is JObject at) b.Attributes = new JsonObject(at);
            if (o["entityClass"] is JValue ec) b.EntityClass = (string)ec;
            if (o.ContainsKey("collisionbox"))
            {
                b.CollisionBoxes = o["collisionbox"] is JObject cb
                    ? new[] { new Cuboidf((float?)cb["x1"] ?? 0, (float?)cb["y1"] ?? 0, (float?)cb["z1"] ?? 0, (float?)cb["x2"] ?? 1, (float?)cb["y2"] ?? 1, (float?)cb["z2"] ?? 1) }
                    : null;
                if (b.CollisionBoxes != null) b.TopMiddlePos = new FastVec3f(0.5f, b.CollisionBoxes[0].Y2, 0.5f);
            }
            if (o["sidesolid"] is JObject ss)
            {
                var arr = new SmallBoolArray((bool?)ss["all"] ?? true);
                foreach (var f in BlockFacing.ALLFACES) if (ss[f.Code] is JValue v) arr[f.Index] = (bool)v;
                b.SideSolid = arr;
            }
            else if (b.MatterState == EnumMatterState.Liquid) b.SideSolid = new SmallBoolArray(false);
        }

        /// <summary>Every variant of one type file: its full code, variant states and the properties with *ByType resolved.</summary>
        static IEnumerable<(AssetLocation, Dictionary<string, string>, JObject)> Expand(string domain, string file, ILogger log)
        {
            JObject root;
            try { root = JObject.Parse(File.ReadAllText(file)); }
            catch (Exception e) { log.Error("Type file {0} unreadable: {1}", file, e.Message); yield break; }
            string baseCode = (string)root["code"];
            var combos = new List<(string code, Dictionary<string, string> v)> { (baseCode, new Dictionary<string, string>()) };
            // Each group multiplies the codes built so far by its states. The game's other ways of
            // combining variant groups, and groups loaded from properties, are not handled in this
            // stub.
            if (root["variantgroups"] is JArray groups)
                foreach (JObject g in groups)
                {
                    var next = new List<(string, Dictionary<string, string>)>();
                    foreach (var c in combos)
                        foreach (var s in g["states"].Select(t => (string)t))
                            next.Add((c.code + "-" + s, new Dictionary<string, string>(c.v) { [(string)g["code"]] = s }));
                    combos = next;
                }
            var allowed = (root["allowedVariants"] as JArray)?.Select(t => (string)t).ToList();
            var skip = (root["skipVariants"] as JArray)?.Select(t => (string)t).ToList();
            foreach (var (code, v) in combos)
            {
                if (allowed != null && !allowed.Any(p => Matches(p, code))) continue;
                if (skip != null && skip.Any(p => Matches(p, code))) continue;
                var props = new JObject();
                foreach (var p in root.Properties())
                {
                    if (p.Name.EndsWith("ByType") && p.Value is JObject byType)
                    {
                        var hit = byType.Properties().FirstOrDefault(bt => Matches(bt.Name, code));
                        if (hit != null) props[p.Name.Substring(0, p.Name.Length - 6)] = hit.Value;
                    }
                    else if (!props.ContainsKey(p.Name)) props[p.Name] = p.Value;
                }
                yield return (new AssetLocation(domain, code), v, props);
            }
        }

        /// <summary>A wildcard pattern ('*' any run) against a code, with or without domain.</summary>
        public static bool Matches(string pattern, string code)
        {
            // The domain before ':' is dropped, so a pattern of any domain can match. Only '*' is
            // special here, so a pattern starting with '@', which the game treats as a regular
            // expression, is matched as literal text.
            int i = pattern.IndexOf(':');
            if (i >= 0) pattern = pattern.Substring(i + 1);
            return Regex.IsMatch(code, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");
        }
    }

    /// <summary>The asset folders: each root holds domain folders (assets/&lt;domain&gt;/...); later roots win.</summary>
    public class Assets
    {
        public readonly List<string> Roots = new();

        public Assets(params string[] roots) { foreach (var r in roots) if (Directory.Exists(r)) Roots.Add(r); }

        /// <summary>The file of a domain and path, looked up from the last root to the first; null when absent.</summary>
        public string Find(string domain, string path)
        {
            for (int i = Roots.Count - 1; i >= 0; i--)
            {
                var f = Path.Combine(Roots[i], domain, path);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        /// <summary>All files under a category folder of every domain: game domain first, then the others by name.</summary>
        public IEnumerable<(string domain, string file)> Files(string category, string ext)
        {
            var found = new SortedDictionary<string, (string, string)>(StringComparer.Ordinal);
            foreach (var root in Roots)
                foreach (var dom in Directory.GetDirectories(root))
                {
                    string domain = Path.GetFileName(dom);
                    var dir = Path.Combine(dom, category);
                    if (!Directory.Exists(dir)) continue;
                    foreach (var f in Directory.GetFiles(dir, "*" + ext, SearchOption.AllDirectories))
                        found[(domain == "game" ? "0" : "1") + domain + ":" + Path.GetRelativePath(dir, f).Replace('\\', '/')] = (domain, f);
                }
            return found.Values;
        }
    }
}
