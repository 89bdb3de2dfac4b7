/*
 * Parses JSON text into dictionaries, lists and primitives through JavaScriptSerializer, and
 * writes values back out with its own serializer that keeps key order and can indent. Parse
 * failures and a root that is not an object become UpdateException. Typed getters read fields from
 * the parsed dictionaries and return null or a fallback for missing keys. OrderedJsonObject is the
 * writable counterpart of a dictionary: a list of key/value pairs that Write emits in insertion
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Объект JSON, поля которого пишутся в порядке добавления (журнал, installed.json).
    /// </summary>
    public sealed class OrderedJsonObject : List<KeyValuePair<string, object>>
    {
        public void Add(string key, object value)
        {
            // Duplicate keys are not checked; each pair added is written out as its own member.
            Add(new KeyValuePair<string, object>(key, value));
        }
    }

    /// <summary>
    /// JSON обновлений: разбор — JavaScriptSerializer из .NET Framework, запись — своя,
    /// с отступами и в заданном порядке полей.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Объекты — Dictionary&lt;string, object&gt;, массивы — List&lt;object&gt;, числа — int, long или decimal.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            object value;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The default limit of 2 M characters is below the 16 MB a manifest may take.
                serializer.MaxJsonLength = int.MaxValue;
                value = serializer.DeserializeObject(text ?? string.Empty);
            }
            catch (Exception ex)
            {
                throw new UpdateException("Неверный JSON: " + ex.Message, ex);
            }
            // Lists converts arrays throughout the tree, so callers see only List<object>; a root
            // that is an array, string or number fails the cast and is rejected below.
            Dictionary<string, object> root = Lists(value) as Dictionary<string, object>;
            if (root == null) throw new UpdateException("Неверный JSON: ожидался объект");
            return root;
        }

        /// <summary>JavaScriptSerializer отдаёт массивы как object[]; здесь они становятся List&lt;object&gt;.</summary>
        private static object Lists(object value)
        {
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                // The keys are copied first because assigning into the dictionary while
                // enumerating its own Keys would invalidate the enumerator.
                foreach (string key in new List<string>(map.Keys)) map[key] = Lists(map[key]);
                return map;
            }
            object[] array = value as object[];
            if (array == null) return value;
            List<object> list = new List<object>(array.Length);
            foreach (object item in array) list.Add(Lists(item));
            return list;
        }

        /// <summary>Строка по ключу; null, если ключа нет или там не строка.</summary>
        public static string GetString(Dictionary<string, object> obj, string key)
        {
            object value;
            // A present key that holds a number, list or null still yields null, so callers cannot
            // tell a missing key from a wrong type.
            return obj != null && obj.TryGetValue(key, out value) ? value as string : null;
        }

        public static List<object> GetArray(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value as List<object> : null;
        }

        /// <summary>Целое по ключу; fallback, если ключа нет. Дробное или не число — UpdateException.</summary>
        public static long GetLong(Dictionary<string, object> obj, string key, long fallback)
        {
            object value;
            // An explicit JSON null is treated like a missing key.
            if (obj == null || !obj.TryGetValue(key, out value) || value == null) return fallback;
            // A fraction, or a number that arrived as decimal, falls through to the exception.
            if (value is int || value is long) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            throw new UpdateException("Неверное число в поле " + key);
        }

        public static string Write(object value, bool indented)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value, indented, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value, bool indented, int depth)
        {
            if (value == null) { sb.Append("null"); return; }
            // The order of checks matters: a string is IEnumerable<char> and would otherwise be
            // written as an array of characters, and dictionaries are IEnumerable too, so objects
            // are tested before plain sequences.
            string s = value as string;
            if (s != null) { WriteString(sb, s); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            // Both Dictionary<string, object> and OrderedJsonObject match here.
            IEnumerable<KeyValuePair<string, object>> obj = value as IEnumerable<KeyValuePair<string, object>>;
            if (obj != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> pair in obj)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    WriteString(sb, pair.Key);
                    sb.Append(indented ? ": " : ":");
                    Write(sb, pair.Value, indented, depth + 1);
                }
                // An empty object gets no line break, so it is written as {} even when indented;
                // the same holds for [] below.
                if (!first) NewLine(sb, indented, depth);
                sb.Append('}');
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    Write(sb, item, indented, depth + 1);
                }
                if (!first) NewLine(sb, indented, depth);
                sb.Append(']');
                return;
            }
            IFormattable number = value as IFormattable;
            if (number == null) throw new ArgumentException("JSON: не поддерживается " + value.GetType());
            // Numbers use the invariant culture, so 12.5m is written as 12.5 and not 12,5 under a
            // Russian locale.
            sb.Append(number.ToString(null, CultureInfo.InvariantCulture));
        }

        private static void NewLine(StringBuilder sb, bool indented, int depth)
        {
            // Indentation is two spaces per level: indented {"a":1} comes out as {, a newline, two
            // spaces, "a": 1, a newline, then }.
            if (indented) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
