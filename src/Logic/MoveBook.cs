/*
 * Builds Move objects from a JSON document whose root holds a "moves" array. Each element must
 * carry id, styles, kind and impact_times, or GetProperty throws; direction and limb fall back to
 * "" through Text, and reach_m falls back to 0 unless it is a number. Kind names go through
 * ParseName, which drops underscores and matches case-insensitively, so "quick_jab" finds
 * QuickJab.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KelvinFights.Logic
{
    /// <summary>Reads a JSON move library.</summary>
    public static class MoveBook
    {
        public static List<Move> Parse(string json)
        {
            // The document is disposed when Parse returns, so every value is copied out as a
            // string or float before then.
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var moves = new List<Move>();
            foreach (var element in document.RootElement.GetProperty("moves").EnumerateArray())
            {
                // An unknown kind or a non-numeric impact time throws, which fails the whole parse
                // instead of skipping the move.
                moves.Add(new Move
                {
                    Id = element.GetProperty("id").GetString() ?? "",
                    Styles = element.GetProperty("styles").EnumerateArray()
                        .Select(s => s.GetString() ?? "").ToArray(),
                    Kind = ParseName<MoveKind>(element.GetProperty("kind").GetString()),
                    Direction = Text(element, "direction"),
                    Limb = Text(element, "limb"),
                    ImpactTimes = element.GetProperty("impact_times").EnumerateArray()
                        .Select(t => t.GetSingle()).ToArray(),
                    Reach = element.TryGetProperty("reach_m", out var r) &&
                        r.ValueKind == System.Text.Json.JsonValueKind.Number ? r.GetSingle() : 0,
                });
            }
            return moves;
        }

        /// <summary>
        /// A string member a move may leave out, "" when it is missing or not a string.
        /// </summary>
        private static string Text(System.Text.Json.JsonElement element, string name) =>
            element.TryGetProperty(name, out var text) &&
            text.ValueKind == System.Text.Json.JsonValueKind.String
                ? text.GetString() ?? "" : "";

        /// <summary>"quick_jab" reads as <c>QuickJab</c>.</summary>
        public static T ParseName<T>(string name) where T : struct, Enum =>
            Enum.TryParse((name ?? "").Replace("_", ""), ignoreCase: true, out T value)
                ? value
                : throw new FormatException($"Unknown {typeof(T).Name} '{name}'");
    }
}
