namespace Clans.Server
{
    /// <summary>
    /// How large the world is: the biome index samples it out to TotalRadius, activities are
    /// placed inside PlayableRadius, and Stretch (how much wider than usual the biomes are) widens
    /// the index's cells.
    /// </summary>
    internal static class WorldExtent
    {
        // A world of the game's usual size, until a loaded world says otherwise.
        private const float DefaultRadius = 10000f;

        internal static float TotalRadius { get; private set; } = DefaultRadius;
        internal static float PlayableRadius { get; private set; } = DefaultRadius;
        internal static float Stretch { get; private set; } = 1f;

        internal static void Reset()
        {
            TotalRadius = DefaultRadius;
            PlayableRadius = DefaultRadius;
            Stretch = 1f;
        }

        /// <summary>
        /// Reads the loaded world's size; without a world the values are left as they are.
        /// </summary>
        internal static void Refresh()
        {
            if (WorldGenerator.instance == null)
            {
                return;
            }
            // Land ends at the world's radius and only ocean lies past it, so the whole world and
            // its playable disc are the same size; the biomes keep their usual widths.
            PlayableRadius = WorldGenerator.WorldRadius;
            TotalRadius = WorldGenerator.WorldRadius;
            Stretch = 1f;
        }

        internal static string Describe()
        {
            return $"world radius {TotalRadius:0} m, playable {PlayableRadius:0} m, stretch {Stretch:0.##}";
        }
    }
}
