// Stand-in for BepInEx.Configuration (the BepInEx mod loader is not on these machines): live config entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// A null section or key becomes empty here, and no character is rejected. BepInEx throws
        /// on null, on leading or trailing whitespace, and on characters such as '=', '[' or a line
        /// break, which would break the lines Reload parses.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? "";
            Key = key ?? "";
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue must be at least minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue, typeof(T)) + " to " + ConfigText.Write(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed");
            }
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        // A value outside the list falls back to the first listed value.
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigText.Write(a, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        // This game's own value while a server's synced value is in use; the .cfg keeps this one.
        internal string StandInLocalText;

        public string GetSerializedValue() => ConfigText.Write(BoxedValue, SettingType);

        // Text that does not parse is reported and leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigText.Read(value, SettingType);
            }
            catch (Exception e)
            {
                StandInWarn(value, e);
            }
        }

        internal void StandInWarn(string text, Exception e) =>
            Logging.ManualLogSource.StandInWrite(Logging.LogLevel.Warning, "BepInEx", "Config value of " + Definition + " could not be read (" + text + "): " + e.Message);

        protected T ClampValue<T>(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.StandInOnSettingChanged(sender, this);
        }

        internal abstract void RaiseEntryChanged(object sender);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value))
                {
                    return;
                }
                this.value = clamped;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        // The value the file held when the entry was bound (no change events: nobody has seen another value).
        internal void StandInSetFromFile(string text)
        {
            try
            {
                value = ClampValue((T)ConfigText.Read(text, typeof(T)));
            }
            catch (Exception e)
            {
                StandInWarn(text, e);
            }
        }

        /// <summary>
        /// Handlers here get EventArgs.Empty. In BepInEx this event is forwarded from the file's
        /// SettingChanged, so its handlers get that event's SettingChangedEventArgs instead.
        /// </summary>
        internal override void RaiseEntryChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    // How values are written to and read from the .cfg text.
    internal static class ConfigText
    {
        /// <summary>
        /// Unity types such as Color or Vector3, which BepInEx converts, are refused here, so
        /// binding one throws. Any other IConvertible type is accepted and goes through Convert
        /// with the invariant culture.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || type == typeof(KeyboardShortcut) || typeof(IConvertible).IsAssignableFrom(type);

        internal static string Write(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum || type == typeof(KeyboardShortcut)) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            text = (text ?? "").Trim();
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
