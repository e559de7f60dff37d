using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Configuration;
using Sons.Ai.Vail;
using KelvinFights.Logic;

namespace KelvinFights;

/// <summary>
/// A Kelvin's own fight settings: a "Kelvin n" section per number, whose values are stored in the
/// choices per world key and Kelvin id, and loaded into the section when he is attached.
/// </summary>
internal static class KelvinSettings
{
    private const string NumberKey = "number";
    private const string OwnKey = "OwnSettings";
    /// <summary>
    /// True while stored values are loaded into entries, so Changed does not write them back into
    /// the choices.
    /// </summary>
    private static bool _loading;

    /// <summary>The file the sections are bound in.</summary>
    internal static ConfigFile Config;

    /// <summary>
    /// Level entries mapped to their layer, so Changed can tell them from copied settings.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, int> LayerOf = [];
    private static readonly Dictionary<int, Own> ByNumber = [];
    private static readonly Dictionary<nint, Own> ByKelvin = [];
    // The world key and Kelvin id each bound entry stores its value under
    private static readonly Dictionary<ConfigEntryBase, (string game, int id)> Owner = [];

    /// <summary>His level of one body layer; Normal when he has no own settings.</summary>
    internal static int LevelOf(VailActor kelvin, int layer)
        => kelvin != null && ByKelvin.TryGetValue(kelvin.Pointer, out Own own) ? (int)own.Levels[layer].Value : (int)BodyLevel.Normal;

    /// <summary>His number, or 0.</summary>
    internal static int NumberOf(VailActor kelvin)
        => kelvin != null && ByKelvin.TryGetValue(kelvin.Pointer, out Own own) ? own.Number : 0;

    /// <summary>His own copy of a shared setting when his own settings are on, else the shared value.</summary>
    internal static T Get<T>(VailActor kelvin, ConfigEntry<T> shared)
    {
        // His copy is used only when he has own settings, their On is true and this shared setting
        // has a copy. Otherwise the shared value is used.
        return kelvin != null && ByKelvin.TryGetValue(kelvin.Pointer, out Own own) && own.On.Value && own.Copies.TryGetValue(shared, out ConfigEntryBase copy) ? ((ConfigEntry<T>)copy).Value : shared.Value;
    }

    /// <summary>Host only. Gives him a number and loads his stored values into that number's section.</summary>
    internal static void Attach(VailActor kelvin, string game)
    {
        if (kelvin == null || Plugin.IsGuest)
        {
            return;
        }
        try
        {
            KelvinChoices choices = Kelvins.Choices;
            int id = kelvin.UniqueId;
            // Stored as text per world key and Kelvin id. When missing or unparsable, the lowest
            // free number is taken and stored at once.
            if (!int.TryParse(choices.ValueOf(game, id, NumberKey), out int number))
            {
                number = NextNumber(game);
                choices.SetValue(game, id, NumberKey, number.ToString());
            }
            // One section per number, bound once and reused by every Kelvin given that number in
            // any world.
            if (!ByNumber.TryGetValue(number, out Own own))
            {
                ByNumber[number] = own = Bind(number);
            }
            ByKelvin[kelvin.Pointer] = own;
            _loading = true;
            try
            {
                Load(own.On, choices.ValueOf(game, id, OwnKey), false);
                Owner[own.On] = (game, id);
                foreach (KeyValuePair<ConfigEntryBase, ConfigEntryBase> copy in own.Copies)
                {
                    // With nothing stored, or stored text that does not parse, the shared
                    // setting's current value is used.
                    Load(copy.Value, choices.ValueOf(game, id, copy.Value.Definition.Key), copy.Key.BoxedValue);
                    Owner[copy.Value] = (game, id);
                }
                // 15 body layers, matching the size of Levels.
                for (int layer = 0; layer < 15; layer++)
                {
                    own.Levels[layer].Value = LiveLevels.FromStored(choices.ValueOf(game, id, LiveLevels.Keys[layer]));
                    Owner[own.Levels[layer]] = (game, id);
                }
            }
            finally
            {
                _loading = false;
            }
            // Levels are loaded while Changed is muted, so the body is told of them here.
            LiveBody.LevelsChanged(kelvin.Pointer);
            ModLog.Trace($"{kelvin.name} (id {id}) is Kelvin {number} in the Mods menu; own settings {(own.On.Value ? "on" : "off")}");
        }
        catch (Exception e)
        {
            // On failure he keeps the shared settings; the error is logged instead of thrown.
            Plugin.Logger.LogError($"{kelvin.name}: his own settings not set up, he uses the shared ones: {e.Message}");
        }
    }

    private static int NextNumber(string game)
    {
        int number = 1;
        // The lowest number not yet taken in this world: with 1 and 2 taken it gives 3, with only
        // 2 taken it gives 1.
        while (Kelvins.Choices.HasValue(game, NumberKey, number.ToString()))
        {
            number++;
        }
        return number;
    }

