// Stand-in for BepInEx's config entries (BepInEx.Configuration): a bound setting's typed value, its default and
// description, and its text in the file.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A setting bound in a ConfigFile, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>Makes an entry of <paramref name="configFile"/>.</summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription;
        }

        /// <summary>The file the entry is bound in.</summary>
        public ConfigFile ConfigFile { get; }

        /// <summary>Section and key.</summary>
        public ConfigDefinition Definition { get; }

        /// <summary>Description, allowed values and tags.</summary>
        public ConfigDescription Description { get; }

        /// <summary>The type of the value.</summary>
        public Type SettingType { get; }

        /// <summary>The value given when the entry was bound.</summary>
        public object DefaultValue { get; }

        /// <summary>The value, boxed; setting it acts as setting the typed value.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the file writes it.</summary>
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its file text; text that does not parse is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        /// <summary>The file text parsed as this entry's type; false, with a warning, when it does not parse.</summary>
        internal bool TryParse(string text, out object value)
        {
            try
            {
                value = TomlTypeConverter.ConvertToValue(text, SettingType);
                return true;
            }
            catch (Exception e)
            {
                ConfigFile.Logger.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
                value = null;
                return false;
            }
        }

        /// <summary>Writes the entry as the file shows it: description and type comments, then "Key = value".</summary>
        internal void Write(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
            text.AppendLine($"{Definition.Key} = {GetSerializedValue()}");
        }
    }

    /// <summary>A setting of type <typeparamref name="T"/> bound in a ConfigFile.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Made by ConfigFile.Bind: the value starts at the default, put through the allowed values.</summary>
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Raised after the value changed; the sender is this entry.</summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// The value. A value outside the allowed ones becomes the allowed one that replaces it; setting
        /// a different value raises SettingChanged here and on the file (which saves when SaveOnConfigSet is on).
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                var args = new SettingChangedEventArgs(this);
                SettingChanged?.Invoke(this, args);
                ConfigFile.OnSettingChanged(this, args);
            }
        }

        /// <inheritdoc/>
        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Takes the value the file held for this setting when it was bound, without raising SettingChanged.</summary>
        internal void Load(string text)
        {
            if (TryParse(text, out object parsed))
            {
                _value = Clamp((T)parsed);
            }
        }

        private T Clamp(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }
}
