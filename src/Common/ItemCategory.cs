/*
 * Groups items by weapon or tool kind, numbered 0 through 12 in declared order.
 */
namespace Clans.Common
{
    internal enum ItemCategory
    {
        Arrows,
        Atgeirs,
        Axes,
        Hammers,
        Shields,
        Swords,
        Bows,
        Spears,
        Knives,
        Maces,
        Fists,
        Pickaxes,
        Magics,
    }
}
