using System.Collections.Generic;
namespace Clans.Settings
{
    /// <summary>
    /// One reward set; the activity settings keep three, one per difficulty.
    /// </summary>
    public class ActivityReward
    {
        public int ClanXp { get; set; }
        /// <summary>Reward pool coins.</summary>
        public int TreasuryCoins { get; set; }
        /// <summary>Direct coins to each participant.</summary>
        public int ParticipantCoins { get; set; }
        /// <summary>
        /// How many magic items are drawn from the biome pools.
        /// </summary>
        public int MagicItems { get; set; }
        /// <summary>Direct prefab items to each participant.</summary>
        public Dictionary<string, int> ParticipantItems { get; set; } = new();
        /// <summary>Rarity weights for the magic items.</summary>
        public List<int> MagicRarityWeights { get; set; } = new();
    }
}
