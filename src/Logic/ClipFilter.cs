/*
 * Turns a comma-separated word list into trimmed, non-empty words, and marks a clip as combat when
 * its name contains any of those words, ignoring case. An empty word list marks nothing as combat.
 */
using System;
using System.Linq;

namespace KelvinFights.Logic
{
    // Tells combat clips from the rest by words found in their names.
    public static class ClipFilter
    {
        public static string[] ParseWords(string commaSeparated) =>
            commaSeparated.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).ToArray();

        public static bool IsCombat(string clipName, string[] words) =>
            words.Any(w => clipName.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Throws unless " punch, kick ,," yields exactly two words and the case-insensitive match
        /// both accepts and rejects its sample names.
        /// </summary>
        public static void SelfCheck()
        {
            var words = ParseWords(" punch, kick ,,");
            if (words.Length != 2 || !IsCombat("Cannibal_PUNCH_left", words) || IsCombat("idle_walk", words))
                throw new InvalidOperationException("ClipFilter is wrong.");
        }
    }
}
