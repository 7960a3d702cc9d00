/*
 * Keeps the mod's YAML config files in one static registry and drives each of them from disk into
 * the game. Init runs once: it sets up ConfigNetwork, adds a tolerant enum converter to
 * YamlFormat, then registers six typed files. As each file is registered, Prepare places it in the
 * mod's config folder and loads it, writing the header and built-in defaults when the file is
 * missing or holds only comments. Prepare then hooks the file to network sync and, where asked, to
 * file watching. Later changes reach a file through ReloadFromDisk, which the watcher drives
 * through a debouncer, or through ApplyEdited, which validates text before loading, saving and
 * broadcasting it. Files and ByPath are the shared state, and Logger filters messages by a level
 * that debug mode raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using Jotunn.Utils;
using Jotunn.Managers;

namespace Clans
{
    /// <summary>
    /// Static registry: Files holds every registered file in registration order, ByPath holds those
    /// Prepare has given a path, and the typed fields below are handles kept for callers.
    /// </summary>
    internal static class YamlConfigManager
    {
        /// <summary>
        /// Set at the start of Init and never cleared; it makes Init run once and tells Register
        /// whether to prepare a file right away.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Registration order; RevalidateAll and the fallback scan in Find walk it in this order.
        /// </summary>
        private static readonly List<YamlConfigFile> Files = new List<YamlConfigFile>();
        /// <summary>
        /// Full path to file, compared case-insensitively; filled only by Prepare once the path is
        /// built, and searched first by Find and by OnWatchedFileChanged.
        /// </summary>
        private static readonly Dictionary<string, YamlConfigFile> ByPath =
            new Dictionary<string, YamlConfigFile>(StringComparer.OrdinalIgnoreCase);

        //One typed accessor per config file. Created in RegisterConfigFiles.
        internal static YamlConfigFile<global::Clans.Settings.RanksSettings> RanksFile;
        internal static YamlConfigFile<global::Clans.Settings.LevelsSettings> LevelsFile;
        internal static YamlConfigFile<global::Clans.Settings.EmblemSettings> EmblemsFile;
        internal static YamlConfigFile<global::Clans.Settings.StorageSettings> StorageFile;
        internal static YamlConfigFile<global::Clans.Settings.ActivitiesSettings> ActivitiesFile;
        internal static YamlConfigFile<global::Clans.Settings.FeastsSettings> FeastsFile;

        //What each file says about itself.
        private const string RanksHeader =
            "#################################################"
            + "\n# Clans - Ranks"
            + "\n#"
            + "\n# The ranks a newly founded clan starts with. Each clan keeps its own copy, which its leader can"
            + "\n# rename, reorder, extend or trim, so editing this file only changes clans founded afterwards."
            + "\n#"
            + "\n#   MaxRanks       int    Most ranks a clan may have (leader and entry rank included). 2 - 16."
            + "\n#   DefaultRanks   list   Top to bottom. The first rank is the leader rank and always has every"
            + "\n#                         permission. The last is the rank new members join at."
            + "\n#     Name         string Shown to players. A $token is translated; anything else is shown as typed."
            + "\n#     Permissions  list   Any of: ManageApplications, Invite, Kick, Promote, Demote, EditInfo,"
            + "\n#                         EditEmblem, ManageWar, StartActivities, UpgradeStorage, StorageDeposit,"
            + "\n#                         StorageWithdraw, TreasuryDonate, TreasuryWithdraw, EditRanks, UpgradeClan,"
            + "\n#                         ClanFeasts"
            + "\n#"
            + "\n# Nobody can kick, promote or demote a member of their own rank or higher.\n#################################################";

        /// <summary>
        /// Every header line starts with '#', so a file holding nothing but its header still counts
        /// as empty in HasNoUsableConfig and is replaced with defaults at startup.
        /// </summary>
        private const string LevelsHeader =
            "#################################################"
            + "\n# Clans - Levels"
            + "\n#"
            + "\n# Clans earn experience from activities and wars. Each entry is one level, starting at level 1."
            + "\n# A clan does not level up by itself: once it has the experience, its members hand in the"
            + "\n# resources (from the Level tab of the Clans window), and a rank with the UpgradeClan permission"
            + "\n# upgrades it, paying TreasuryCost from the clan treasury."
            + "\n#"
            + "\n#   XpRequired          int    Total clan experience needed to reach this level. Level 1 must be 0."
            + "\n#   MaxMembers          int    Most members a clan of this level can have."
            + "\n#   Resources           list   prefab: amount. Items the members hand in to reach this level"
            + "\n#                              (prefab names as the spawn command takes them; case matters)."
            + "\n#   TreasuryCost        int    Coins taken from the clan treasury when upgrading to this level."
            + "\n#   XpShareFraction     0-1    Share of each skill gain clanmates in the same party receive."
            + "\n#   XpShareRange        metres Within which clanmates in the same party share experience."
            + "\n#   XpShareAnyDistance  bool   Clanmates in the same party share at any distance."
            + "\n#"
            + "\n# Party members outside the clan share by the [Experience Sharing] settings in the .cfg; its"
            + "\n# Clanmates Any Distance setting turns XpShareAnyDistance off for every level."
            + "\n# Storage tabs have a minimum clan level (storage.yaml), and so do guild feasts (feasts.yaml).\n#################################################";

        /// <summary>
        /// WriteRawToDisk puts the header above the YAML on every write, so changes made by hand to
        /// the header text on disk are replaced the next time the file is written.
        /// </summary>
        private const string EmblemsHeader =
            "#################################################"
            + "\n# Clans - Emblems"
            + "\n#"
            + "\n# A clan emblem is a background with a symbol on top, each in a colour from the palette."
            + "\n#"
            + "\n#   Backgrounds / Symbols   list of parts"
            + "\n#     Id       string  The part's identity, stored in each clan's emblem. Renaming one resets the"
            + "\n#                      emblems that use it to the default."
            + "\n#     Sprite   string  bundle:<name>   a white image shipped with this mod"
            + "\n#                      vanilla:<name>  an image already in the game, by sprite name"
            + "\n#                      item:<prefab>   an item's inventory icon"
            + "\n#     Tint     bool    Colour the image with the chosen colour. Turn off for coloured images."
            + "\n#   Palette   list     #RRGGBB colours offered in the emblem editor."
            + "\n#   Default            The emblem a new clan starts with: BackId, BackColor, FrontId, FrontColor.\n#################################################";

        /// <summary>
        /// Each header ends in a '#' rule with no trailing newline; the WriteLine in WriteRawToDisk
        /// ends it, so the YAML starts on the next line.
        /// </summary>
        private const string StorageHeader =
            "#################################################"
            + "\n# Clans - Storage"
            + "\n#"
            + "\n# Clan storage tabs hold 20 slots each and are bought in order from the clan treasury by ranks"
            + "\n# with the UpgradeStorage permission."
            + "\n#"
            + "\n#   SharedTabs     list   One entry per tab, in purchase order."
            + "\n#     Cost         int    Coins taken from the clan treasury."
            + "\n#     MinClanLevel int    Clan level needed before the tab can be bought."
            + "\n#   PersonalTab           The upgrade that gives every member a private tab. Cost, MinClanLevel."
            + "\n#"
            + "\n# Removing a tab from this list does not take it from clans that already bought it."
            + "\n#"
            + "\n# Which items may be put into clan storage (shared and personal tabs). Storage goes wherever its"
            + "\n# clan goes, so anything allowed in can be carried across the world, past every portal rule."
            + "\n# Taking items out is never limited, and race chests are never allowed in."
            + "\n#"
            + "\n#   RestrictItems      bool   Only the items below may be put in. Off: any item may."
            + "\n#   AllowUpgradeItems  bool   Every item a clan level asks for (Resources in levels.yaml) may be"
            + "\n#                             put in, so members can gather them in storage before handing them in."
            + "\n#   AllowFeastItems    bool   Every item a guild feast costs (Cost in feasts.yaml, coins aside) may"
            + "\n#                             be put in, so the clan can pay for feasts from its storage."
            + "\n#   AllowedItems       list   More items that may be put in, by prefab name (as the spawn"
            + "\n#                             command takes them; case matters), e.g. Wood, Stone, Resin."
            + "\n#"
            + "\n# Turning clan storage off entirely, so clans only keep coins in their treasury, is the"
            + "\n# [Features] Clan Storage setting in the .cfg.\n#################################################";

        /// <summary>
        /// These headers are text for people editing the files; nothing in this class parses them
        /// back.
        /// </summary>
        private const string ActivitiesHeader =
            "#################################################"
            + "\n# Clans - Activities"
            + "\n#"
            + "\n# Weekly clan activities. Each clan can run each activity once per week (see the Weekly Reset"
            + "\n# section of the .cfg). Lists marked 'per difficulty' have three entries: Easy, Medium, Hard."
            + "\n#"
            + "\n#   DifficultyMultipliers   per difficulty   How much harder Medium and Hard are than Easy."
            + "\n#"
            + "\n#   Rewards (per difficulty, for every activity):"
            + "\n#     ClanXp              Clan experience."
            + "\n#     TreasuryCoins       Coins added to the clan treasury."
            + "\n#     ParticipantCoins    Coins for every participant."
            + "\n#     ParticipantItems    prefab: amount, for every participant."
            + "\n#     MagicItems          Random Epic Loot items for every participant (World Boss only)."
            + "\n#     MagicRarityWeights  Relative chance of Magic, Rare, Epic, Legendary, Mythic."
            + "\n#"
            + "\n#   TrophyHunt"
            + "\n#     TargetCounts        per difficulty   Creature types to hunt."
            + "\n#     KillsPerTarget      per difficulty   Kills of each type needed."
            + "\n#     KillsPerExtraMember float            Extra kills per clan member beyond five."
            + "\n#     BossKills           int              Kills needed when a target is a boss."
            + "\n#     BossChance          0-1              Chance a target is a boss the server has beaten."
            + "\n#     HighestBiomeShare   0-1              Share of targets from the highest biome reached."
            + "\n#     Biomes              list             Biome, RequiredKey (global key), Creatures, Bosses."
            + "\n#"
            + "\n#   Race"
            + "\n#     Tiers               per difficulty   Name, BasePrefab (copied item), Weight."
            + "\n#     ChestsPerMember     per difficulty   Chests per member present at the start."
            + "\n#     DistanceFraction    0-1              Start to destination, as a share of the world's width."
            + "\n#     MinDistance         metres           Never closer than this."
            + "\n#     AllowedBiomes       list             Where the start and destination may be placed."
            + "\n#     TimeLimitMinutes    int"
            + "\n#"
            + "\n#   WorldBoss (needs Star Level System, Epic Loot and Valheim Fortress)"
            + "\n#     Bosses              list    Id, Prefab, FortressCreature (Valheim Fortress' name for it),"
            + "\n#                                 Biome, RequiredKey (only offered once beaten), Enabled."
            + "\n#     Waves               int     Total waves; the last is the boss."
            + "\n#     SpawnPoints         per difficulty   Portals around the totem."
            + "\n#     MaxCreatures        per difficulty   Most creatures in one wave."
            + "\n#     BossHealthMultiplier float  Boss health compared to normal."
            + "\n#     BossModifiers       per difficulty   Star Level System boss abilities."
            + "\n#     BossStars           per difficulty"
            + "\n#     PerParticipantScale float   Extra boss health and wave size per participant beyond one."
            + "\n#     TimeLimitMinutes    int\n#################################################";

        private const string FeastsHeader =
            "#################################################"
            + "\n# Clans - Guild Feasts"
            + "\n#"
            + "\n# Clan members can set out a guild feast from the Level tab of the Clans window. It appears right"
            + "\n# in front of them, anyone may eat from it (clan or not), and it is cleared away after a while."
            + "\n# Each is a copy of a vanilla biome feast, named Guild Feast of the <biome>, whose food is stronger"
            + "\n# and lasts a set time. The member who sets it out pays its cost from their own inventory."
            + "\n#"
            + "\n#   FoodMinutes        int    How long the food lasts once eaten."
            + "\n#   LifetimeMinutes    int    How long a feast stands before it is cleared away. It never runs"
            + "\n#                             out before then: anyone can eat from it as often as the game lets them."
            + "\n#   Feasts             list   One entry per feast offered:"
            + "\n#     Biome            string Meadows, BlackForest, Swamp, Ocean, Mountain, Plains, Mistlands,"
            + "\n#                             Ashlands or DeepNorth (the vanilla feast it copies)."
            + "\n#     MinClanLevel     int    Clan level needed before members can set it out."
            + "\n#     Health           number Health its food gives."
            + "\n#     Stamina          number Stamina its food gives."
            + "\n#     Eitr             number Eitr its food gives. With none of the three set, the food is the"
            + "\n#                             vanilla feast's."
            + "\n#     Cost             list   prefab: amount, taken from the member who sets it out. A rank with"
            + "\n#                             the ClanFeasts permission can have the clan pay instead: Coins from"
            + "\n#                             the clan treasury, everything else from the clan's shared storage"
            + "\n#                             tabs (storage.yaml's AllowFeastItems lets those items be stored)."
            + "\n#"
            + "\n# The .cfg setting [Features] Guild Feasts turns them off entirely.\n#################################################";

        /// <summary>
        /// Exposes the live list, not a copy, so later registrations show up; registering while
        /// someone enumerates it makes the List enumerator throw.
        /// </summary>
        internal static IEnumerable<YamlConfigFile> All
        {
            get
            {
                return Files;
            }
        }


        //Called once at startup. Registers every config file, which for each file:
        //   - creates its folder and points Path at it,
        //   - loads it from disk, writing the built in defaults when missing or empty,
        //   - registers it with ConfigNetwork for sync and ConfigFileWatcher for live reloads.
        internal static void Init()
        {
            if(initialized) { return; }
            // Set before registering, so each Register call below prepares its file at once.
            initialized = true;

            // ConfigNetwork is initialised before RegisterConfigFiles, whose Prepare calls
            // register each file with it.
            ConfigNetwork.Init();
            // Added before the first load, so every file parsed during registration goes through
            // it.
            YamlFormat.AddTypeConverter(new TolerantEnumConverter());

            RegisterConfigFiles();

            // Started after every file has handed its path to the watcher in Prepare.
            ConfigFileWatcher.Initialize();
            // The item names in the files can only be checked once the game's prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += RevalidateAll;
            Logger.LogDebug($"Registered {Files.Count} yaml config files.");
        }

        //Adds a file to the managed set. Returns file for assignment to a field.
        internal static TFile Register<TFile>(TFile file) where TFile : YamlConfigFile
        {
            // A null file is ignored and null returned, so the field it is assigned to stays null.
            if(file == null) { return null; }
            // No duplicate check: the same instance registered twice sits in Files twice and is
            // prepared twice.
            Files.Add(file);

            //Once Init has started, prepare right away.
            if(initialized) { Prepare(file); }

            return file;
        }

        //Finds a YamlConfigFile by a bare file name (e.g. "ranks.yaml") or its full path.
        internal static YamlConfigFile Find(string fileNameOrPath)
        {
            // Null or empty names match nothing.
            if(string.IsNullOrEmpty(fileNameOrPath)) { return null; }

            // A full path is matched, ignoring case, against the paths Prepare set.
            if(ByPath.TryGetValue(fileNameOrPath, out YamlConfigFile byPath))
            {
                return byPath;
            }

            // Otherwise the first file in registration order whose FileName matches, ignoring
            // case, wins; two files with the same name in different sub folders resolve to the
            // earlier one.
            for(int i = 0; i < Files.Count; i++)
            {
                if(string.Equals(Files[i].FileName, fileNameOrPath, StringComparison.OrdinalIgnoreCase))
                {
                    return Files[i];
                }
            }

            return null;
        }

        //The config folder for this mod, created on demand. A subFolder puts everything for one
        //feature in its own folder. Returns the full path.
        internal static string ConfigDirectory(string subFolder = null)
        {
            // Paths.ConfigPath is the BepInEx config folder, so the result is that folder, then
            // ValConfig.cfgFolder, then subFolder when one is given.
            string folder = Path.Combine(Paths.ConfigPath, ValConfig.cfgFolder);
            if(!string.IsNullOrEmpty(subFolder))
            {
                folder = Path.Combine(folder, subFolder);
            }
            // CreateDirectory also succeeds when the folder exists and creates any missing
            // parents, so every call both ensures and returns the folder.
            return Directory.CreateDirectory(folder).FullName;
        }

        //Re-reads file from disk and, if it loaded, publishes the result. A missing file is
        //rewritten with the built in defaults, so there is always a file to edit.
        internal static void ReloadFromDisk(YamlConfigFile file, bool broadcast = true)
        {
            if(file == null) { return; }
            try
            {
                // Checked first so a deleted file is recreated before reading; if that write
                // fails, ReadAllText throws, the catch below logs it and no load happens.
                if(!File.Exists(file.Path))
                {
                    Logger.LogWarning($"{file.FileName} is no longer on disk; rewriting it with this mod's built-in defaults.");
                    RestoreDefaults(file);
                }

                // A failed load returns false and nothing is broadcast; calls from the watcher
                // always ask for a broadcast.
                bool ok = file.LoadFrom(File.ReadAllText(file.Path), ConfigOrigin.LocalFile);
                if(ok && broadcast)
                {
                    ConfigNetwork.Broadcast(file);
                }
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not reload {file.FileName}: {e.Message}");
            }
        }

        //Applies edited YAML text. Everything is checked and validated first and only a clean
        //result is applied, saved and broadcast. A client connected to a server is refused.
        internal static bool ApplyEdited(YamlConfigFile file, string yaml, out string message)
        {
            message = "";
            if(file == null) { message = "no config file was named"; return false; }

            // ZNet.instance is null outside a world, so editing is allowed then; a hosting or
            // dedicated server also passes, and only a connected client stops here.
            if(ZNet.instance != null && !ZNet.instance.IsServer())
            {
                message = $"{file.FileName} belongs to the server; changes have to be sent to it.";
                return false;
            }

            //Check the whole text first (shape and value rules), then build and cross-field check it.
            //Nothing is applied unless everything passes.
            string shapeProblem;
            // A non-null shapeProblem rejects the text before the report is looked at; report
            // errors reject it next, joined with spaces into message.
            ValidationReport checks = file.DryRun(yaml, out shapeProblem);
            if(shapeProblem != null)
            {
                message = $"{file.FileName} was rejected because {shapeProblem}.";
                return false;
            }
            if(checks.HasErrors)
            {
                message = String.Join(" ", checks.Errors.ToArray());
                return false;
            }

            // Loaded only after both checks pass; a load that still fails reports file.LastError,
            // or a generic line when that is null.
            if(!file.LoadFrom(yaml, ConfigOrigin.Api))
            {
                message = file.LastError ?? $"{file.FileName} could not be applied.";
                return false;
            }

            // Writes the edited text as given, below the header, rather than a reserialized copy,
            // so the disk holds exactly what the editor sent.
            bool saved = WriteRawToDisk(file, yaml);
            // Broadcast runs whether or not the save worked, because the new values are already
            // loaded.
            ConfigNetwork.Broadcast(file);
            // Warnings do not block the edit; they come back in message, e.g. warnings "A." and
            // "B." give "A. B.".
            message = checks.Warnings.Count == 0 ? "" : String.Join(" ", checks.Warnings.ToArray());
            if(!saved)
            {
                // A failed save still returns true; the disk warning goes before any warnings, and
                // Trim drops the trailing space when there are none.
                message = ($"{file.FileName} is applied but could not be written to disk, so it reverts "
                    + $"on restart. {message}").Trim();
            }
            return true;
        }

        //The YAML text of value, in the format the file uses. For tools that let players edit a
        //file's settings as text without writing a parser.
        internal static string SerializeForEdit<T>(YamlConfigFile<T> file, T value) where T : class
        {
            // Returns an empty string rather than null for a missing file or value.
            if(file == null || value == null) { return ""; }
            // Only the YAML body is produced here; the header is added by WriteRawToDisk.
            return file.EffectiveFormat.Serializer.Serialize(value);
        }

        //Writes file's built in defaults to disk.
        internal static void RestoreDefaults(YamlConfigFile file)
        {
            // With a null file, null text reaches WriteRawToDisk, which returns false without
            // writing; the result is dropped here, so a failed write shows only in the log.
            WriteRawToDisk(file, file?.SerializeDefaults());
        }

        //Writes whatever is currently loaded to disk, so it outlives the next restart.
        internal static void WriteCurrentToDisk(YamlConfigFile file)
        {
            if(file != null) { file.LastAppliedText = null; }
            // As with RestoreDefaults, a failed write is only logged.
            WriteRawToDisk(file, file?.SerializeCurrent());
        }

        //Writes already serialized YAML to file, with its header where it has one.
        internal static bool WriteRawToDisk(YamlConfigFile file, string serializedYaml)
        {
            // Files without a Path, not yet prepared or whose path could not be built, are never
            // written.
            if(file == null || string.IsNullOrEmpty(file.Path)) { return false; }
            try
            {
                // Recreates the folder in case it was removed after Prepare.
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path));
                // StreamWriter given only a path overwrites the whole file in UTF-8, so anything
                // edited by hand is replaced, header included.
                using(StreamWriter writer = new StreamWriter(file.Path))
                {
                    if(!string.IsNullOrEmpty(file.Header))
                    {
                        writer.WriteLine(file.Header);
                    }
                    // A null or empty serializedYaml writes just a blank line after the header,
                    // which HasNoUsableConfig later counts as empty.
                    writer.WriteLine(serializedYaml);
                }
                // Runs only after the writer is closed, so the watcher is updated with the
                // finished file.
                ConfigFileWatcher.RefreshStamp(file.Path);
                return true;
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not write {file.FileName}: {e.Message}");
                return false;
            }
        }

        //Re-checks every file. A file that throws is logged and the others are still checked.
        internal static void RevalidateAll()
        {
            // Each file has its own try, so one throwing Revalidate does not stop the rest; Init
            // hooks this to OnVanillaPrefabsAvailable, so it runs every time that event fires.
            for(int i = 0; i < Files.Count; i++)
            {
                try
                {
                    Files[i].Revalidate();
                }
                catch(Exception e)
                {
                    Logger.LogError($"Revalidating {Files[i].FileName} threw: {e.Message}");
                }
            }
        }

        //Whether text holds no configuration worth keeping, i.e. it is empty or made up only of
        //comments and document markers. Such a file is replaced with the file's built in
        //defaults at startup.
        internal static bool HasNoUsableConfig(string yamlText)
        {
            // Null, empty or whitespace-only text counts as empty.
            if(string.IsNullOrWhiteSpace(yamlText)) { return true; }

            // Splitting on '\n' and trimming each line also handles '\r\n' endings.
            string[] lines = yamlText.Split('\n');
            for(int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if(line.Length == 0) { continue; }
                // Example: "# Clans - Ranks\n---\n" holds only a comment and a marker and yields
                // true; "MaxRanks: 8" is a usable line and yields false at once.
                if(line.StartsWith("#")) { continue; }
                // Only bare markers are skipped; "--- !x" counts as content.
                if(line == "---" || line == "...") { continue; }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Brings one file into service in four steps, each in its own try so a failure is logged
        /// and later steps still run, except that a failure to build the path ends the method,
        /// since every later step needs it.
        /// </summary>
        private static void Prepare(YamlConfigFile file)
        {
            try
            {
                // Example: ranks.yaml with a null SubFolder lands at ConfigDirectory() followed by
                // ranks.yaml.
                file.Path = Path.Combine(ConfigDirectory(file.SubFolder), file.FileName);
                // Keyed by full path so watcher events, which report paths, find the file; a
                // second file with the same path replaces the first here.
                ByPath[file.Path] = file;
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not prepare {file.FileName}: {e}");
                return;
            }

            try
            {
                // A missing file gets header and defaults; an existing file with only comments,
                // markers or blank lines is overwritten the same way, with a warning because the
                // file on disk is replaced.
                if(!File.Exists(file.Path))
                {
                    Logger.LogDebug($"{file.FileName} missing, writing this mod's built-in defaults.");
                    RestoreDefaults(file);
                }
                else if(HasNoUsableConfig(File.ReadAllText(file.Path)))
                {
                    Logger.LogWarning($"{file.FileName} was empty and has been overwritten with "
                        + $"this mod's built-in defaults. File: {file.Path}");
                    RestoreDefaults(file);
                }

                // Reads the file again, so the text written above is what loads; if writing failed
                // and the file is still missing, an empty string is loaded instead.
                file.LoadFrom(File.Exists(file.Path) ? File.ReadAllText(file.Path) : "", ConfigOrigin.Startup);
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not load {file.FileName}, using this mod's built-in defaults: {e}");
            }

            //Nothing loaded (the file is missing, unreadable, and the built in text did not load
            //either) - fall back so consumers never read an empty config.
            try
            {
                // Runs even when loading threw, so the settings still fall back to the built-in
                // defaults.
                file.UseDefaultsIfUnloaded();
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not apply the built-in defaults for {file.FileName}: {e}");
            }

            try
            {
                // Sync registration and watching share one try, so a failed sync registration also
                // skips watching.
                ConfigNetwork.RegisterFile(file);
                // Only files with Watch set get live reloads; the others change through
                // ApplyEdited or an explicit ReloadFromDisk.
                if(file.Watch)
                {
                    ConfigFileWatcher.Register(file.Path, OnWatchedFileChanged);
                }
            }
            catch(Exception e)
            {
                Logger.LogError($"Could not register {file.FileName} for sync and file watching: {e}");
            }
        }

        //Called for a watched file changed path by ConfigFileWatcher. Bursts of saves can arrive as
        //several events; rely on debouncer to coalesce.
        private static void OnWatchedFileChanged(string path)
        {
            // Paths not in ByPath are ignored.
            if(!ByPath.TryGetValue(path, out YamlConfigFile file))
            {
                return;
            }

            // Scheduled per file so a burst of saves ends in one reload; the reload broadcasts by
            // default.
            global::Clans.Common.ConfigChangeDebouncer.Schedule(file, () => ReloadFromDisk(file));
        }

        //Defines every config file: its name, header, defaults, validation and how it is applied.
        private static void RegisterConfigFiles()
        {
            // Each file follows one pattern: name, header, default builder, validator, and an
            // Apply that passes the parsed settings to the ClansSettings.Apply overload for that
            // type. Because Init set initialized first, each file loads as soon as Register runs,
            // in this order, so when one file is applied the files after it are not yet loaded.
            RanksFile = Register(new YamlConfigFile<global::Clans.Settings.RanksSettings>("ranks.yaml")
            {
                // AllowAdminEdit is set on every file here; Watch and SubFolder are left at
                // whatever YamlConfigFile sets them to by default.
                Header = RanksHeader,
                Defaults = global::Clans.Settings.RanksSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.RanksSettings.Validate,
                AllowAdminEdit = true
            });

            LevelsFile = Register(new YamlConfigFile<global::Clans.Settings.LevelsSettings>("levels.yaml")
            {
                Header = LevelsHeader,
                Defaults = global::Clans.Settings.LevelsSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.LevelsSettings.Validate,
                AllowAdminEdit = true
            });

            EmblemsFile = Register(new YamlConfigFile<global::Clans.Settings.EmblemSettings>("emblems.yaml")
            {
                Header = EmblemsHeader,
                Defaults = global::Clans.Settings.EmblemSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.EmblemSettings.Validate,
                AllowAdminEdit = true
            });

            StorageFile = Register(new YamlConfigFile<global::Clans.Settings.StorageSettings>("storage.yaml")
            {
                Header = StorageHeader,
                Defaults = global::Clans.Settings.StorageSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.StorageSettings.Validate,
                AllowAdminEdit = true
            });

            ActivitiesFile = Register(new YamlConfigFile<global::Clans.Settings.ActivitiesSettings>("activities.yaml")
            {
                Header = ActivitiesHeader,
                Defaults = global::Clans.Settings.ActivitiesSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.ActivitiesSettings.Validate,
                AllowAdminEdit = true
            });

            FeastsFile = Register(new YamlConfigFile<global::Clans.Settings.FeastsSettings>("feasts.yaml")
            {
                Header = FeastsHeader,
                Defaults = global::Clans.Settings.FeastsSettings.BuildDefaults,
                Apply = parsed => global::Clans.Settings.ClansSettings.Apply(parsed),
                Validate = global::Clans.Settings.FeastsSettings.Validate,
                AllowAdminEdit = true
            });
        }
    }

    /// <summary>
    /// Thin filter over Clans.Log: one static Level, shared by every caller, decides which messages
    /// pass.
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// BepInEx's LogLevel values grow as severity falls (Error 2, Warning 4, Info 16, Debug
        /// 32), so the &gt;= checks below pass every message at least as severe as Level.
        /// </summary>
        public static LogLevel Level = LogLevel.Info;

        /// <summary>
        /// Its signature fits an EventHandler, so it can be hooked to a setting's change event; it
        /// rereads ValConfig.EnableDebugMode rather than using the event arguments.
        /// </summary>
        public static void EnableDebugLogging(object sender, System.EventArgs e)
        {
            SetDebugLogging(ValConfig.EnableDebugMode.Value);
        }

        public static void SetDebugLogging(bool state)
        {
            // With either level set here, warnings and errors always pass; only Debug lets
            // LogDebug through.
            Logger.Level = state ? LogLevel.Debug : LogLevel.Info;
        }

        public static void LogDebug(string message)
        {
            // Debug messages go out as info lines tagged [DEBUG], with no space after the tag.
            if(Logger.Level >= LogLevel.Debug) { Clans.Log.LogInfo("[DEBUG]" + message); }
        }

        public static void LogInfo(string message)
        {
            if(Logger.Level >= LogLevel.Info) { Clans.Log.LogInfo(message); }
        }

        public static void LogWarning(string message)
        {
            if(Logger.Level >= LogLevel.Warning) { Clans.Log.LogWarning(message); }
        }

        public static void LogError(string message)
        {
            if(Logger.Level >= LogLevel.Error) { Clans.Log.LogError(message); }
        }
    }
}
