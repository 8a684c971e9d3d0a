/*
 * Reads and writes JSON text as plain .NET values: objects become Dictionary<string, object>,
 * arrays List<object>, numbers double, and strings, bools and null keep their own types. Parse
 * runs a recursive descent over one string, and every reader moves a shared index passed by ref.
 * Whitespace is skipped before each token, so it may appear between any two tokens. Write walks a
 * value tree recursively into one StringBuilder. Str and List read typed members of a parsed
 * object without casts or null checks at the call site.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Syteto.Pat
{
    public static class Json
    {
        public static object Parse(string text)
        {
            int i = 0;
            object value = Read(text, ref i);
            Skip(text, ref i);
            // Only whitespace may follow the value; for "1 2", Read stops at 1, Skip moves i to 2,
            // and 2 != 3, so this throws.
            if (i != text.Length) throw new FormatException("unexpected text after JSON");
            return value;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; any other character ends the skip
        /// and is judged by the caller.
        /// </summary>
        private static void Skip(string s, ref int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++; }

        private static object Read(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON ends early");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> o = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // Checked before the loop because the loop always expects a key, so "{}" parses
                // but a trailing comma, as in {"a":1,}, fails with "expected a key".
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("expected a key");
                    string key = ReadString(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("expected ':'");
                    i++;
                    // A repeated key overwrites the earlier value, so {"a":1,"a":2} yields a = 2.
                    o[key] = Read(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw new FormatException("expected ',' or '}'");
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Read(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    throw new FormatException("expected ',' or ']'");
                }
            }
            if (c == '"') return ReadString(s, ref i);
            // The literals match case-sensitively and ordinally, so "True" is not read as a
            // literal and ends in the number branch's error.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (start == i) throw new FormatException("unexpected character in JSON");
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string s, ref int i, string w) { if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false; i += w.Length; return true; }

        /// <summary>
        /// Called with i on the opening quote; returns with i just past the closing quote.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                // A backslash as the last character leaves the loop and reaches the "unterminated
                // string" error.
                if (i >= s.Length) break;
                switch (s[i++])
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("bad \\u escape");
                        // Exactly four hex digits make one UTF-16 char, so a surrogate pair
                        // arrives as two escapes that rejoin in the builder; non-hex digits make
                        // int.Parse throw.
                        b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Any other escaped character, such as \" \\ or \/, is appended as itself.
                    default: b.Append(s[i - 1]); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        /// <summary>Write a JSON value — Dictionary of string keys (insertion-ordered), List of objects, string, double/integer, bool, null.</summary>
        public static string Write(object value) { StringBuilder b = new StringBuilder(); Write(b, value); return b.ToString(); }

        /// <summary>
        /// The order of the type tests matters: a string is also IEnumerable and a dictionary is
        /// too, so both are tested before the general sequence branch.
        /// </summary>
        private static void Write(StringBuilder b, object v)
        {
            if (v == null) { b.Append("null"); return; }
            if (v is bool flag) { b.Append(flag ? "true" : "false"); return; }
            if (v is string s) { WriteString(b, s); return; }
            if (v is int i) { b.Append(i.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is long l) { b.Append(l.ToString(CultureInfo.InvariantCulture)); return; }
            // The "R" format round-trips, so Parse reads back the same double, for example 0.1 is
            // written as 0.1.
            if (v is double d) { b.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is IDictionary<string, object> o)
            {
                b.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in o)
                {
                    if (!first) b.Append(',');
                    first = false;
                    WriteString(b, kv.Key);
                    b.Append(':');
                    Write(b, kv.Value);
                }
                b.Append('}');
                return;
            }
            if (v is System.Collections.IEnumerable e)
            {
                b.Append('[');
                bool first = true;
                foreach (object item in e)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Write(b, item);
                }
                b.Append(']');
                return;
            }
            // Other values, such as a decimal 1.5m or a float, are written as JSON strings, here
            // "1.5" in quotes.
            WriteString(b, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        // U+2028 and U+2029 are `\u`-escaped as well, so the output is also valid inside JavaScript source
        private static void WriteString(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default: if (c < 0x20 || c == 0x2028 || c == 0x2029) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c); break;
                }
            }
            b.Append('"');
        }

        /// <summary>
        /// Gives null when the object is null, the key is absent or the value is not a string; a
        /// number 5.0 under the key also gives null.
        /// </summary>
        public static string Str(this IDictionary<string, object> o, string key) { return o != null && o.TryGetValue(key, out object v) && v is string s ? s : null; }
        /// <summary>
        /// Gives a new empty list rather than null, so callers can iterate directly; items added to
        /// that empty list are not stored in the object.
        /// </summary>
        public static List<object> List(this IDictionary<string, object> o, string key) { return o != null && o.TryGetValue(key, out object v) && v is List<object> list ? list : new List<object>(); }
    }
}
