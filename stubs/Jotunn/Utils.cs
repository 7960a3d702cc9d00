// Stand-in for Jotunn.Utils and Jotunn.Extensions (the Jotunn library is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        // Asset bundles hold Unity's serialized assets, which nothing here can read; the host is headless
        // (GUIManager.IsHeadless), so callers skip loading and a request answers null.
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resource = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            Logger.LogWarning("Asset bundle " + (resource ?? bundleName) + " is not loaded: no asset bundle reader on this host");
            return null;
        }
    }

    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    // Declares how strictly both sides of a session must run this plug-in (not checked by the stand-in host).
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforcment, VersionStrictness versionStrictness)
        {
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }
}

namespace Jotunn.Extensions
{
    // Clans imports this namespace but calls none of its extension methods.
    internal static class ExtensionsNamespace
    {
    }
}
