// Stand-in for BepInEx (the BepInEx mod loader is not on these machines): only what Clans and the host call.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; private set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));

        // The host points everything at its data folder: <dataDir>/BepInEx, <dataDir>/BepInEx/config.
        public static void StandInSetRoot(string dataDir)
        {
            BepInExRootPath = Path.GetFullPath(Path.Combine(dataDir, "BepInEx"));
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
