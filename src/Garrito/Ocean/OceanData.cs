/*
 * Loads four JSON text assets from Resources/Ocean when constructed, parses each with a small
 * recursive-descent parser, and wraps the results in OceanNode views. The parser turns JSON into
 * Dictionary<string, object>, List<object>, double, string, bool and null. OceanNode's indexers
 * and typed readers take a fallback, so missing data yields defaults rather than exceptions.
 * HalfWorld is read once from the world data, with a fallback of 750 when absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Garrito.Ocean
{
    // The game data of Resources/Ocean: the world, the story, the atoll and the quests, parsed JSON.
    public sealed class OceanData
    {
        public readonly OceanNode StoryNode, AtollNode, WorldNode, QuestNode;
        public OceanData()
        {
            StoryNode = Load("story"); AtollNode = Load("atoll"); WorldNode = Load("world"); QuestNode = Load("quests");
            // This needs WorldNode, so it has to come after the loads above.
            HalfWorld = WorldNode["halfWorld"].Num(750f);
        }
        // A data file of Resources/Ocean; a missing one is the null node.
        public static OceanNode Load(string name) => new OceanNode(Parse(Resources.Load<TextAsset>("Ocean/" + name)?.text ?? "null"));
        public readonly float HalfWorld;
        public object Scatter => Get(WorldNode.Raw, "scatter");

        /// <summary>
        /// Only a parsed JSON object is searched; a missing key, or a node of any other kind,
        /// yields null.
        /// </summary>
        public static object Get(object node, string key) => node is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// For a non-object this returns a fresh empty dictionary, so anything written into it is
        /// not stored anywhere.
        /// </summary>
        public static IDictionary<string, object> Obj(object o) => o as IDictionary<string, object> ?? new Dictionary<string, object>();
        public static string Str(object o, string fallback) => o as string ?? fallback;

        // JSON into dictionaries, lists, doubles, strings, booleans and null.
        public static object Parse(string json) { int i = 0; return Value(json, ref i); }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            // The first non-whitespace character picks the kind of value.
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    // The key is read as a string value, then one character, the colon, is stepped
                    // over without checking it.
                    Ws(s, ref i); var k = (string)Value(s, ref i); Ws(s, ref i); i++;
                    d[k] = Value(s, ref i); Ws(s, ref i);
                    // After each value one character is consumed: '}' ends the object, and
                    // anything else, such as a comma, continues with the next pair.
                    if (s[i++] == '}') return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true) { l.Add(Value(s, ref i)); Ws(s, ref i); if (s[i++] == ']') return l; }
            }
            if (c == '"')
            {
                var b = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        // Escapes other than n, t and u add the escaped character itself, so \"
                        // gives " and \\ gives \.
                        char e = s[++i];
                        if (e == 'u') { b.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                        else b.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
                    }
                    else b.Append(s[i]);
                    i++;
                }
                // Steps past the closing quote.
                i++; return b.ToString();
            }
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            // A number is the longest run of sign, digit, dot and exponent characters, parsed with
            // the invariant culture so "1.5" reads as 1.5 under any locale.
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(st, i - st), CultureInfo.InvariantCulture);
        }
    }

    // A read-only view on a parsed JSON value; a missing key or index is the null node.
    public readonly struct OceanNode
    {
        public readonly object Raw;
        public OceanNode(object raw) { Raw = raw; }
        /// <summary>
        /// A missing key gives the null node, so chains like node["a"]["b"] never throw.
        /// </summary>
        public OceanNode this[string key] => new OceanNode(OceanData.Get(Raw, key));
        /// <summary>
        /// An index out of range, or a node that is not an array, gives default, whose Raw is null.
        /// </summary>
        public OceanNode this[int index] => Raw is List<object> l && index >= 0 && index < l.Count ? new OceanNode(l[index]) : default;
        public IEnumerable<OceanNode> Items { get { if (Raw is List<object> l) foreach (var o in l) yield return new OceanNode(o); } }
        public int Count => Raw is List<object> l ? l.Count : 0;
        public bool IsNull => Raw == null;
        public bool IsArray => Raw is List<object>;
        public bool IsObject => Raw is Dictionary<string, object>;
        public bool IsString => Raw is string;
        /// <summary>
        /// A key that is present but holds null counts as absent.
        /// </summary>
        public bool Has(string key) => Raw is Dictionary<string, object> d && d.ContainsKey(key) && d[key] != null;
        public string Str(string fallback) => Raw as string ?? fallback;
        public float Num(float fallback) => Raw is double d ? (float)d : fallback;
        /// <summary>
        /// Every number is a double from Parse; the cast truncates toward zero, so 2.9 gives 2 and
        /// -2.9 gives -2.
        /// </summary>
        public int Int(int fallback) => Raw is double d ? (int)d : fallback;
        public bool Bool(bool fallback) => Raw is bool b ? b : fallback;
        /// <summary>
        /// Missing components read as 0, so [1, 2] gives (1, 2, 0).
        /// </summary>
        public Vector3 WebVec3 => new Vector3(this[0].Num(0), this[1].Num(0), this[2].Num(0));
        public Vector3 Pos => OceanCoords.FromWeb(WebVec3);
    }
}
