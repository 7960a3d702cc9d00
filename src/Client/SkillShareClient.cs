/*
 * Sums the local player's skill gains per skill through a RaiseSkill postfix, and Tick sends them
 * as one SkillXpBatch report per interval. OnShare applies gains shared by the server through the
 * same RaiseSkill call, with applyingShare set so that the postfix skips them.
 */
using System;
using System.Collections.Generic;
using Clans.Net;
using Clans.Server;
using Clans.Settings;

namespace Clans.Client
{
    // Batches the local player's skill gains per skill and reports them to the server for
    // sharing with the party. Shares received from the server are applied without being
    // shared again, lest the feature form a feedback loop.
    internal static class SkillShareClient
    {
        /// <summary>
        /// Summed raise factors per skill since the last flush.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, float> pending = new Dictionary<Skills.SkillType, float>();
        private static bool applyingShare;
        /// <summary>
        /// Starts at 0, so the first Tick after Reset checks pending at once.
        /// </summary>
        private static float flushTimer;

        internal static void Init()
        {
            ClanNet.RegisterClient(Op.SkillXpShare, OnShare);
        }

        internal static void Reset()
        {
            pending.Clear();
            flushTimer = 0f;
        }

        // Sends pending gains once per configured batch interval; gains collected while
        // not in a party are dropped.
        internal static void Tick(float dt)
        {
            flushTimer -= dt;
            if (flushTimer > 0f)
            {
                return;
            }
            // The interval restarts even when nothing is sent.
            flushTimer = ClansConfig.XpShareBatchSeconds.Value;
            if (pending.Count == 0)
            {
                return;
            }
            if (!PartyClient.InParty)
            {
                pending.Clear();
                return;
            }
            // Copied before clearing, because the lambda writes this copy and not the live
            // dictionary.
            var batch = new List<KeyValuePair<Skills.SkillType, float>>(pending);
            pending.Clear();
            ClanRequests.Report(Op.SkillXpBatch, pkg =>
            {
                // The layout is a count followed by pairs of skill id (int) and factor (float).
                pkg.Write(batch.Count);
                foreach (var entry in batch)
                {
                    pkg.Write((int)entry.Key);
                    pkg.Write(entry.Value);
                }
            });
        }

        private static void OnShare(uint reqId, ZPackage body)
        {
            var sourceName = body.ReadString();
            var count = body.ReadInt();
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            // Every entry is read even when it is skipped, which keeps the package position
            // aligned.
            for (var i = 0; i < count; i++)
            {
                var skill = (Skills.SkillType)body.ReadInt();
                var factor = body.ReadSingle();
                if (skills == null || factor <= 0f || skills.GetSkillDef(skill) is null)
                {
                    continue;
                }
                if (ClansConfig.IsSkillExcluded(skill))
                {
                    continue;
                }
                // The flag is set only around this call, and finally clears it even if RaiseSkill
                // throws.
                applyingShare = true;
                try
                {
                    skills.RaiseSkill(skill, factor);
                }
                finally
                {
                    applyingShare = false;
                }
            }
            Logger.LogDebug($"Received a skill share from {sourceName} ({count} skills).");
        }

        [HarmonyLib.HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class RaiseSkillPatch
        {
            private static void Postfix(Skills __instance, Skills.SkillType skillType, float factor)
            {
                if (applyingShare || factor <= 0f || skillType == Skills.SkillType.None)
                {
                    return;
                }
                // Only the local player's own skill raises are batched.
                if (__instance.m_player == null || __instance.m_player != Player.m_localPlayer)
                {
                    return;
                }
                if (!PartyClient.InParty || !ClansConfig.XpShareEnabled.Value)
                {
                    return;
                }
                if (ClansConfig.IsSkillExcluded(skillType))
                {
                    return;
                }
                // A missing skill reads as 0, so the first gain starts the sum.
                pending.TryGetValue(skillType, out var total);
                pending[skillType] = total + factor;
            }
        }
    }
}
