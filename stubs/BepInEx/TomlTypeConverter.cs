// Stand-in for BepInEx's value converter (BepInEx.Configuration): the text a setting's value is written as in the
// .cfg file and read back from, for the types the plug-in binds (string, bool, int, float, enums).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Turns setting values into file text and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>The file text of <paramref name="value"/>, a value of <paramref name="valueType"/>.</summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value);
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(float))
            {
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            throw new InvalidOperationException($"Settings of type {valueType.Name} are not supported");
        }

        /// <summary>The value of <paramref name="valueType"/> that the file text <paramref name="value"/> stands for.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType == typeof(int))
            {
                return int.Parse(value, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, CultureInfo.InvariantCulture);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            throw new InvalidOperationException($"Settings of type {valueType.Name} are not supported");
        }

        // A value is one line of the file, so line breaks, tabs and the escaping backslash itself
        // are written as backslash sequences.
        private static string Escape(string text)
            => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    char? escaped = next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '\\' => '\\', _ => null };
                    if (escaped != null)
                    {
                        plain.Append(escaped.Value);
                        i++;
                        continue;
                    }
                }
                plain.Append(c);
            }
            return plain.ToString();
        }
    }
}
