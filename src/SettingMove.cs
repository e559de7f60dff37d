/*
 * Copies a setting's stored text from its old section and key to its new entry, then drops the old
 * key.
 */
using BepInEx.Configuration;

/// <summary>Carries a setting's stored value from its old section and key to its new entry.</summary>
internal static class SettingMove
{
    internal static void Move(ConfigFile config, string oldSection, string oldKey, ConfigEntryBase to)
    {
        bool saveOnSet = config.SaveOnConfigSet;
        // Saves are held until the end and restored in finally.
        config.SaveOnConfigSet = false;
        try
        {
            ConfigEntry<string> old = config.Bind(oldSection, oldKey, "\u0001", "Old place of a moved setting.");
            // Still holding the marker default means nothing was stored under the old key.
            bool found = old.Value != "\u0001";
            if (found)
            {
                to.SetSerializedValue(old.GetSerializedValue());
            }
            config.Remove(old.Definition);
            if (found)
            {
                config.Save();
            }
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }
}
