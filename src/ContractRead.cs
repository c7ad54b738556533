using System;
using System.Collections.Generic;

namespace FenviZa.Client
{
    /// <summary>
    /// The strict reader behind the pack.json, runtime.json and prep.json parsers. Every
    /// refusal is a FormatException whose text starts with the document's name, so
    /// "pack.json: files.path: dot segment".
    /// </summary>
    public sealed class ContractRead
    {
        private readonly string _what;

        public ContractRead(string what) { _what = what; }

        public FormatException Fail(string msg)
        {
            return new FormatException(_what + ": " + msg);
        }

        /// <summary>
        /// With closed set, any key outside names is refused. A listed key may still be absent;
        /// the typed readers below refuse a missing value where one is required.
        /// </summary>
        public void Keys(JsonObject o, bool closed, params string[] names)
        {
            if (o == null) throw Fail("not an object");
            if (!closed) return;
            foreach (string k in o.Order)
            {
                if (Array.IndexOf(names, k) < 0) throw Fail("unexpected key " + k);
            }
        }

        /// <summary>The value under k, or null when it is absent.</summary>
        public object Get(JsonObject o, string k)
        {
            object v;
            return o != null && o.TryGetValue(k, out v) ? v : null;
        }

        public JsonObject Obj(object v, string where)
        {
            JsonObject o = v as JsonObject;
            if (o == null) throw Fail(where + ": not an object");
            return o;
        }

        /// <summary>An array of min to max items; with unique, a string listed twice is refused.</summary>
        public List<object> Arr(JsonObject o, string k, int min, int max, bool unique)
        {
            List<object> a = Get(o, k) as List<object>;
            if (a == null) throw Fail(k + ": not an array");
            if (a.Count < min || a.Count > max) throw Fail(k + ": item count");
            if (unique)
            {
                Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (object x in a)
                {
                    string s = x as string;
                    if (s == null) continue;
                    if (seen.ContainsKey(s)) throw Fail(k + ": listed twice");
                    seen[s] = true;
                }
            }
            return a;
        }

        public long Int(JsonObject o, string k, long min, long max)
        {
            return IntValue(Get(o, k), k, min, max);
        }

        /// <summary>A JSON integer only; a fraction or a numeric string is refused.</summary>
        public long IntValue(object v, string where, long min, long max)
        {
            if (!(v is long)) throw Fail(where + ": not an integer");
            long n = (long)v;
            if (n < min || n > max) throw Fail(where + ": out of range");
            return n;
        }

        /// <summary>A required string of 1 to max characters, matching rx when one is given.</summary>
        public string Str(JsonObject o, string k, int max, string rx)
        {
            return StrValue(Get(o, k), k, max, rx, 1);
        }

        public string StrValue(object v, string where, int max, string rx, int minLen)
        {
            string s = v as string;
            if (s == null) throw Fail(where + ": not a string");
            if (s.Length < minLen || s.Length > max) throw Fail(where + ": length");
            if (rx != null && !RpcArgs.FullMatch(rx, s)) throw Fail(where + ": pattern");
            return s;
        }

        public string OneOf(JsonObject o, string k, params string[] allowed)
        {
            string s = Get(o, k) as string;
            if (s == null || Array.IndexOf(allowed, s) < 0) throw Fail(k + ": not an allowed value");
            return s;
        }

        /// <summary>A '/'-separated relative path inside the pack (PackPaths.Check).</summary>
        public string PackPath(object v, string where)
        {
            string s = StrValue(v, where, PackPaths.MaxLength, null, 1);
            string bad = PackPaths.Check(s);
            if (bad != null) throw Fail(where + ": " + bad);
            return s;
        }

        /// <summary>{"ref", "sha256", "server_check"?}; server_check defaults to false.</summary>
        public PackSourceRef SourceRef(object v, string where)
        {
            JsonObject o = Obj(v, where);
            Keys(o, true, "ref", "sha256", "server_check");
            PackSourceRef r = new PackSourceRef();
            r.Ref = StrValue(Get(o, "ref"), where + ".ref", 200, @"^[^\u0000-\u001f\u007f]+$", 1);
            r.Sha256 = StrValue(Get(o, "sha256"), where + ".sha256", 64, "^[0-9a-f]{64}$", 64);
            object sc = Get(o, "server_check");
            if (sc != null && !(sc is bool)) throw Fail(where + ".server_check: not a boolean");
            r.ServerCheck = sc is bool && (bool)sc;
            return r;
        }
    }
}
