using Clans.Settings;
using HarmonyLib;

namespace Clans.Client
{
    /// <summary>
    /// War and the clanmate/party settings, judged locally.
    ///
    /// These answer whether an enemy mob takes an interest in a player and whether a clanmate's blow is
    /// allowed to land, judged from the local ClanClient.Wars with a postfix and a prefix.
    /// </summary>
    internal static class Hostility
    {
        internal static bool AtWar(Player attacker, Player victim)
        {
            // Null players or a player against themselves are never at war.
            if (attacker == null || victim == null || attacker == victim)
            {
                return false;
            }
            return ClanClient.ActiveWar(
                ClanClient.ClanIdOf(PlayerMap.AccountOf(attacker)),
                ClanClient.ClanIdOf(PlayerMap.AccountOf(victim))) != null;
        }

        /// <summary>True when the two players are on the same side for the purposes of hitting each other.</summary>
        internal static bool Allies(string firstAccount, string secondAccount)
        {
            // Nobody is their own ally, so self-hits fall through to the game's own rules.
            if (firstAccount == null || secondAccount == null || firstAccount == secondAccount)
            {
                return false;
            }

            if (ClansConfig.BlockPartyDamage.Value)
            {
                var first = ClanClient.RosterOf(firstAccount);
                var second = ClanClient.RosterOf(secondAccount);
                // The local player's party comes from PartyClient, because the roster entry may
                // lag. A party id of 0 means no party and never matches.
                long firstParty = firstAccount == ClanClient.MyAccount
                    ? PartyClient.PartyId
                    : (first != null ? first.PartyId : 0L);
                long secondParty = secondAccount == ClanClient.MyAccount
                    ? PartyClient.PartyId
                    : (second != null ? second.PartyId : 0L);
                if (firstParty != 0 && firstParty == secondParty)
                {
                    return true;
                }
            }

            if (ClansConfig.BlockClanDamage.Value)
            {
                // A clan id of 0 means clanless, so two clanless players are not treated as
                // clanmates.
                long clan = ClanClient.ClanIdOf(firstAccount);
                if (clan != 0 && clan == ClanClient.ClanIdOf(secondAccount))
                {
                    return true;
                }
            }
            return false;
        }

        // --------------------------------------------------------- enemy mobs ---------

        /// <summary>
        /// Two players whose clans are at war are enemies.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static class IsEnemyPatch
        {
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                // Skips the war lookup whenever the game already said enemy or no war is known.
                if (__result || ClanClient.Wars.Count == 0)
                {
                    return;
                }
                // Only ever adds enmity, and never removes one the game itself decided on.
                if (a is Player attacker && b is Player victim && AtWar(attacker, victim))
                {
                    __result = true;
                }
            }
        }

        // ------------------------------------------------------------ hits ------------

        /// <summary>
        /// At war, a player's blow lands whatever the PvP setting; between allies it is dropped.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class DamagePatch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // Only player-on-player hits are judged; everything else, and self-damage, runs
                // unchanged.
                if (hit == null || !(__instance is Player target))
                {
                    return true;
                }
                if (!(hit.GetAttacker() is Player attacker) || attacker == target)
                {
                    return true;
                }

                // A war is consent, so it overrides the wish not to be hurt by your own side.
                if (AtWar(attacker, target))
                {
                    // Setting m_ignorePVP lets the hit land even when the target has PvP off.
                    hit.m_ignorePVP = true;
                    return true;
                }

                // Returning false skips the original RPC_Damage, so the hit is dropped entirely.
                return !Allies(PlayerMap.AccountOf(attacker), PlayerMap.AccountOf(target));
            }
        }
    }
}
