// A stand-in for Unity's JsonUtility, following its rules: public and [SerializeField] fields of
// serializable classes, no properties; enums as numbers; missing keys keep the initializer's value;
// malformed text throws ArgumentException; ToJson is compact unless asked to indent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// GetFields does not return private fields declared in base classes, so a base class's
        /// private [SerializeField] fields are skipped here, unlike Unity, which serializes them.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))));

        static bool Serializable(Type t) => t.IsDefined(typeof(SerializableAttribute)) && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray;

        static object Create(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } c ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                var target = Create(type);
                Fill(target, doc.RootElement);
                return target;
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            catch (Exception e) when (e is InvalidOperationException or FormatException or OverflowException) { throw new ArgumentException("JSON value error: " + e.Message, e); }
        }

        static void Fill(object target, JsonElement e)
        {
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v) && Supported(f.FieldType))
                    f.SetValue(target, Read(v, f.FieldType));
        }

        /// <summary>
        /// Arrays and lists may nest here (int[][], List&lt;List&lt;int&gt;&gt;), whereas Unity's
        /// serializer skips such fields.
        /// </summary>
        static bool Supported(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || (t.IsArray && Supported(t.GetElementType())) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Supported(t.GetGenericArguments()[0])) || Serializable(t);

        static object Read(JsonElement v, Type t)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.Null ? null : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (t.IsEnum) return Enum.ToObject(t, (long)Number(v));
            if (t.IsPrimitive) return Convert.ChangeType(t == typeof(float) || t == typeof(double) ? Number(v) : Math.Truncate(Number(v)), t, CultureInfo.InvariantCulture);
            if (t.IsArray || t.IsGenericType)
            {
                var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                if (v.ValueKind == JsonValueKind.Array) foreach (var x in v.EnumerateArray()) list.Add(Read(x, item));
                if (!t.IsArray) return list;
                var array = Array.CreateInstance(item, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            if (v.ValueKind != JsonValueKind.Object) return null;
            var o = Create(t);
            Fill(o, v);
            return o;
        }

        static double Number(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.True => 1,
            JsonValueKind.False or JsonValueKind.Null => 0,
            JsonValueKind.String => double.Parse(v.GetString(), CultureInfo.InvariantCulture),
            _ => throw new FormatException("Number expected.")
        };

        public static string ToJson(object o) => ToJson(o, false);

        public static string ToJson(object o, bool prettyPrint)
        {
            if (o == null) return "";
            var s = new StringBuilder();
            Write(s, o, o.GetType(), prettyPrint, 0);
            return s.ToString();
        }

        static void Write(StringBuilder s, object o, Type t, bool pretty, int depth)
        {
            string Indent(int d) => pretty ? "\n" + new string(' ', 4 * d) : "";
            if (t == typeof(string)) { Quote(s, (string)o ?? ""); return; }
            if (t == typeof(bool)) { s.Append((bool)o ? "true" : "false"); return; }
            if (t.IsEnum) { s.Append(Convert.ToInt64(o, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { s.Append(((float)o).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { s.Append(((double)o).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { s.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return; }
            if (t.IsArray || t.IsGenericType)
            {
                var item = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = ((IEnumerable)o)?.Cast<object>().ToList() ?? new List<object>();
                s.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) s.Append(',');
                    s.Append(Indent(depth + 1));
                    Write(s, items[i] ?? Create(item), item, pretty, depth + 1);
                }
                if (items.Count > 0) s.Append(Indent(depth));
                s.Append(']');
                return;
            }
            o ??= Create(t);
            s.Append('{');
            bool first = true;
            foreach (var f in Fields(t).Where(f => Supported(f.FieldType)))
            {
                if (!first) s.Append(',');
                first = false;
                s.Append(Indent(depth + 1));
                Quote(s, f.Name);
                s.Append(pretty ? ": " : ":");
                Write(s, f.GetValue(o), f.FieldType, pretty, depth + 1);
            }
            if (!first) s.Append(Indent(depth));
            s.Append('}');
        }

        static void Quote(StringBuilder s, string text)
        {
            s.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': s.Append("\\\""); break;
                    case '\\': s.Append("\\\\"); break;
                    case '\n': s.Append("\\n"); break;
                    case '\r': s.Append("\\r"); break;
                    case '\t': s.Append("\\t"); break;
                    default:
                        if (c < 0x20) s.Append("\\u").Append(((int)c).ToString("x4"));
                        else s.Append(c);
                        break;
                }
            }
            s.Append('"');
        }
    }
}
