/*
 * Parses a placement table, one item per line, into BagPlace records. Lines that fail the checks
 * are added to the caller's bad list instead of throwing, so one broken line never drops the rest.
 * Each accepted line gives an item id, a page token, a position, a quaternion and a positive
 * scale.
 */
using System.Globalization;

namespace KelvinFights.Logic;

public sealed class BagPlace
{
    public int ItemId;
    public string Page;
    public float X, Y, Z;
    public float Qx, Qy, Qz, Qw;
    public float Scale;
}

public static class BagPlaceTable
{
    /// itemId pageId x y z qx qy qz qw scale per line.
    public static List<BagPlace> Parse(string text, List<string> bad)
    {
        var list = new List<BagPlace>();
        foreach (var raw in text.Split('\n'))
        {
            // Anything after '#' is a comment, and a line left empty is skipped without being
            // reported.
            var hash = raw.IndexOf('#');
            var line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // A null separator array splits on any whitespace. Exactly ten tokens are required:
            // id, page, then eight numbers.
            var bits = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var n = new float[8];
            // The id must be a positive integer. The page token is taken as is, with no check.
            var ok = bits.Length == 10 && int.TryParse(bits[0], out var itemId) && itemId > 0;
            for (var i = 0; ok && i < 8; i++)
            {
                // Numbers are read with the invariant culture, so "0.5" parses whatever the
                // machine locale is.
                ok = float.TryParse(bits[i + 2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out n[i]);
            }
            // A zero or negative scale stands nothing up.
            ok = ok && n[7] > 0f;
            if (!ok)
            {
                // The stored line is the trimmed text with its comment already removed.
                bad.Add(line);
                continue;
            }
            list.Add(new BagPlace
            {
                ItemId = int.Parse(bits[0]),
                Page = bits[1],
                X = n[0], Y = n[1], Z = n[2],
                Qx = n[3], Qy = n[4], Qz = n[5], Qw = n[6],
                Scale = n[7],
            });
        }
        return list;
    }
}
