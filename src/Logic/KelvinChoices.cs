using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace KelvinFights.Logic
{
    // What a Kelvin kept each style's move set in its custody: the one its own clips first belonged
    // to (style -> game id, kept by the host), and the styles with the game's own Neck feed. Every
    // line is `gameId kelvinId style`, with `gameId kelvinId neck=1|0` as the feed; a line this mod
    // does not want back is kept as it was found, so a save moved between builds is not shortened
    // where it was not meant to be.
    public class KelvinChoices
    {
        readonly string _path;
        readonly Dictionary<(string game, int kelvin), string> _styles = new Dictionary<(string, int), string>();
        readonly Dictionary<(string game, int kelvin, string key), string> _values = new Dictionary<(string, int, string), string>();

        /// <summary>
        /// Kept verbatim and written back after the parsed lines on every save.
        /// </summary>
        public List<string> BadLines { get; } = new List<string>();

        public KelvinChoices(string path)
        {
            _path = path;
            // A missing file starts empty; the first save creates it.
            if (!File.Exists(path)) return;
            // Lines are trimmed and blanks dropped, so a save does not keep blank lines.
            foreach (var raw in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var words = raw.Split(' ');
                // Only three-word lines can hold a key=value.
                var eq = words.Length == 3 ? words[2].IndexOf('=') : -1;
                if (words.Length == 3 && int.TryParse(words[1], out var kelvin))
                {
                    // "g 3 neck=1" stores key "neck" with value "1"; the value may itself contain
                    // '='. A word starting with '=' is a bad line. A word with no '=' is a style.
                    // A later duplicate overwrites an earlier one.
                    if (eq > 0) _values[(words[0], kelvin, words[2].Substring(0, eq))] = words[2].Substring(eq + 1);
                    else if (eq < 0) _styles[(words[0], kelvin)] = words[2];
                    else BadLines.Add(raw);
                }
                else BadLines.Add(raw);
            }
        }

        public string StyleOf(string gameId, int kelvinId)
            => _styles.TryGetValue((gameId, kelvinId), out var s) ? s : null;

        public void SetStyle(string gameId, int kelvinId, string style)
        {
            _styles[(gameId, kelvinId)] = style;
            Save();
        }

        // Whether anything at all was kept against this game: a Kelvin with choices but nothing
        // else found is a save owned by another game, and is asked about before anything is built.
        public bool HasAny(string gameId)
            => _styles.Keys.Any(k => k.game == gameId) || _values.Keys.Any(k => k.game == gameId);

        // What a character saved against one game's id answers to under another's: the same
        // character told over under a new id, so what was kept about it should not be learnt
        // again from nothing. A key that already has a saved answer against the new id is its own,
        // as is one that is not the same character's bone at all, so reloading an answer never
        // becomes writing one: the new id's untouched file is what has to stay untouched. Saved
        // straight away, unless there was nothing of that character under the old id.
        public int Adopt(string from, string to)
        {
            int n = 0;
            foreach (var pair in _styles.Where(p => p.Key.game == from).ToList())
                if (!_styles.ContainsKey((to, pair.Key.kelvin))) { _styles[(to, pair.Key.kelvin)] = pair.Value; n++; }
            foreach (var pair in _values.Where(p => p.Key.game == from).ToList())
                if (!_values.ContainsKey((to, pair.Key.kelvin, pair.Key.key)))
                    { _values[(to, pair.Key.kelvin, pair.Key.key)] = pair.Value; n++; }
            // Only written when something was copied.
            if (n > 0) Save();
            return n;
        }

        // Whether this game's own sheet already holds this value for some key, so none of the
        // rig's own bone names - which every fighter shares, tail included - can be mistaken for
        // one fighter's own mapping, and never written out under what this side reads.
        public bool HasValue(string gameId, string key, string value)
            => _values.Any(p => p.Key.game == gameId && p.Key.key == key && p.Value == value);

        public string ValueOf(string gameId, int kelvinId, string key)
            => _values.TryGetValue((gameId, kelvinId, key), out var v) ? v : null;

        public void SetValue(string gameId, int kelvinId, string key, string value)
        {
            // Null removes the key rather than storing an empty value.
            if (value == null) _values.Remove((gameId, kelvinId, key));
            else _values[(gameId, kelvinId, key)] = value;
            Save();
        }

        void Save()
        {
            // Written beside the file and moved over it, so a failed write leaves the old file whole.
            var tmp = _path + ".tmp";
            // Rewritten as styles, then values, then bad lines, so the file's original line order
            // is not kept.
            File.WriteAllLines(tmp,
                _styles.Select(p => $"{p.Key.game} {p.Key.kelvin} {p.Value}")
                    .Concat(_values.Select(p => $"{p.Key.game} {p.Key.kelvin} {p.Key.key}={p.Value}"))
                    .Concat(BadLines));
            // Overwriting replaces the old file in one step once the temporary file is complete.
            File.Move(tmp, _path, overwrite: true);
        }
    }
}
