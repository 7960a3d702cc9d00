// Stand-in for BepInEx.Bootstrap (the BepInEx mod loader is not on these machines): loads the plug-ins the host names
// and those in the game's BepInEx/plugins folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The plug-in assemblies loaded from a plugins folder, by name: code that names one (Type.GetType("X, Name"))
        // finds it, as in the game, where every assembly BepInEx loads is found by its name.
        private static readonly Dictionary<string, Assembly> s_loaded = new Dictionary<string, Assembly>();

        static Chainloader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                s_loaded.TryGetValue(new AssemblyName(e.Name).Name ?? "", out Assembly found) ? found : null;
        }

        internal static PluginInfo StandInInfoFor(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes<BepInDependency>(true).ToList(),
            Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>(true).ToList()
        };

        public static void StandInLoad(params Assembly[] assemblies) => StandInLoad("", assemblies);

        // Creates every [BepInPlugin] class of these assemblies, of the dlls in the game's BepInEx/plugins folder
        // and of the stand-ins (Jotunn, and the other plug-ins' stand-ins that mods names: the host's --mods option,
        // e.g. "StarLevelSystem,ValheimFortress") on its own GameObject, after the plug-ins it depends on. A plug-in
        // whose hard dependency is missing, or that is incompatible with a loaded one, is skipped as BepInEx does.
        public static void StandInLoad(string mods, params Assembly[] assemblies)
        {
            _ = ThreadingHelper.Instance;
            var installed = new HashSet<string>((mods ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            var pending = new List<PluginInfo>();
            var types = new Dictionary<PluginInfo, Type>();
            foreach (Assembly assembly in new[] { typeof(Chainloader).Assembly }.Concat(assemblies).Concat(PluginFolder()).Distinct())
            {
                foreach (Type type in LoadableTypes(assembly))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)
                        || (assembly == typeof(Chainloader).Assembly && type != typeof(Jotunn.Main) && !installed.Remove(metadata.Name))
                        || PluginInfos.ContainsKey(metadata.GUID) || pending.Any(p => p.Metadata.GUID == metadata.GUID))
                    {
                        continue;
                    }
                    PluginInfo info = StandInInfoFor(type, metadata);
                    pending.Add(info);
                    types[info] = type;
                }
            }

            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (PluginInfo info in pending.ToList())
                {
                    if (info.Dependencies.Any(d => pending.Any(p => p.Metadata.GUID == d.DependencyGUID)))
                    {
                        continue;
                    }
                    pending.Remove(info);
                    progress = true;
                    BepInDependency missing = info.Dependencies.FirstOrDefault(d =>
                        (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                    BepInIncompatibility clash = info.Incompatibilities.FirstOrDefault(i => PluginInfos.ContainsKey(i.IncompatibilityGUID));
                    if (missing != null || clash != null)
                    {
                        Log(LogLevel.Error, "Skipping " + info + ": " + (missing != null
                            ? "it needs " + missing.DependencyGUID : "it is incompatible with " + clash.IncompatibilityGUID));
                        continue;
                    }
                    Load(info, types[info]);
                }
            }
            foreach (PluginInfo info in pending)
            {
                Log(LogLevel.Error, "Skipping " + info + ": its dependencies form a cycle");
            }
            foreach (string name in installed)
            {
                Log(LogLevel.Error, "No plug-in stand-in called " + name);
            }
        }

        private static IEnumerable<Assembly> PluginFolder()
        {
            string folder = Path.Combine(Paths.BepInExRootPath, "plugins");
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : new string[0])
            {
                Assembly assembly = Assembly.LoadFrom(file);
                s_loaded[assembly.GetName().Name] = assembly;
                yield return assembly;
            }
        }

        private static void Load(PluginInfo info, Type type)
        {
            Log(LogLevel.Info, "Loading [" + info + "]");
            PluginInfos[info.Metadata.GUID] = info;
            var holder = new UnityEngine.GameObject(info.Metadata.Name);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            try
            {
                holder.AddComponent(type);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "Error loading [" + info + "]: " + ((e as TargetInvocationException)?.InnerException ?? e));
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private static void Log(LogLevel level, string text) => ManualLogSource.StandInWrite(level, "BepInEx", text);
    }
}
