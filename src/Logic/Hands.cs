using System;
using System.Collections.Generic;

namespace KelvinFights.Logic
{
    // What each Kelvin is holding out for handing back. Pure so the accounting the play sim
    // checks is the accounting that ships.
    public sealed class Hands
    {
        /// <summary>
        /// Reported for any Kelvin with nothing on record.
        /// </summary>
        public const int Nothing = -1;

        public int Held(long kelvin) => _held.TryGetValue(kelvin, out var item) ? item : Nothing;

        // Returns what was already out, so doubling up on a request puts nothing away.
        public int Give(long kelvin, int item)
        {
            // Give returns what was held before this call, or Nothing.
            int previous = Held(kelvin);
            _held[kelvin] = item;
            return previous;
        }

        // Only the item this mod put there is ever put away: anything else arriving in their
        // hand is theirs, and is left where it came to rest for whoever owns it.
        public bool TakeBack(long kelvin, int item)
        {
            // A different item on record leaves the record untouched.
            if (Held(kelvin) != item) return false;
            return _held.Remove(kelvin);
        }

        /// <summary>
        /// Drops the record whatever item it held.
        /// </summary>
        public void Forget(long kelvin) => _held.Remove(kelvin);

        // Whether this give bag page is one of Kelvin's, that is any page but Virginia's, so his
        // pages are found by name rather than by a written-down ID of the game's.
        public static bool IsKelvinPage(string category) => !category.StartsWith("Virginia", StringComparison.Ordinal);

        readonly Dictionary<long, int> _held = new Dictionary<long, int>();
    }
}
