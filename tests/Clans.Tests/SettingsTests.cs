/*
 * Checks the mod's settings files. The defaults written at first start read back unchanged, and a
 * bad levels file is reported while the settings in use stay. An edit to levels.yaml on the server
 * is reloaded and sent to a player. Edits made while the server is stopped are checked and
 * enforced at the next start, while the player's own cfg stays as it was. The first two tests run
 * in the test game; the others start host processes through Session.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clans.Settings;
using Xunit;

namespace Clans.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void First_start_writes_the_cfg_and_each_yaml_file_with_its_header_and_defaults()
        {
            TestGame.Start();
            string config = Path.Combine(TestGame.Data, "BepInEx", "config");
            Assert.Contains("Creation Fee = 1000", File.ReadAllText(Path.Combine(config, "BralaDex.Clans.cfg")));

            // The files must be listed in exactly this order, and no others.
            Assert.Equal(new[] { "ranks.yaml", "levels.yaml", "emblems.yaml", "storage.yaml", "activities.yaml", "feasts.yaml" },
                YamlConfigManager.All.Select(f => f.FileName));
            foreach (YamlConfigFile file in YamlConfigManager.All)
            {
                string text = File.ReadAllText(Path.Combine(config, "Clans", file.FileName));
                // Each file starts with its header, a newline and the serialized defaults;
                // anything after them is allowed.
                Assert.StartsWith(file.Header + Environment.NewLine + file.SerializeDefaults(), text);
                // What was read back from the file is the defaults again (enums, flags, biomes, dictionaries).
                Assert.True(file.LoadFrom(text, ConfigOrigin.LocalFile), file.LastError);
                Assert.Equal(file.SerializeDefaults(), file.SerializeCurrent());
            }
        }

        [Fact]
        public void A_bad_levels_file_on_disk_is_reported_and_the_last_good_settings_stay()
        {
            TestGame.Start();
            YamlConfigFile file = YamlConfigManager.LevelsFile;
            // The good text is restored in finally so later tests load a valid file; inUse is the
            // settings object to compare against.
            string good = File.ReadAllText(file.Path);
            LevelsSettings inUse = ClansSettings.Levels;
            try
            {
                File.WriteAllText(file.Path, "Levels: [\n");
                // An unclosed list cannot be parsed. Frames run until the reload reports the
                // error, and Same shows the settings object was not replaced.
                TestGame.RunUntil(() => file.LastError?.Contains("rejected because line") == true);
                Assert.Same(inUse, ClansSettings.Levels);

                // The YAML is valid but the list is empty, so a later check rejects it instead of
                // the parser.
                File.WriteAllText(file.Path, "Levels: []\n");
                TestGame.RunUntil(() => file.LastError?.Contains("Levels is empty") == true);
                Assert.Same(inUse, ClansSettings.Levels);
            }
            finally
            {
                File.WriteAllText(file.Path, good);
            }
        }

        [Fact]
        public void A_levels_yaml_edit_on_the_server_is_taken_up_live_and_reaches_a_player()
        {
            using var session = new Session();
            GameProcess alice = session.Player("Alice", "Steam_201", "Coins:1500");
            GameProcess bob = session.Player("Bob", "Steam_202");
            alice.Run("clans-create Wolves", "Founded Wolves");
            Thread.Sleep(1200); // until the server's next clan list push reaches Bob
            bob.Run("clans-apply Wolves", "Applied to Wolves");

            string levels = Path.Combine(session.Root, "server", "BepInEx", "config", "Clans", "levels.yaml");
            string own = File.ReadAllText(Path.Combine(alice.Data, "BepInEx", "config", "Clans", "levels.yaml"));
            // Only the server's copy is edited; with room for 1, the clan, which already holds
            // Alice, cannot take Bob.
            File.WriteAllText(levels, File.ReadAllText(levels).Replace("MaxMembers: 10\n", "MaxMembers: 1\n"));
            session.Server.Expect(@"levels\.yaml reloaded");
            alice.Expect(@"levels\.yaml received from the server");

            alice.Run("clans-accept Bob", "The clan is full: it has room for 1 members");
            // The player uses the server's copy; its own file stays as it was.
            Assert.Equal(own, File.ReadAllText(Path.Combine(alice.Data, "BepInEx", "config", "Clans", "levels.yaml")));
        }

        [Fact]
        public void Settings_set_before_a_start_are_checked_take_effect_and_rule_on_players_without_changing_their_cfg()
        {
            using var session = new Session();
            // The server is stopped first so the edits are read at its next start; RestartServer
            // uses the same data folder.
            session.Server.Quit();
            string cfg = Path.Combine(session.Root, "server", "BepInEx", "config", "BralaDex.Clans.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg)
                .Replace("Creation Fee = 1000", "Creation Fee = 1234").Replace("Global Chat = true", "Global Chat = false"));
            // An item name is checked once the game's items exist.
            string storage = Path.Combine(session.Root, "server", "BepInEx", "config", "Clans", "storage.yaml");
            // An allowed item is swapped for a name that no item in the game has, and the
            // restart's output must report it.
            File.WriteAllText(storage, File.ReadAllText(storage).Replace("- Wood\n", "- MadeUpThing\n"));
            Assert.Contains("AllowedItems has 'MadeUpThing', which is no item in this game", session.RestartServer().Output);

            GameProcess carl = session.Player("Carl", "Steam_203", "Coins:1000");
            // The fee of 1234 and the turned-off global chat come from the server, while Carl's
            // own cfg still says 1000 and true.
            carl.Run("clans-create Bears", "You need 1234 coins for that");
            carl.Run("/g", "Global chat is turned off on this server");
            carl.Quit();
            string own = File.ReadAllText(Path.Combine(carl.Data, "BepInEx", "config", "BralaDex.Clans.cfg"));
            Assert.Contains("Creation Fee = 1000", own);
            Assert.Contains("Global Chat = true", own);
        }
    }
}
