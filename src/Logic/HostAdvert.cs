using System;

namespace KelvinFights.Logic
{
    // What the lobby records about whether it is joinable, stated so a member's own copy of this
    // mod can tell why nobody they know is in it. A pair of words, so the entry keeps its one
    // reading and a format change is visible in the change rather than in a spec.
    public static class HostAdvert
    {
        /// <summary>
        /// Also the prefix of every per-Kelvin weapon key.
        /// </summary>
        public const string Key = "galteno.kelvinfights";
        const string Everyone = "Everyone", HostOnly = "HostOnly";

        /// <summary>
        /// The version must be one word: a space in it makes three words, which Parse refuses.
        /// </summary>
        public static string Format(string version, bool hostOnly)
            => $"{version} {(hostOnly ? HostOnly : Everyone)}";

        // null for what the lobby does not say, whether nothing of it's is there at all or it
        // is written in words this copy does not use, so a changed mean is asked of everyone
        // rather than read from the writer's guess.
        public static (string version, bool hostOnly)? Parse(string value)
        {
            var words = (value ?? "").Trim().Split(' ');
            // Exactly two words with a non-empty version; a doubled space produces an empty word
            // and is refused.
            if (words.Length != 2 || words[0].Length == 0) return null;
            if (words[1] == HostOnly) return (words[0], true);
            if (words[1] == Everyone) return (words[0], false);
            // An unknown second word reads as nothing said, not as either mode.
            return null;
        }
    }
}
