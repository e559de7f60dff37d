// Stand-in for Unity's Localization package (UnityEngine.Localization, UnityEngine.Localization.Settings):
// the game runs in English here.
namespace UnityEngine.Localization
{
    /// <summary>Names a language by its code.</summary>
    public struct LocaleIdentifier
    {
        /// <summary>Names the language with code <paramref name="code"/>.</summary>
        public LocaleIdentifier(string code) { Code = code; }

        /// <summary>The language code, e.g. "en".</summary>
        public string Code { get; }
    }

    /// <summary>A language the game can show.</summary>
    public class Locale : ScriptableObject
    {
        /// <summary>Makes the locale of <paramref name="identifier"/>.</summary>
        public Locale(LocaleIdentifier identifier) { Identifier = identifier; }

        /// <summary>Which language it is.</summary>
        public LocaleIdentifier Identifier { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>The game's localization settings.</summary>
    public static class LocalizationSettings
    {
        /// <summary>The language the game shows: English.</summary>
        public static Locale SelectedLocale { get; } = new Locale(new LocaleIdentifier("en"));
    }
}
