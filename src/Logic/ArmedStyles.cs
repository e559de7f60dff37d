/*
 * Maps weapon item names to fighting style names through an ordered list of word=style pairs.
 * Upgraded replaces a stored text with the current Default only when it exactly matches one of the
 * older default blocks. Parse turns the text into (word, style) tuples and keeps their order. For
 * then scans that list front to back, so the first word found in the name decides the style, and
 * the order of the text is part of its meaning.
 */
namespace KelvinFights.Logic;

public static class ArmedStyles
{
    /// <summary>
    /// Order matters because For takes the first word contained in the name. For example, "Tactical
    /// Axe" hits "tactical axe" before the later "axe", giving tacticalaxe rather than heavyaxe.
    /// Likewise "small rock" comes before "rock" and "time bomb" before "bomb". The "none" entries
    /// sit first, so an item name containing, say, "ammo" returns the literal style "none" before
    /// any weapon word is tried.
    /// </summary>
    public const string Default =
        "ammo=none,armour=none,armor=none,rail=none,suppressor=none,devil=none," +
        "blueprint=none,stone=none," +
        "machete=machete,katana=katana,sword=katana,chainsaw=chainsaw,spear=spear,taser=taser," +
        "pickaxe=pickaxe,tacticalaxe=tacticalaxe,tactical axe=tacticalaxe,axe=heavyaxe,knife=knife," +
        "putter=putter,club=club,severedarm=severedarm,severed arm=severedarm," +
        "severedleg=severedleg,severed leg=severedleg,stick=stick,bone=bone," +
        "torch=torch,smallrock=smallrock,small rock=smallrock,golfball=smallrock,golf ball=smallrock,rock=rock," +
        "flare=flare,stungun=stungun,stun gun=stungun,pistol=pistol,revolver=revolver,shotgun=shotgun,rifle=rifle," +
        "crossbow=crossbow,slingshot=slingshot," +
        "tacticalbow=tacticalbow,tactical bow=tacticalbow,bow=bow," +
        "grenade=grenade,timebomb=timebomb,time bomb=timebomb,bomb=grenade,molotov=molotov";

    /// One old shipped defaults block swaps for today's block. An edited block stays.
    public static readonly string[] PastDefaults =
    [
        "machete=machete,katana=katana,sword=katana,axe=axe,taser=taser,club=club,stick=club,severed=club,bone=club,rock=rock,stone=rock",
        "machete=machete,katana=katana,sword=katana,chainsaw=chainsaw,spear=spear,axe=axe,shovel=axe,taser=taser," +
            "club=club,stick=club,severed=club,bone=club,torch=club,guitar=club,rock=rock,stone=rock",
        "machete=machete,katana=katana,sword=katana,chainsaw=chainsaw,spear=spear,axe=axe,shovel=axe,taser=taser," +
            "club=club,stick=club,severed=club,bone=club,torch=club,guitar=club,rock=rock,stone=rock," +
            "pistol=pistol,stun=pistol,revolver=revolver,shotgun=shotgun,rifle=rifle,crossbow=crossbow,slingshot=slingshot," +
            "bow=bow,grenade=grenade,bomb=grenade,molotov=molotov",
        "machete=machete,katana=katana,sword=katana,chainsaw=chainsaw,spear=spear,axe=axe,shovel=axe,taser=taser," +
            "club=club,stick=club,severed=club,bone=club,torch=club,guitar=club,smallrock=smallrock,small rock=smallrock,rock=rock,stone=rock," +
            "pistol=pistol,stun=pistol,revolver=revolver,shotgun=shotgun,rifle=rifle,crossbow=crossbow,slingshot=slingshot," +
            "bow=bow,grenade=grenade,timebomb=timebomb,time bomb=timebomb,bomb=grenade,molotov=molotov",
    ];

    public static string Upgraded(string text)
    {
        // Array.IndexOf compares whole strings exactly after trimming, so any edit keeps the
        // caller's text. A null text finds no match and comes back as null.
        return Array.IndexOf(PastDefaults, text?.Trim()) < 0 ? text : Default;
    }

    public static List<(string Word, string Style)> Parse(string text)
    {
        var list = new List<(string Word, string Style)>();
        foreach (var pair in ClipFilter.ParseWords(text))
        {
            // Splitting on every '=' means an entry with a second '=' gives three parts and is
            // rejected just like one with none.
            var bits = pair.Split('=');
            if (bits.Length != 2 || bits[0].Trim().Length == 0 || bits[1].Trim().Length == 0)
            {
                throw new FormatException($"'{pair}' is not word=style");
            }
            // Duplicates are kept in place, so an earlier duplicate word always shadows a later
            // one in For.
            list.Add((bits[0].Trim(), bits[1].Trim()));
        }
        return list;
    }

    /// Style for itemName; null when unarmed or no word in it.
    public static string For(string itemName, IReadOnlyList<(string Word, string Style)> map)
    {
        // A null or empty name returns null without scanning the map.
        if (string.IsNullOrEmpty(itemName))
        {
            return null;
        }
        foreach (var pair in map)
        {
            // The match is a case-insensitive substring test, so "Stun Gun" matches the word "stun
            // gun" anywhere in the name.
            if (itemName.IndexOf(pair.Word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return pair.Style;
            }
        }
        return null;
    }
}
