/*
 * Stand-in for the game's API (Vintagestory.API.Datastructures, .Util, .Config): attribute trees,
 * JSON attributes, 2D int maps, a small bool array, the variant dictionary and the chunk size.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class IntDataMap2D
    {
        public int[] Data;
        public int Size;
        public int TopLeftPadding, BottomRightPadding;
        public int InnerSize => Size - TopLeftPadding - BottomRightPadding;
        public int GetUnpaddedInt(int x, int z) => Data[(z + TopLeftPadding) * Size + x + TopLeftPadding];

        /// <summary>A map of one value everywhere, no padding.</summary>
        public static IntDataMap2D Filled(int size, int value)
        {
            var m = new IntDataMap2D { Size = size, Data = new int[size * size] };
            System.Array.Fill(m.Data, value);
            return m;
        }
    }

    public interface ITreeAttribute
    {
        float GetFloat(string key, float defaultValue = 0);
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        void SetFloat(string key, float value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
    }

    public class TreeAttribute : ITreeAttribute
    {
        /// <summary>
        /// Values are kept as plain objects (a boxed float, a bool, a nested tree) in this stub,
        /// whereas the game's tree attribute wraps each value in its own attribute object.
        /// </summary>
        protected readonly Dictionary<string, object> values = new();
        public IEnumerable<string> Keys => values.Keys;
        public object this[string key] => values.TryGetValue(key, out var v) ? v : null;

        public virtual bool HasAttribute(string key) => values.ContainsKey(key);
        public virtual void RemoveAttribute(string key) => values.Remove(key);
        public virtual float GetFloat(string key, float defaultValue = 0) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public virtual void SetFloat(string key, float value) => values[key] = value;
        public virtual bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public virtual void SetBool(string key, bool value) => values[key] = value;
        public virtual ITreeAttribute GetTreeAttribute(string key) => values.TryGetValue(key, out var v) ? v as ITreeAttribute : null;
        public virtual ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is { } t) return t;
            var n = new TreeAttribute();
            values[key] = n;
            return n;
        }
        public void SetAttribute(string key, object value) => values[key] = value;

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in values) parts.Add(kv.Key + "=" + (kv.Value is float f ? f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : kv.Value));
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    public class SyncedTreeAttribute : TreeAttribute
    {
        /// <summary>Paths marked dirty since the stand-in last synced them.</summary>
        public readonly HashSet<string> DirtyPaths = new();
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
    }

    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }
        public JToken Token => token;
        public bool Exists => token != null && token.Type != JTokenType.Null;
        public JsonObject this[string key] => new JsonObject(token is JObject o ? o[key] : null);
        public float AsFloat(float defaultValue = 0) => Exists && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? token.Value<float>() : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists && token.Type == JTokenType.Integer ? token.Value<int>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists && token.Type == JTokenType.Boolean ? token.Value<bool>() : defaultValue;
        public string AsString(string defaultValue = null) => Exists ? token.ToString() : defaultValue;
    }

    /// <summary>Six flags, one per block face (north, east, south, west, up, down).</summary>
    public struct SmallBoolArray
    {
        int bits;
        public SmallBoolArray(bool all) { bits = all ? 0x3f : 0; }
        public bool this[int i]
        {
            get => (bits & (1 << i)) != 0;
            set { if (value) bits |= 1 << i; else bits &= ~(1 << i); }
        }
    }
}

namespace Vintagestory.API.Util
{
    public class RelaxedReadOnlyDictionary<T, K>
    {
        readonly Dictionary<T, K> d;
        public RelaxedReadOnlyDictionary(Dictionary<T, K> d) { this.d = d; }
        /// <summary>A missing key reads as default (null), as the mod expects.</summary>
        public K this[T key]
        {
            get => d.TryGetValue(key, out var v) ? v : default;
            set => d[key] = value;
        }
        public int Count => d.Count;
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const int ChunkSize = 32;
    }
}
