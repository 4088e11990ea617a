// Stand-in for BepInEx.Configuration.TomlTypeConverter and KeyboardShortcut (BepInEx mod loader): the text forms of setting values in .cfg files ("F + LeftAlt" for shortcuts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }

        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static partial class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> TypeConverters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (obj, type) => Escape((string)obj),
                ConvertToObject = (str, type) =>
                {
                    // Quoted values are taken without their quotes, as older files wrote them.
                    if (str.Length >= 2 && str[0] == '"' && str[str.Length - 1] == '"')
                        str = str.Substring(1, str.Length - 2);
                    // Unlike BepInEx, which returns a value that looks like a Windows path with
                    // unescaped backslashes (such as D:\test) unchanged, this stub always
                    // unescapes, so a stored C:\new comes back with a newline in place of \n.
                    return Unescape(str);
                },
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (obj, type) => obj.ToString().ToLowerInvariant(),
                ConvertToObject = (str, type) => bool.Parse(str),
            },
            [typeof(byte)] = Number(s => byte.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(sbyte)] = Number(s => sbyte.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(short)] = Number(s => short.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(ushort)] = Number(s => ushort.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(int)] = Number(s => int.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(uint)] = Number(s => uint.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(long)] = Number(s => long.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(ulong)] = Number(s => ulong.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(float)] = Number(s => float.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(double)] = Number(s => double.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(decimal)] = Number(s => decimal.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(Enum)] = new TypeConverter
            {
                ConvertToString = (obj, type) => obj.ToString(),
                ConvertToObject = (str, type) => Enum.Parse(type, str, true),
            },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (obj, type) => ((KeyboardShortcut)obj).Serialize(),
                ConvertToObject = (str, type) => KeyboardShortcut.Deserialize(str),
            },
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (obj, type) => ColorUtility.ToHtmlStringRGBA((Color)obj),
                ConvertToObject = (str, type) =>
                {
                    if (!ColorUtility.TryParseHtmlString("#" + str.Trim('#', ' '), out Color c))
                        throw new FormatException("Invalid color string, expected hex #RRGGBBAA");
                    return c;
                },
            },
            [typeof(Vector2)] = Floats(v => new[] { ((Vector2)v).x, ((Vector2)v).y }, new[] { "x", "y" }, f => new Vector2(f[0], f[1])),
            [typeof(Vector3)] = Floats(v => new[] { ((Vector3)v).x, ((Vector3)v).y, ((Vector3)v).z }, new[] { "x", "y", "z" }, f => new Vector3(f[0], f[1], f[2])),
            [typeof(Vector4)] = Floats(v => new[] { ((Vector4)v).x, ((Vector4)v).y, ((Vector4)v).z, ((Vector4)v).w }, new[] { "x", "y", "z", "w" }, f => new Vector4(f[0], f[1], f[2], f[3])),
            [typeof(Quaternion)] = Floats(v => new[] { ((Quaternion)v).x, ((Quaternion)v).y, ((Quaternion)v).z, ((Quaternion)v).w }, new[] { "x", "y", "z", "w" }, f => new Quaternion(f[0], f[1], f[2], f[3])),
        };

        static TypeConverter Number(Func<string, object> parse) => new TypeConverter
        {
            ConvertToString = (obj, type) => ((IFormattable)obj).ToString(null, NumberFormatInfo.InvariantInfo),
            ConvertToObject = (str, type) => parse(str),
        };

        /// <summary>Structs of floats are written as {"x":1,"y":2}.</summary>
        static TypeConverter Floats(Func<object, float[]> parts, string[] names, Func<float[], object> build) => new TypeConverter
        {
            ConvertToString = (obj, type) =>
            {
                float[] values = parts(obj);
                var sb = new StringBuilder("{");
                for (int i = 0; i < names.Length; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    sb.Append('"').Append(names[i]).Append("\":").Append(values[i].ToString(NumberFormatInfo.InvariantInfo));
                }
                return sb.Append('}').ToString();
            },
            ConvertToObject = (str, type) =>
            {
                float[] values = new float[names.Length];
                string body = str.Trim().TrimStart('{').TrimEnd('}');
                foreach (string pair in body.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split(new[] { ':' }, 2);
                    if (kv.Length != 2)
                        throw new FormatException("Invalid value: " + str);
                    int index = Array.IndexOf(names, kv[0].Trim().Trim('"'));
                    if (index >= 0)
                        values[index] = float.Parse(kv[1].Trim(), NumberFormatInfo.InvariantInfo);
                }
                return build(values);
            },
        };

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null)
                throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum)
                return TypeConverters[typeof(Enum)];
            TypeConverters.TryGetValue(valueType, out TypeConverter result);
            return result;
        }

        public static IEnumerable<Type> GetSupportedTypes() => TypeConverters.Keys;

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType);
            if (conv == null)
                throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType);
            if (conv == null)
                throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value, valueType);
        }

        static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return string.Empty;
            var stringBuilder = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': stringBuilder.Append(@"\0"); break;
                    case '\a': stringBuilder.Append(@"\a"); break;
                    case '\b': stringBuilder.Append(@"\b"); break;
                    case '\t': stringBuilder.Append(@"\t"); break;
                    case '\n': stringBuilder.Append(@"\n"); break;
                    case '\v': stringBuilder.Append(@"\v"); break;
                    case '\f': stringBuilder.Append(@"\f"); break;
                    case '\r': stringBuilder.Append(@"\r"); break;
                    case '\'': stringBuilder.Append(@"\'"); break;
                    case '\\': stringBuilder.Append(@"\\"); break;
                    case '\"': stringBuilder.Append(@"\"""); break;
                    default: stringBuilder.Append(c); break;
                }
            }
            return stringBuilder.ToString();
        }

        static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return txt;
            var stringBuilder = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length;)
            {
                int num = txt.IndexOf('\\', i);
                if (num < 0 || num == txt.Length - 1)
                    num = txt.Length;
                stringBuilder.Append(txt, i, num - i);
                if (num >= txt.Length)
                    break;
                char c = txt[num + 1];
                switch (c)
                {
                    case '0': stringBuilder.Append('\0'); break;
                    case 'a': stringBuilder.Append('\a'); break;
                    case 'b': stringBuilder.Append('\b'); break;
                    case 't': stringBuilder.Append('\t'); break;
                    case 'n': stringBuilder.Append('\n'); break;
                    case 'v': stringBuilder.Append('\v'); break;
                    case 'f': stringBuilder.Append('\f'); break;
                    case 'r': stringBuilder.Append('\r'); break;
                    case '\'': stringBuilder.Append('\''); break;
                    case '\"': stringBuilder.Append('\"'); break;
                    case '\\': stringBuilder.Append('\\'); break;
                    default: stringBuilder.Append('\\').Append(c); break;
                }
                i = num + 2;
            }
            return stringBuilder.ToString();
        }
    }

    /// <summary>A main key with optional modifier keys. Text form: "F + LeftAlt" (main key first).</summary>
    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers != null && modifiers.Any())
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
        }

        KeyboardShortcut(KeyCode[] keys)
        {
            _allKeys = SanitizeKeys(keys);
        }

        static KeyCode[] SanitizeKeys(params KeyCode[] keys)
        {
            if (keys == null || keys.Length == 0 || keys[0] == KeyCode.None)
                return new[] { KeyCode.None };
            return new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(x => x != keys[0]).OrderBy(x => (int)x)).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return new KeyboardShortcut(parts);
            }
            catch (SystemException ex)
            {
                Logging.Logger.Log(Logging.LogLevel.Error, "Failed to read keybind from settings: " + ex.Message);
                return Empty;
            }
        }

        public string Serialize()
        {
            if (_allKeys == null)
                return KeyCode.None.ToString();
            return string.Join(" + ", _allKeys.Select(x => x.ToString()).ToArray());
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
                return "Not set";
            return string.Join(" + ", _allKeys.Select(c => c.ToString()).ToArray());
        }

        public override bool Equals(object obj)
            => obj is KeyboardShortcut shortcut && MainKey == shortcut.MainKey && Modifiers.SequenceEqual(shortcut.Modifiers);

        public override int GetHashCode()
        {
            if (MainKey == KeyCode.None)
                return 0;
            return _allKeys.Aggregate(_allKeys.Length, (current, item) => unchecked(current * 31 + (int)item));
        }
    }
}
