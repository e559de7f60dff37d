using System;
using System.Collections.Generic;
using KelvinFights.Logic;

namespace KelvinFights;

/// <summary>
/// The texts the mod shows: the Fight page, its styles, the hand-back entry and the
/// confirmations. A text of the user's own (the Texts setting) wins over the game's language.
/// </summary>
internal static class Texts
{
    /// <summary>
    /// The texts per language code; a language missing here, or a key missing in it, falls back
    /// on English. "message" takes the picked entry's text as {0}; "versions" the host's version
    /// as {0} and this copy's as {1}.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> ByLanguage = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["fight"] = "Fight",
            ["handback"] = "Hand back the weapon",
            ["message"] = "{0}",
            ["versions"] = "The host runs KelvinFights {0}, you run {1}: the Fight page follows the host",
            ["none"] = "Don't fight",
            ["brawler"] = "Brawler",
            ["boxing"] = "Boxing",
            ["karate"] = "Karate",
            ["kickboxing"] = "Kickboxing",
            ["taekwondo"] = "Taekwondo",
            ["wrestling"] = "Wrestling",
            ["cannibal"] = "Like a cannibal",
            ["muaythai"] = "Muay Thai",
            ["wingchun"] = "Wing Chun",
            ["mma"] = "MMA",
            ["capoeira"] = "Capoeira",
        },
    };

    /// <summary>The keys a text can be given for, in the order the Texts setting lists them.</summary>
    internal static IEnumerable<string> Keys => ByLanguage["en"].Keys;

    /// <summary>
    /// Throws when a style of Styles.All, or a key the code asks for, has no English text, so a
    /// new style cannot reach the notepad without a label.
    /// </summary>
    internal static void SelfCheck()
    {
        var english = ByLanguage["en"];
        foreach (string key in Styles.All)
            if (!english.ContainsKey(key))
                throw new InvalidOperationException($"Texts has no text for the style '{key}'.");
        foreach (string key in new[] { "fight", "handback", "message", "versions" })
            if (!english.ContainsKey(key))
                throw new InvalidOperationException($"Texts has no text for '{key}'.");
    }

    /// <summary>
    /// Reads "key=text; key=text". An unknown key or a part without '=' throws, so the setting
    /// falls back on its default (no texts of the user's own).
    /// </summary>
    internal static Dictionary<string, string> ParseCustom(string text)
    {
        var custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (text ?? "").Split(';'))
        {
            if (part.Trim().Length == 0) continue;
            int equals = part.IndexOf('=');
            string key = equals > 0 ? part.Substring(0, equals).Trim() : "";
            if (!ByLanguage["en"].ContainsKey(key))
                throw new FormatException($"'{part.Trim()}' is not key=text with a key of: {string.Join(", ", Keys)}");
            custom[key] = part.Substring(equals + 1).Trim();
        }
        return custom;
    }

    /// <summary>
    /// The user's text for the key, else the language's (a code such as "en" or "de-DE" is tried
    /// whole, then by its first part), else English, else the key itself: never null.
    /// </summary>
    internal static string Get(string locale, string key, Dictionary<string, string> custom)
    {
        if (custom != null && custom.TryGetValue(key, out string own)) return own;
        string code = locale ?? "en";
        if (!ByLanguage.TryGetValue(code, out var texts) && !ByLanguage.TryGetValue(code.Split('-')[0], out texts))
            texts = ByLanguage["en"];
        if (texts.TryGetValue(key, out string text) || ByLanguage["en"].TryGetValue(key, out text)) return text;
        return key;
    }
}
