// Stand-in for Jotunn (the Jotunn library is not on these machines): only what Clans calls.
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace Jotunn
{
    // Jotunn is a plug-in too: Chainloader.StandInLoad loads it first, so a [BepInDependency] on it holds.
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";
    }

    // Log lines are printed under the name of the plug-in whose code called, like other log sources.
    public static class Logger
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(object data) => Write(LogLevel.Error, data, Assembly.GetCallingAssembly());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object data) => Write(LogLevel.Warning, data, Assembly.GetCallingAssembly());

        private static void Write(LogLevel level, object data, Assembly caller)
        {
            // Jotunn's own lines come from the assembly it shares with the other plug-ins' stand-ins.
            PluginInfo plugin = caller == typeof(Main).Assembly ? null
                : Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance != null && p.Instance.GetType().Assembly == caller);
            ManualLogSource.StandInWrite(level, plugin != null ? plugin.Metadata.Name : Main.ModName, data);
        }
    }
}

// A tag on a config entry (ConfigDescription tags) marking it as a server admin's setting.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
