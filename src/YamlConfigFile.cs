using System;
using System.Collections.Generic;
using YamlDotNet.Core;

namespace Clans
{
    /// <summary>Where a config file's text came from.</summary>
    internal enum ConfigOrigin
    {
        Startup,
        LocalFile,
        Api,
        // Sent by the server this game is connected to; never written to this game's disk.
        Server,
    }

    /// <summary>What a settings Validate found: errors refuse the text, warnings only report.</summary>
    internal sealed class ValidationReport
    {
        internal readonly List<string> Errors = new List<string>();
        internal readonly List<string> Warnings = new List<string>();

        internal bool HasErrors => Errors.Count > 0;

        internal ValidationReport Error(string message)
        {
            Errors.Add(message);
            return this;
        }

        internal void Warn(string message) => Warnings.Add(message);
    }

    /// <summary>
    /// One YAML config file of the mod. YamlConfigManager places, writes, watches and syncs it;
    /// the file itself parses, validates and applies its text.
    /// </summary>
    internal abstract class YamlConfigFile
    {
        protected YamlConfigFile(string fileName)
        {
            FileName = fileName;
        }

        internal string FileName { get; }
        internal string Path { get; set; }
        internal string Header { get; set; }
        internal string SubFolder { get; set; }
        // Reload when edited on disk.
        internal bool Watch { get; set; } = true;
        internal bool AllowAdminEdit { get; set; }
        // Why the last text was refused; null after a good load.
        internal string LastError { get; private protected set; }
        // The text now in use; the same text again is not applied twice. Null: none or unknown.
        internal string LastAppliedText { get; set; }

        internal YamlFormat EffectiveFormat => YamlFormat.Default;

        // Parses, validates and applies yaml. False (the settings in use unchanged) when it is refused.
        internal abstract bool LoadFrom(string yaml, ConfigOrigin origin);
        // Parses and validates yaml without applying it. shapeProblem: why it does not parse.
        internal abstract ValidationReport DryRun(string yaml, out string shapeProblem);
        // Validates the settings in use again, e.g. once the game's items are known.
        internal abstract void Revalidate();
        internal abstract string SerializeDefaults();
        internal abstract string SerializeCurrent();
        internal abstract void UseDefaultsIfUnloaded();
    }

    internal sealed class YamlConfigFile<T> : YamlConfigFile where T : class
    {
        internal YamlConfigFile(string fileName) : base(fileName) { }

        internal Func<T> Defaults { get; set; }
        internal Action<T> Apply { get; set; }
        // (next, previous): may repair next in place.
        internal Func<T, T, ValidationReport> Validate { get; set; }

        private T current;
        private bool fromServer;

        internal override bool LoadFrom(string yaml, ConfigOrigin origin)
        {
            if (origin == ConfigOrigin.Server)
            {
                fromServer = true;
            }
            else if (origin == ConfigOrigin.LocalFile && fromServer && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // While connected to a server, its copy rules over this game's own disk.
                Logger.LogDebug($"{FileName} changed on disk; the server's copy stays in use.");
                return false;
            }
            if (current != null && yaml == LastAppliedText) return true;

            ValidationReport report = Check(yaml, out T parsed, out string problem);
            if (problem == null && report.HasErrors) problem = string.Join("; ", report.Errors);
            if (problem != null)
            {
                LastError = $"{FileName} was rejected because {problem}.";
                Logger.LogError(current == null ? LastError : LastError + " The last good settings stay in use.");
                return false;
            }
            Report(report);
            current = parsed;
            LastAppliedText = yaml;
            LastError = null;
            Apply?.Invoke(parsed);
            if (origin == ConfigOrigin.Server) Logger.LogInfo($"{FileName} received from the server.");
            else if (origin == ConfigOrigin.Startup) Logger.LogDebug($"{FileName} loaded.");
            else Logger.LogInfo($"{FileName} reloaded.");
            return true;
        }

        internal override ValidationReport DryRun(string yaml, out string shapeProblem)
        {
            return Check(yaml, out _, out shapeProblem);
        }

        internal override void Revalidate()
        {
            if (current == null || Validate == null) return;
            ValidationReport report = Validate(current, current);
            foreach (string error in report.Errors) Logger.LogError($"{FileName}: {error}.");
            Report(report);
            // Validate may have repaired the settings in place; applying again refreshes their users.
            if (!report.HasErrors) Apply?.Invoke(current);
        }

        internal override string SerializeDefaults()
        {
            return Defaults == null ? "" : EffectiveFormat.Serializer.Serialize(Defaults());
        }

        internal override string SerializeCurrent()
        {
            T value = current ?? Defaults?.Invoke();
            return value == null ? "" : EffectiveFormat.Serializer.Serialize(value);
        }

        internal override void UseDefaultsIfUnloaded()
        {
            if (current != null || Defaults == null) return;
            current = Defaults();
            Apply?.Invoke(current);
            Logger.LogWarning($"{FileName}: using this mod's built-in defaults.");
        }

        // Parses and validates yaml. problem is set (and the report empty) when it does not parse.
        private ValidationReport Check(string yaml, out T parsed, out string problem)
        {
            parsed = null;
            problem = null;
            try
            {
                parsed = EffectiveFormat.Deserializer.Deserialize<T>(yaml ?? "");
                if (parsed == null) problem = "it holds no settings";
                else if (Validate != null) return Validate(parsed, current);
            }
            catch (YamlException e)
            {
                problem = $"line {e.Start.Line} has an error: {Innermost(e)}";
            }
            catch (Exception e)
            {
                problem = e.Message.TrimEnd('.');
            }
            return new ValidationReport();
        }

        // YamlDotNet wraps the real cause and puts the position in front of its own messages.
        private static string Innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            string message = e.Message;
            int cut = e is YamlException ? message.LastIndexOf("): ", StringComparison.Ordinal) : -1;
            return (cut >= 0 ? message.Substring(cut + 3) : message).TrimEnd('.');
        }

        private void Report(ValidationReport report)
        {
            foreach (string warning in report.Warnings) Logger.LogWarning($"{FileName}: {warning}");
        }
    }
}
