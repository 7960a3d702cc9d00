// Stand-in for the Item Favorite Framework plug-in's API (group loot rolls; the plug-in is not on these machines):
// only what Clans calls, and the plug-in, installed with the host's --mods ItemFavoriteFramework. Without it there are
// no endpoints and no rolls. Installed on the server, a roll runs plainly: the item is dropped at the point given and
// every game is asked; the game of each player in the roll answers with a roll of 1 to 100 (nobody passes here). Once
// all have answered, or after AnswerSeconds, the highest roll wins and the server's roll listeners hear the result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace ItemFavoriteFrameworkAPI
{
    [BepInPlugin(ItemFavorites.PluginGuid, "ItemFavoriteFramework", "1.0.0")]
    public class ItemFavoriteFrameworkPlugin : BaseUnityPlugin
    {
        private void Update() => ItemFavorites.StandInTick();
    }

    public static class ItemFavorites
    {
        internal const string PluginGuid = "BralaDex.ItemFavoriteFramework";
        private const float AnswerSeconds = 10f;

        private sealed class Roll
        {
            public string GroupId;
            public string Prefab;
            public List<long> Players;
            public float Deadline;
            public readonly Dictionary<long, (string Name, int Value)> Answers = new Dictionary<long, (string, int)>();
        }

        private static readonly string[] s_endpoints = { nameof(StartRollForItem), nameof(AddRollListener) };
        private static readonly List<Action<string>> s_listeners = new List<Action<string>>();
        private static readonly Dictionary<string, Roll> s_rolls = new Dictionary<string, Roll>();
        private static ZRoutedRpc s_rpc;
        private static int s_nextRoll;

        private static bool Installed => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        public static bool HasEndpoint(string name) => Installed && s_endpoints.Contains(name);

        public static void AddRollListener(Action<string> listener)
        {
            if (listener != null)
            {
                s_listeners.Add(listener);
            }
        }

        // The players of a roll as a JSON array of ids, e.g. [12,34].
        public static string PlayerIdsToJson(IEnumerable<long> playerIds)
            => "[" + string.Join(",", playerIds.Select(id => id.ToString(CultureInfo.InvariantCulture))) + "]";

        public static bool StartRollForItem(ItemDrop.ItemData item, Vector3 position, string playerIdsJson, string optionsJson,
            out string rollId, out string reason)
        {
            rollId = "";
            reason = "";
            List<long> players = Ids(playerIdsJson);
            if (!Installed || ZNet.instance == null || !ZNet.instance.IsServer() || !Register())
            {
                reason = "unavailable";
            }
            else if (item == null || item.m_dropPrefab == null)
            {
                reason = "invalidItem";
            }
            else if (players.Count == 0)
            {
                reason = "noPlayers";
            }
            if (reason.Length > 0)
            {
                return false;
            }
            var options = Parse(optionsJson) as IDictionary<string, object>;
            ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity);
            rollId = "roll-" + ++s_nextRoll;
            s_rolls[rollId] = new Roll
            {
                GroupId = options != null && options.TryGetValue("groupId", out object group) ? group as string ?? "" : "",
                Prefab = item.m_dropPrefab.name,
                Players = players,
                Deadline = Time.time + AnswerSeconds,
            };
            s_rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "IFF_Roll", rollId, playerIdsJson, item.m_shared.m_name, position);
            return true;
        }

        // Each frame of an installed game: the roll messages are registered once the network is up, and the rolls
        // whose time is out end.
        internal static void StandInTick()
        {
            Register();
            foreach (string id in s_rolls.Where(r => Time.time >= r.Value.Deadline).Select(r => r.Key).ToList())
            {
                End(id);
            }
        }

        private static bool Register()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != s_rpc)
            {
                s_rpc = ZRoutedRpc.instance;
                s_rpc.Register<string, string, string, Vector3>("IFF_Roll", OnRoll);
                s_rpc.Register<string, long, string, int>("IFF_Answer", OnAnswer);
            }
            return s_rpc != null;
        }

        // A player's game: rolls when its player is one of the roll's.
        private static void OnRoll(long sender, string rollId, string playerIdsJson, string itemName, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Ids(playerIdsJson).Contains(player.GetPlayerID()))
            {
                return;
            }
            int value = UnityEngine.Random.Range(1, 101);
            ManualLogSource.StandInWrite(LogLevel.Info, "Item Favorite Framework", player.GetPlayerName() + " rolls " + value + " for " + itemName);
            s_rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "IFF_Answer", rollId, player.GetPlayerID(), player.GetPlayerName(), value);
        }

        // The server: one answer a player; the roll ends when every player has answered.
        private static void OnAnswer(long sender, string rollId, long playerId, string name, int value)
        {
            if (!s_rolls.TryGetValue(rollId, out Roll roll) || !roll.Players.Contains(playerId) || roll.Answers.ContainsKey(playerId))
            {
                return;
            }
            roll.Answers[playerId] = (name, value);
            if (roll.Answers.Count == roll.Players.Count)
            {
                End(rollId);
            }
        }

        private static void End(string rollId)
        {
            Roll roll = s_rolls[rollId];
            s_rolls.Remove(rollId);
            string result = "{\"event\":\"result\",\"side\":\"server\",\"rollId\":\"" + rollId + "\",\"groupId\":\"" + Escape(roll.GroupId)
                + "\",\"prefab\":\"" + Escape(roll.Prefab) + "\",\"outcome\":";
            if (roll.Answers.Count == 0)
            {
                result += "\"allPassed\"}";
            }
            else
            {
                KeyValuePair<long, (string Name, int Value)> winner = roll.Answers.OrderByDescending(a => a.Value.Value).First();
                result += "\"won\",\"winnerId\":" + winner.Key.ToString(CultureInfo.InvariantCulture)
                    + ",\"winnerName\":\"" + Escape(winner.Value.Name) + "\"}";
            }
            foreach (Action<string> listener in s_listeners.ToList())
            {
                listener(result);
            }
        }

        private static List<long> Ids(string json) =>
            Parse(json) is IList<object> ids ? ids.OfType<long>().ToList() : new List<long>();

        private static object Parse(string json)
        {
            try
            {
                return string.IsNullOrEmpty(json) ? null : SimpleJson.SimpleJson.DeserializeObject(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Escape(string text) => (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
