/*
 * Wraps JavaScriptSerializer so that reply text becomes untyped dictionaries, and adds extension
 * readers that pull typed fields out of them. Each reader returns null when the dictionary is
 * null, the key is absent or the value has a different type. Callers therefore check the results
 * for null instead of catching cast errors. A fresh serializer is built for every call, so no
 * serializer state is shared.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;

namespace WellaTia {
    internal static class Json {
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 }; }
        public static object Parse(string text) { return Serializer().DeserializeObject(text); }
        public static Dictionary<string, object> Object(string text) { return Parse(text) as Dictionary<string, object> ?? throw new FormatException("JSON object expected"); }
        public static string Write(object value) { return Serializer().Serialize(value); }
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string key) {
            object v; return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        public static string Str(this Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v as string : null; }
        public static object[] Arr(this Dictionary<string, object> d, string key) {
            // Accepts a value stored either as object[] or as ArrayList, and always hands back an
            // object[].
            object v; if (d == null || !d.TryGetValue(key, out v)) return null; var a = v as object[]; if (a != null) return a;
            var b = v as ArrayList; return b == null ? null : b.ToArray();
        }

        public static bool? Bool(this Dictionary<string, object> d, string key) {
            object v; return d != null && d.TryGetValue(key, out v) && v is bool ? (bool?)v : null;
        }

        public static long? Long(this Dictionary<string, object> d, string key) {
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            switch (v) {
                case int i: return i;
                case long l: return l;
                // A decimal is accepted only when it is a whole number within long range, so 5.0
                // gives 5 while 5.5 gives null.
                case decimal m when m == Math.Floor(m) && m >= long.MinValue && m <= long.MaxValue: return (long)m;
                // A double is accepted only when it is a whole number with magnitude below 9e15,
                // so 1e16 gives null rather than a rounded long.
                case double n when n == Math.Floor(n) && Math.Abs(n) < 9e15: return (long)n;
                default: return null;
            }
        }

        public static double? Num(this Dictionary<string, object> d, string key) {
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            switch (v) { case int i: return i; case long l: return l; case decimal m: return (double)m; case double n: return n; default: return null; }
        }
    }
}