    private static Own Bind(int number)
    {
        string section = $"Kelvin {number}";
        Own own = new() { Number = number };
        ConfigFile ini = Config;
        own.On = ini.Bind(section, OwnKey, false, $"On: Kelvin {number} uses the settings below instead of the shared ones in [Fight] (his number shows with his style when you pick it in his notepad). Kept for this game. Host only. Default off.");
        own.On.SettingChanged += Changed;
        Copy(own, ini, section, Plugin.EngageMeters);
        Copy(own, ini, section, Plugin.AttackFrozenEnemies);
        Copy(own, ini, section, Plugin.CannibalSteps);
        Copy(own, ini, section, Plugin.GuardStepsOn);
        Copy(own, ini, section, Plugin.FightHealthMultiplier);
        Copy(own, ini, section, Plugin.StrikeDamageMultiplier);
        Copy(own, ini, section, Plugin.BackOffBelowHealth);
        Copy(own, ini, section, Plugin.OrderPauseSeconds);
        for (int layer = 0; layer < LiveLayers.Count; layer++)
        {
            own.Levels[layer] = ini.Bind(section, LiveLevels.SettingKeys[layer], BodyLevel.Normal, $"Kelvin {number}'s level of the {LiveBody.Names[layer]}: Off = none, Soft = its shared setting × LiveNotepadSoftShare, Normal = its shared setting, Strong = × LiveNotepadStrongShare. Applies even with OwnSettings off. Kept for this game. Host only. Default Normal.");
            own.Levels[layer].SettingChanged += Changed;
            LayerOf[own.Levels[layer]] = layer;
        }
        return own;
    }

    /// <summary>Binds his own copy of a shared setting in his section, the shared value as its default.</summary>
    private static void Copy<T>(Own own, ConfigFile config, string section, ConfigEntry<T> shared)
    {
        // The default is the shared value at the time of binding.
        ConfigEntry<T> copy = config.Bind(section, shared.Definition.Key, shared.Value, $"Kelvin {own.Number} only, when OwnSettings is on. {shared.Description.Description}");
        copy.SettingChanged += Changed;
        own.Copies[shared] = copy;
    }

    /// <summary>Sets an entry from its stored text, or to the fallback when none is stored or it does not parse.</summary>
    private static void Load(ConfigEntryBase entry, string stored, object fallback)
    {
        if (stored == null)
        {
            entry.BoxedValue = fallback;
            return;
        }
        try
        {
            // Parsed as the entry's own type; a failure logs and falls back.
            entry.BoxedValue = TomlTypeConverter.ConvertToValue(stored, entry.SettingType);
        }
        catch (Exception)
        {
            Plugin.Logger.LogError($"Kelvin setting '{entry.Definition.Key}' = '{stored}' not understood: default kept");
            entry.BoxedValue = fallback;
        }
    }

    /// <summary>The world got a new key: the bound entries store their values under it from now on.</summary>
    internal static void Rekey(string from, string to)
    {
        // Loops over a copy of the keys, since the loop writes to Owner.
        foreach (ConfigEntryBase entry in new List<ConfigEntryBase>(Owner.Keys))
        {
            if (Owner[entry].game == from)
            {
                Owner[entry] = (to, Owner[entry].id);
            }
        }
    }

    private static void Changed(object sender, EventArgs e)
    {
        // Ignored while loading, for senders that are not entries, and for entries with no owner
        // yet because no Kelvin was attached to them.
        if (_loading || sender is not ConfigEntryBase entry || !Owner.TryGetValue(entry, out (string game, int id) key))
        {
            return;
        }
        if (LayerOf.TryGetValue(entry, out int layer))
        {
            // Levels are stored under LiveLevels.Keys, not their setting keys. Every Kelvin whose
            // section holds this entry is told.
            Kelvins.Choices.SetValue(key.game, key.id, LiveLevels.Keys[layer], LiveLevels.Stored((BodyLevel)entry.BoxedValue));
            foreach (KeyValuePair<nint, Own> kelvin in ByKelvin)
            {
                // Compared by reference, since Kelvins with the same number share one entry.
                if ((object)kelvin.Value.Levels[layer] == entry)
                {
                    LiveBody.LevelsChanged(kelvin.Key);
                }
            }
            return;
        }
        // Other copies are stored as TOML text under their own setting key.
        Kelvins.Choices.SetValue(key.game, key.id, entry.Definition.Key, TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType));
    }

    private sealed class Own
    {
        public int Number;
        public ConfigEntry<bool> On;
        public readonly Dictionary<ConfigEntryBase, ConfigEntryBase> Copies = [];
        public readonly ConfigEntry<BodyLevel>[] Levels = new ConfigEntry<BodyLevel>[15];
    }
}
