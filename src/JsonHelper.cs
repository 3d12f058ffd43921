/*
 * Wraps JavaScriptSerializer so that JSON arrives as nested Dictionary<string,object> and object[]
 * values, and provides lenient readers over them. Read, Obj and the typed getters swallow parse
 * errors and type mismatches. They return null, an empty list or a caller-supplied fallback
 * instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

// Façade fine autour de JavaScriptSerializer : les fichiers de configuration et la
// base Data Dragon voyagent en Dictionary<string,object>, avec des accesseurs
// tolérants (une valeur absente, nulle ou du mauvais type est remplacée par un
// défaut, jamais une exception).
internal static class JsonHelper
{
    private static JavaScriptSerializer Ser()
    {
        // A new serializer is built per call, with the length limit raised to Int32.MaxValue so
        // that large documents are not rejected.
        return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 256 };
    }

    public static string Write(object value)
    {
        return Ser().Serialize(value);
    }

    public static object Read(string json)
    {
        try
        {
            return Ser().DeserializeObject(json);
        }
        catch { return null; }
    }

    public static Dictionary<string, object> Obj(string json)
    {
        return Read(json) as Dictionary<string, object>;
    }

    /// <summary>
    /// Takes alternating keys and values, so New("a", 1, "b") gives {a:1}. A trailing unpaired item
    /// is dropped, a repeated key keeps its last value, and a non-string key throws.
    /// </summary>
    public static Dictionary<string, object> New(params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    public static object Get(Dictionary<string, object> d, string key)
    {
        object v;
        return (d != null && key != null && d.TryGetValue(key, out v)) ? v : null;
    }

    public static Dictionary<string, object> GetDictionary(Dictionary<string, object> d, string key)
    {
        return Get(d, key) as Dictionary<string, object>;
    }

    /// <summary>
    /// Deserialized arrays already arrive as object[]. Any other IList is copied into a new array,
    /// and values that are not lists give null.
    /// </summary>
    public static object[] GetArray(Dictionary<string, object> d, string key)
    {
        object v = Get(d, key);
        if (v is object[]) return (object[])v;
        IList l = v as IList;
        if (l == null) return null;
        object[] arr = new object[l.Count];
        l.CopyTo(arr, 0);
        return arr;
    }

    public static string Str(Dictionary<string, object> d, string key)
    {
        object v = Get(d, key);
        // Non-string values are formatted invariantly, so 3.5 becomes "3.5" whatever the machine's
        // culture.
        return v == null ? null : (v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    public static double Num(Dictionary<string, object> d, string key, double fallback = 0)
    {
        object v = Get(d, key);
        // Booleans are excluded so that true never reads as 1. Text that cannot be converted, such
        // as "abc", gives the fallback.
        if (v == null || v is bool) return fallback;
        try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static bool Bool(Dictionary<string, object> d, string key, bool fallback)
    {
        object v = Get(d, key);
        if (v is bool) return (bool)v;
        string s = v as string;
        // Only a real bool or a string counts. "TRUE" gives true, while any other string, such as
        // "yes", gives false rather than the fallback; numbers give the fallback.
        return s == null ? fallback : s.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public static List<object> List(Dictionary<string, object> d, string key)
    {
        object[] a = GetArray(d, key);
        // Never returns null, so callers can enumerate the result directly.
        return a == null ? new List<object>() : a.ToList();
    }
}
