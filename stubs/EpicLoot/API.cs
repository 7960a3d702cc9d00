// Stand-in for the Epic Loot plug-in (magic items and bounties; the plug-in is not on these machines): the plug-in and
// its API, only what Clans calls (Clans finds it by reflection as "EpicLoot.API, EpicLoot"), plus TakeBounty. A game
// has it once EpicLoot.dll is in its BepInEx/plugins; only then are items rolled magic or bounties taken.
// A magic item keeps its rarity (0 Magic to 4 Mythic) in its custom data; its name and colour are read back from it.
// A bounty is taken with TakeBounty, as at the bounty board: its target creature is put into the world some way off
// the player, and once that creature is dead the bounty is complete (a bounty here has no adds). The player's
// bounties are answered as JSON, and the listeners hear of every change and of each target slain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin(API.PluginGuid, "Epic Loot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        // Each frame: the bounty targets that died.
        private void Update() => API.StandInCheckTargets();
    }

    public static class API
    {
        internal const string PluginGuid = "randyknapp.mods.epicloot";
        private const string RarityKey = "EpicLoot.Rarity";
        private const float BountyRadius = 40f;

        private static readonly string[] s_rarities = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };
        private static readonly string[] s_colors = { "#3FA9F5", "#B2FF59", "#C36BFF", "#FF9F1A", "#FF3D5A" };

        private sealed class Bounty
        {
            public string Id;
            public string MonsterId;
            public string Name;
            public string Biome;
            public Vector3 Position;
            public Character Target;
            public bool Slain;
        }

        private static readonly List<Bounty> s_bounties = new List<Bounty>();
        private static readonly List<Action> s_changed = new List<Action>();
        private static readonly List<Action<string>> s_slain = new List<Action<string>>();

        private static bool Installed => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        // ---- magic items

        // Gear (an item that does not stack) can be magic.
        public static bool CanBeMagicItem(ItemDrop.ItemData item) => Installed && item != null && item.m_shared.m_maxStackSize <= 1;

        public static bool TryMakeMagicItem(ItemDrop.ItemData item, int rarity, float luckFactor, string source)
        {
            if (!CanBeMagicItem(item))
            {
                return false;
            }
            item.m_customData[RarityKey] = Mathf.Clamp(rarity, 0, s_rarities.Length - 1).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        public static bool IsMagicItem(ItemDrop.ItemData item) => Rarity(item) >= 0;

        // The rarity's name before the item's, in the rarity's colour (or the colour given).
        public static string GetItemDecoratedName(ItemDrop.ItemData item, string color)
        {
            int rarity = Rarity(item);
            return rarity < 0 ? item?.m_shared.m_name
                : "<color=" + (color ?? s_colors[rarity]) + ">" + s_rarities[rarity] + " " + item.m_shared.m_name + "</color>";
        }

        public static string GetItemRarityColor(ItemDrop.ItemData item)
        {
            int rarity = Rarity(item);
            return rarity < 0 ? null : s_colors[rarity];
        }

        private static int Rarity(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.TryGetValue(RarityKey, out string text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rarity)
            && rarity >= 0 && rarity < s_rarities.Length ? rarity : -1;

        // ---- bounties

        // Takes a bounty on a creature (its prefab name), as at the bounty board; its id, or null when there is no
        // such creature or no local player.
        public static string TakeBounty(string monsterId)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(monsterId ?? "") : null;
            Player player = Player.m_localPlayer;
            if (!Installed || player == null || prefab == null || prefab.GetComponent<Character>() == null)
            {
                return null;
            }
            // Somewhere 100 to 300 metres from the player.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 at = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(100f, 300f);
            if (WorldGenerator.instance != null)
            {
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            go.SetActive(true);
            Character target = go.GetComponent<Character>();
            var bounty = new Bounty
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                MonsterId = monsterId,
                Name = string.IsNullOrEmpty(target.m_name) ? monsterId : target.m_name,
                Biome = (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z) : Heightmap.Biome.Meadows).ToString(),
                Position = at,
                Target = target,
            };
            s_bounties.Add(bounty);
            Changed();
            return bounty.Id;
        }

        public static string GetActiveBounties()
        {
            return "[" + string.Join(",", s_bounties.Select(b => string.Format(CultureInfo.InvariantCulture,
                "{{\"Id\":\"{0}\",\"MonsterId\":\"{1}\",\"Name\":\"{2}\",\"Biome\":\"{3}\",\"X\":{4},\"Y\":{5},\"Z\":{6},"
                + "\"Radius\":{7},\"Slain\":{8},\"State\":\"{9}\",\"Adds\":[]}}",
                b.Id, Escape(b.MonsterId), Escape(b.Name), b.Biome, b.Position.x, b.Position.y, b.Position.z, BountyRadius,
                b.Slain ? "true" : "false", b.Slain ? "Complete" : "InProgress"))) + "]";
        }

        // Bounty areas are drawn with the map's boss pins.
        public static int GetBountyPinType() => (int)Minimap.PinType.Boss;

        public static bool AddAdventureDataChangedListener(Action listener)
        {
            if (listener != null)
            {
                s_changed.Add(listener);
            }
            return listener != null;
        }

        public static bool AddBountyTargetSlainListener(Action<string> listener)
        {
            if (listener != null)
            {
                s_slain.Add(listener);
            }
            return listener != null;
        }

        // A target counts as slain once it has died (it is gone from the world by then).
        internal static void StandInCheckTargets()
        {
            foreach (Bounty bounty in s_bounties.Where(b => !b.Slain && b.Target.IsDead()).ToList())
            {
                bounty.Slain = true;
                string kill = "{\"BountyId\":\"" + bounty.Id + "\",\"MonsterId\":\"" + Escape(bounty.MonsterId) + "\",\"IsAdd\":false}";
                foreach (Action<string> listener in s_slain.ToList())
                {
                    listener(kill);
                }
                Changed();
            }
        }

        private static void Changed()
        {
            foreach (Action listener in s_changed.ToList())
            {
                listener();
            }
        }

        private static string Escape(string text) => (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
