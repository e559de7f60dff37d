/*
 * Loads the mod's strike data at startup and turns its config strings into the static settings the
 * rest of the plugin reads. LoadStrikes combines the embedded move table with a user copy in the
 * BepInEx config folder, adds the embedded strike shapes, then filters strikes by reach, logging
 * each problem instead of throwing. ReadSettings parses every entry through Read, which falls back
 * on the entry's default when parsing fails, and only then resets NoFlee, WeaponSlot, MoveSounds
 * and Kelvins. PatchClasses gathers the Harmony patch classes, and Text and Confirm serve
 * localized strings and HUD messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay.GrabBag;
using Sons.Gui;
using Sons.Items.Core;
using UnityEngine.Localization.Settings;

namespace KelvinFights;

public partial class Plugin : BasePlugin
{
    // Every patch class, in a stable order: always the same patches, in the same order.
    static List<System.Type> PatchClasses()
    {
        System.Type[] all;
        // GetTypes throws ReflectionTypeLoadException when any type of the assembly cannot be
        // loaded, so one broken type would otherwise cost every patch.
        try { all = typeof(Plugin).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e)
        {
            foreach (var loaderError in e.LoaderExceptions)
                if (loaderError != null)
                    Logger.LogError($"A type of the mod could not be read, its patches are not installed: {loaderError.Message}");
            // Types holds null in the slots of the types that failed; dropping them keeps the
            // patches of all readable types.
            all = e.Types.Where(t => t != null).ToArray();
        }
        // Only the HarmonyPatch attribute declared on the class itself counts (inherit is false);
        // the ordinal sort on FullName makes the order independent of culture and of the order
        // GetTypes returns.
        return all.Where(t => t.IsClass && t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                  .OrderBy(t => t.FullName, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Everything runs in one try, so any exception ends loading with a single error, while
    /// assignments already made before it, such as Strikes, stay in place.
    /// </summary>
    static void LoadStrikes()
    {
        try
        {
            string shippedText;
            // A missing resource makes the StreamReader constructor throw, which lands in the
            // catch below.
            using (var shipped = typeof(Plugin).Assembly
                .GetManifestResourceStream("KelvinFights.move-table.txt"))
            using (var shippedReader = new System.IO.StreamReader(shipped))
                shippedText = shippedReader.ReadToEnd();
            // Lines the parser cannot read are collected in BadLines and only logged; the rest of
            // the table is still used.
            MoveTable shippedTable = KelvinFights.Logic.MoveTable.Parse(shippedText);
            foreach (string bad in shippedTable.BadLines)
                Logger.LogError($"Shipped move table: line '{bad}' not understood");

            string path = System.IO.Path.Combine(Paths.ConfigPath, "galteno.sotf.kelvinfights.moves.txt");
            // A file equal to the copy shipped with an older version of the mod is the copy of a
            // version of the mod, not the file of its user (which only has what he typed): rewritten.
            if (!System.IO.File.Exists(path) ||
                KelvinFights.Logic.MoveTable.IsUntouched(System.IO.File.ReadAllText(path)))
                System.IO.File.WriteAllText(path, KelvinFights.Logic.MoveTable.CommentedCopy(shippedText));
            // The file is read back from disk whether it was just written or left alone, so the
            // user table always reflects what is on disk.
            MoveTable user = KelvinFights.Logic.MoveTable.Parse(System.IO.File.ReadAllText(path));
            foreach (string bad in user.BadLines)
                Logger.LogError($"Your move table ({"galteno.sotf.kelvinfights.moves.txt"}): line '{bad}' not understood (ignored)");

            // The shipped table is combined with the user's through With; BadLines of either are
            // not part of it.
            Strikes = shippedTable.With(user);
            using (var shapesStream = typeof(Plugin).Assembly
                .GetManifestResourceStream("KelvinFights.strike-shapes.txt"))
            using (var shapesReader = new System.IO.StreamReader(shapesStream))
            {
                var badShapes = new List<string>();
                // Parse fills badShapes with the lines it could not read instead of throwing.
                Shapes = StrikeShapes.Parse(shapesReader.ReadToEnd(), badShapes);
                foreach (string bad in badShapes)
                    Logger.LogError($"Shipped strike measures: line '{bad}' not understood");
            }

            // ApplyShapes returns the names of strikes with no matching measure; the warning lists
            // what they fall back on.
            var unmeasured = Strikes.ApplyShapes(Shapes);
            if (unmeasured.Count > 0)
                Logger.LogWarning($"{unmeasured.Count} strike(s) without a measure (standing, no mirror, impact straight ahead): "
                    + string.Join(", ", unmeasured));
            Logger.LogInfo($"Strikes measured: {Shapes.Of.Count} ({Shapes.Bind.Count} bones for the mirror)");
            var unreached = new List<string>();
            // ApplyReach returns the count of strikes restricted by reach and adds the names of
            // those that can never land to unreached.
            int held = Strikes.ApplyReach(unreached, KeyTiers.Snap(1f, Shapes.Tiers));
            Logger.LogInfo($"{held} strike(s) thrown only where every blow lands on the enemy's body, judged on the whole gesture as shown "
                         + $"(data/strike-shapes.txt, key-pose tiers {string.Join(", ", Shapes.Tiers)})");
            if (unreached.Count > 0)
                Logger.LogInfo($"{unreached.Count} strike(s) that never land on a body kept 0.70 m from his hips without passing it, never thrown: " + string.Join(", ", unreached));
            // The style none is skipped, since only the other styles are expected to own strikes.
            foreach (string style in Styles.All)
                if (style != "none" && Strikes.Of(style).Count == 0)
                    Logger.LogWarning($"Style {style} has no strike in the move table: a Kelvin of this style does not fight");
        }
        catch (System.Exception e)
        {
            // Interpolating the exception logs its full text, stack trace included.
            Logger.LogError($"Move table not loaded, Kelvin does not fight: {e}");
        }
    }

    static void ReadSettings()
    {
        // Single throws unless the setting names exactly one style, and Read then uses the
        // default.
        DefaultStyle = Read(_defaultStyle, s => Styles.Parse(s).Single());
        NotepadStyles = Read(_notepadStyles, Styles.Parse);
        DemoMoves = Read(_demoMoves, MoveBank.ParseDemos);
        // Case-insensitive sets, so a config word matches game names whatever its casing.
        FleeBehaviours = new HashSet<string>(ClipFilter.ParseWords(_fleeBehaviours.Value), System.StringComparer.OrdinalIgnoreCase);
        IdleBehaviours = new HashSet<string>(ClipFilter.ParseWords(_idleBehaviours.Value), System.StringComparer.OrdinalIgnoreCase);
        SoundKinds = new HashSet<string>(ClipFilter.ParseWords(_soundKinds.Value), System.StringComparer.OrdinalIgnoreCase);
        // Kept as a plain list with its order and exact casing, not as a set.
        FearAnimatorSwitches = ClipFilter.ParseWords(_fearSwitches.Value);
        EnemyDownBehaviours = new HashSet<string>(ClipFilter.ParseWords(_enemyDownBehaviours.Value), System.StringComparer.OrdinalIgnoreCase);
        EnemyDownClips = ClipFilter.ParseWords(_enemyDownClips.Value).ToArray();
        EnemyAttackGroups = new HashSet<string>(ClipFilter.ParseWords(_enemyAttackGroups.Value), System.StringComparer.OrdinalIgnoreCase);
        OutOfReachStates = new HashSet<string>(ClipFilter.ParseWords(_outOfReachStates.Value), System.StringComparer.OrdinalIgnoreCase);
        StunnedStates = new HashSet<string>(ClipFilter.ParseWords(_stunnedStates.Value), System.StringComparer.OrdinalIgnoreCase);
        var badWeights = new List<string>();
        GroupWeights = CannibalChoice.Weights(_groupWeights.Value, badWeights);
        // A copy, so GroupWeights itself keeps its Taunt weight; the indexer sets Taunt to 0
        // whether or not the config named it.
        GroupWeightsNoTaunt = new Dictionary<string, float>(GroupWeights, System.StringComparer.OrdinalIgnoreCase) { ["Taunt"] = 0f };
        foreach (var bad in badWeights)
            Logger.LogError($"Setting Fight.GroupWeights: '{bad}' not understood (that behaviour keeps weight 1)");
        var badWindups = new List<string>();
        EnemyWindups = CannibalChoice.Weights(_enemyWindups.Value, badWindups);
        foreach (var bad in badWindups)
            Logger.LogError($"Setting Advanced.EnemyWindups: '{bad}' not understood (that behaviour uses Other)");
        var badLastBlows = new List<string>();
        EnemyLastBlows = CannibalChoice.Weights(_enemyLastBlows.Value, badLastBlows);
        foreach (var bad in badLastBlows)
            Logger.LogError($"Setting Advanced.EnemyLastBlows: '{bad}' not understood (that behaviour is taken as striking once)");
        var badDodgeShares = new List<string>();
        DodgeShares = CannibalChoice.Weights(_dodgeShares.Value, badDodgeShares);
        foreach (var bad in badDodgeShares)
            Logger.LogError($"Setting Advanced.DodgeShareByStyle: '{bad}' not understood (that style dodges half the blows)");
        HeavyEnemies = new HashSet<string>(ClipFilter.ParseWords(_heavyEnemies.Value), System.StringComparer.OrdinalIgnoreCase);
        var badMoods = new List<string>();
        BrawlerMoods = BrawlerMood.Parse(_brawlerMoods.Value, badMoods);
        foreach (var bad in badMoods)
            Logger.LogError($"Setting Advanced.BrawlerMoods: '{bad}' not understood (that mood fights as his other styles)");
        var badStances = new List<string>();
        StyleStances = StyleRange.ParseStances(_styleStances.Value, badStances);
        foreach (var bad in badStances)
            Logger.LogError($"Setting Advanced.StyleStances: '{bad}' not understood (that style keeps its full guard, upright)");
        AimBones = ClipFilter.ParseWords(_aimBones.Value);
        AllowedWhileFighting = new HashSet<string>(ClipFilter.ParseWords(_allowedWhileFighting.Value), System.StringComparer.OrdinalIgnoreCase);
        // Enum.Parse ignores case but throws on an unknown name, which makes Read fall back on the
        // whole default list.
        EnemyKinds = Read(_enemyKinds, s => new HashSet<VailActorClassId>(ClipFilter.ParseWords(s).Select(k => System.Enum.Parse<VailActorClassId>(k, true))));
        ArmedStyleMap = Read(_armedStyles, ArmedStyles.Parse);
        // auto is never read as a list: it is the word that turns the filtering off. It never
        // reaches Enum.Parse, where it would fail, so a wrong word falls back on auto (the default).
        GivePages = Read(_givePages, s => s.Trim().Equals("auto", System.StringComparison.OrdinalIgnoreCase) ? null
            : ClipFilter.ParseWords(s).Select(p => System.Enum.Parse<GrabBagCategory>(p, true)).ToArray());
        // GivePages is null only when the text was auto, so the flag records that before null is
        // replaced.
        GivePagesAuto = GivePages == null;
        // The empty array lets readers use GivePages without a null check; GivePagesAuto keeps the
        // distinction.
        GivePages ??= System.Array.Empty<GrabBagCategory>();
        // Each word is ORed into the flags starting from NONE, so "A B" gives NONE | A | B and an
        // empty setting gives NONE.
        AcceptedTypes = Read(_acceptedTypes, s => ClipFilter.ParseWords(s).Aggregate(Types.NONE, (all, t) => all | System.Enum.Parse<Types>(t, true)));
        _customTexts = Read(_texts, Texts.ParseCustom);
        // The resets come last so anything they rebuild sees the new settings.
        NoFlee.Reset(); WeaponSlot.Reset(); MoveSounds.Reset(); Kelvins.Reset();
    }

    /// <summary>
    /// If the default text also fails to parse, that exception leaves the catch and reaches the
    /// caller.
    /// </summary>
    static T Read<T>(ConfigEntry<string> setting, System.Func<string, T> parse)
    {
        try { return parse(setting.Value); }
        catch (System.Exception e)
        {
            // A wrong word in the config falls back on the default: the mod does not fail.
            Logger.LogError($"Setting {setting.Definition.Section}.{setting.Definition.Key} = '{setting.Value}' is wrong ({e.Message}); using the default.");
            return parse((string)setting.DefaultValue);
        }
    }

    /// <summary>
    /// SelectedLocale can be null before localization is ready; a null code is then passed on to
    /// Texts.Get.
    /// </summary>
    internal static string Text(string key) =>
        Texts.Get(LocalizationSettings.SelectedLocale?.Identifier.Code, key, _customTexts);

    internal static void Confirm(string text)
    {
        // A duration of zero or less turns the on-screen confirmations off.
        if (MessageSeconds.Value <= 0f) return;
        // The HUD instance is absent outside gameplay, so the message goes to the trace log
        // instead.
        var hud = HudGui._instance;
        if (hud != null) hud.DisplayGeneralMessage(text, MessageSeconds.Value, null);
        else BelneTro.SotfCommon.ModLog.Trace($"On-screen message not shown (the game's HUD is not there): {text}");
    }
}
