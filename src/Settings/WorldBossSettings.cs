/*
 * Holds the world boss activity settings: a list of bosses, several lists meant per difficulty,
 * and scalar values such as wave count, health multiplier and time limit. BuildDefaults produces
 * seven bosses and three-entry lists, and Validate repairs a loaded copy against such defaults.
 * Find looks a boss up by its Id.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Clans.Server.Model;

namespace Clans.Settings;

public class WorldBossSettings
{
    [DefaultValue(true)] public bool               Enabled                { get; set; } = true;
    public                      List<WorldBossDef> Bosses                 { get; set; } = new();
    [DefaultValue(12)] public   int                Waves                  { get; set; } = 12;
    public                      List<int>          SpawnPoints            { get; set; } = new();
    public                      List<int>          MaxCreatures           { get; set; } = new();
    [DefaultValue(10f)] public  float              BossHealthMultiplier   { get; set; } = 10f;
    /// <summary>
    /// This has no initializer or DefaultValue, unlike the properties around it, so a plain new
    /// WorldBossSettings holds 0 here while BuildDefaults sets 0.15.
    /// </summary>
    public                      float              PerParticipantScale    { get; set; }
    public                      List<int>          BossModifiers          { get; set; } = new();
    public                      List<int>          BossStars              { get; set; } = new();
    [DefaultValue(60)] public   int                TimeLimitMinutes       { get; set; } = 60;
    public                      List<ActivityReward> Rewards              { get; set; } = new();

    /// <summary>
    /// Each call builds new lists, so changing one result does not touch another. Index i of
    /// SpawnPoints, MaxCreatures, BossModifiers, BossStars and Rewards forms one tier; for example,
    /// index 1 pairs 15 spawn points, 30 creatures, 2 modifiers and 3 stars with the 2000-XP
    /// reward. Queen and Fader are present but disabled.
    /// </summary>
    internal static WorldBossSettings BuildDefaults() => new()
    {
        Enabled = true,
        Bosses = new List<WorldBossDef>
        {
            new() { Id = "eikthyr", Prefab = "Eikthyr",      FortressCreature = "Eikthyr",      Biome = Heightmap.Biome.Meadows,     RequiredKey = "defeated_eikthyr" },
            new() { Id = "elder",   Prefab = "gd_king",      FortressCreature = "TheElder",     Biome = Heightmap.Biome.BlackForest, RequiredKey = "defeated_gdking" },
            new() { Id = "bonemass",Prefab = "Bonemass",     FortressCreature = "Bonemass",     Biome = Heightmap.Biome.Swamp,       RequiredKey = "defeated_bonemass" },
            new() { Id = "moder",   Prefab = "Dragon",       FortressCreature = "Moder",        Biome = Heightmap.Biome.Mountain,   RequiredKey = "defeated_dragon" },
            new() { Id = "yagluth", Prefab = "GoblinKing",   FortressCreature = "Yagluth",      Biome = Heightmap.Biome.Plains,     RequiredKey = "defeated_goblinking" },
            new() { Id = "queen",   Prefab = "SeekerQueen",  FortressCreature = "TheQueen",     Biome = Heightmap.Biome.Mistlands,  RequiredKey = "defeated_queen", Enabled = false },
            new() { Id = "fader",   Prefab = "Fader",        FortressCreature = "Fader",        Biome = Heightmap.Biome.AshLands,    RequiredKey = "defeated_fader", Enabled = false },
        },
        Waves = 12,
        SpawnPoints          = new() { 10, 15, 20 },
        MaxCreatures         = new() { 20, 30, 40 },
        BossHealthMultiplier = 10f,
        BossModifiers        = new() { 1, 2, 3 },
        PerParticipantScale  = 0.15f,
        BossStars            = new() { 2, 3, 4 },
        TimeLimitMinutes     = 60,
        Rewards              = new()
        {
            new() { ClanXp = 1000, TreasuryCoins = 500,  ParticipantCoins = 100, MagicItems = 1, MagicRarityWeights = new() { 50, 30, 15, 5, 0 }, ParticipantItems = new() { { "ForestToken", 5 } } },
            new() { ClanXp = 2000, TreasuryCoins = 1000, ParticipantCoins = 200, MagicItems = 2, MagicRarityWeights = new() { 30, 35, 25, 10, 0 }, ParticipantItems = new() { { "ForestToken", 10 }, { "IronBountyToken", 1 } } },
            new() { ClanXp = 4000, TreasuryCoins = 2000, ParticipantCoins = 400, MagicItems = 3, MagicRarityWeights = new() { 10, 30, 35, 20, 5 }, ParticipantItems = new() { { "ForestToken", 20 }, { "IronBountyToken", 2 }, { "GoldBountyToken", 1 } } },
        },
    };

    internal void Validate(ValidationReport report, WorldBossSettings defaults)
    {
        // Each per-difficulty list is handed to ActivitiesSettings.PerDifficulty with its report
        // path and the matching default list, and it is replaced by whatever that call returns.
        SpawnPoints  = ActivitiesSettings.PerDifficulty(report, "WorldBoss.SpawnPoints",   SpawnPoints,  defaults.SpawnPoints);
        MaxCreatures = ActivitiesSettings.PerDifficulty(report, "WorldBoss.MaxCreatures",  MaxCreatures, defaults.MaxCreatures);
        BossModifiers = ActivitiesSettings.PerDifficulty(report, "WorldBoss.BossModifiers", BossModifiers, defaults.BossModifiers);
        BossStars    = ActivitiesSettings.PerDifficulty(report, "WorldBoss.BossStars",     BossStars,    defaults.BossStars);
        Rewards      = ActivitiesSettings.PerDifficulty(report, "WorldBoss.Rewards",       Rewards,      defaults.Rewards);
        // A null or empty list is replaced by the defaults' own list object, not a copy, so both
        // settings objects then share it.
        if (Bosses == null || Bosses.Count == 0)
        {
            report.Warn("WorldBoss.Bosses is empty; using the defaults.");
            Bosses = defaults.Bosses;
        }
        // Any value below 2, such as 0, 1 or a negative number, is replaced by 12 and reported
        // with a warning. A value of 2 or more is kept unchanged.
        if (Waves < 2)
        {
            report.Warn($"WorldBoss.Waves is {Waves}; at least 2 are needed (the last is the boss). Using 12.");
            Waves = 12;
        }
    }

    /// <summary>
    /// Matches Id with case-sensitive string equality and returns the first match, or null when
    /// none matches. Disabled bosses are returned too. Bosses must be non-null, which Validate
    /// ensures.
    /// </summary>
    internal WorldBossDef Find(string id) => Bosses.FirstOrDefault(b => b.Id == id);
}

/// <summary>
/// One boss entry. Id is the key Find uses, and Prefab and FortressCreature are separate names that
/// can differ, as with "gd_king" and "TheElder". Enabled defaults to true.
/// </summary>
public class WorldBossDef
{
    public string          Id               { get; set; } = "";
    public string          Prefab           { get; set; } = "";
    public string          FortressCreature { get; set; } = "";
    public Heightmap.Biome Biome            { get; set; } = Heightmap.Biome.None;
    public string          RequiredKey      { get; set; } = "";
    [DefaultValue(true)] public bool Enabled { get; set; } = true;
}
