// Stand-in for the Item Favorite Framework plug-in's API (group loot rolls; the plug-in is not on these
// machines): only what Clans calls. The plug-in is absent, so it offers no endpoints and starts no rolls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ItemFavoriteFrameworkAPI
{
    public static class ItemFavorites
    {
        public static bool HasEndpoint(string name) => false;

        // Roll events come only from the plug-in's rolls, so none ever reaches the listener.
        public static void AddRollListener(Action<string> listener)
        {
        }

        // The players of a roll as a JSON array of ids, e.g. [12,34].
        public static string PlayerIdsToJson(IEnumerable<long> playerIds)
            => "[" + string.Join(",", playerIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + "]";

        public static bool StartRollForItem(ItemDrop.ItemData item, Vector3 position, string playerIdsJson, string optionsJson,
            out string rollId, out string reason)
        {
            rollId = "";
            reason = "unavailable";
            return false;
        }
    }
}
