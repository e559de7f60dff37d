/*
 * Reads text such as "a:1, b_c:0.5" into weights keyed by an enum, resolving each name through
 * MoveBook.ParseName; empty text gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KelvinFights.Logic
{
    public static class WeightList
    {
        public static Dictionary<T, float> Parse<T>(string text) where T : struct, Enum
        {
            var parsed = new Dictionary<T, float>();
            foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(':');
                // A pair without exactly one colon, or a weight that is negative or not a number,
                // throws.
                if (pair.Length != 2 ||
                    !float.TryParse(pair[1].Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float w) || w < 0)
                    throw new FormatException($"'{part.Trim()}' is not name:weight");
                // A repeated name keeps its last weight.
                parsed[MoveBook.ParseName<T>(pair[0].Trim())] = w;
            }
            return parsed;
        }
    }
}
