using System.Collections.Generic;
using Clans.Core;
using Clans.Net;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    /// Skill xp earned by a player, passed to the other members of that player's party who
    /// are near enough: the same skills, a fraction of the amount. Clanmates use their clan
    /// level's fraction and range, and may be allowed any distance; everyone else uses the
    /// configured values. A per-account budget caps how much earned xp may be shared.
    /// </summary>
    internal static class XpShareService
    {
        private sealed class Budget
        {
            /// <summary>How much earned xp may still be shared. Topped up at the cap's rate.</summary>
            internal float Left;
            /// <summary>
            /// Time of the last top-up, in unscaled seconds.
            /// </summary>
            internal float At;
        }

        private static readonly Dictionary<string, Budget> budgets = new Dictionary<string, Budget>();

        /// <summary>Batches with more entries than this are ignored.</summary>
        private const int MaxEntries = 64;
        /// <summary>
        /// The budget never holds more than this many seconds of the per-second cap.
        /// </summary>
        private const float BudgetSeconds = 30f;

        internal static void Register()
        {
            ClanNet.RegisterServer(Op.SkillXpBatch, OnBatch);
        }

        internal static void Reset()
        {
            budgets.Clear();
        }

        private static void OnBatch(ServerRequest request)
        {
            var entries = request.Body.ReadInt();
            // A bad count ends the batch before any entry is read.
            if (entries <= 0 || entries > MaxEntries)
            {
                return;
            }

            // What the player earned, which is the most this can pass on.
            var gains = new List<KeyValuePair<int, float>>();
            var earned = 0f;
            for (var i = 0; i < entries; i++)
            {
                var skill = request.Body.ReadInt();
                var amount = request.Body.ReadSingle();
                // Bad or non-positive amounts are dropped and do not count toward the earned
                // total.
                if (amount <= 0 || float.IsNaN(amount) || float.IsInfinity(amount))
                {
                    continue;
                }

                gains.Add(new KeyValuePair<int, float>(skill, amount));
                earned += amount;
            }

            if (gains.Count == 0 || !ClansConfig.XpShareEnabled.Value || !PartyService.Enabled)
            {
                return;
            }

            // Only the sender's party members get a share.
            var sender = request.Sender;
            var party = PartyService.PartyOf(sender.Account);
            if (party == null || party.Members.Count < 2)
            {
                return;
            }

            var now = Time.unscaledTime;
            var cap = Mathf.Max(0f, ClansConfig.XpShareMaxFactorPerSecond.Value);
            if (!budgets.TryGetValue(sender.Account, out var budget))
            {
                // A new account starts with one batch interval of budget.
                budget = new Budget { Left = cap * ClansConfig.XpShareBatchSeconds.Value, At = now };
                budgets[sender.Account] = budget;
            }

            // Refills at the cap rate since the last batch. With a cap of 2, 10 s idle and 5 left,
            // the budget is 25, limited to 60.
            budget.Left = Mathf.Min(cap * BudgetSeconds, budget.Left + (now - budget.At) * cap);
            budget.At = now;
            var allowance = Mathf.Min(earned, budget.Left);
            budget.Left -= allowance;
            // Scales every share down by the same ratio. Earned 40 with 10 left gives 0.25.
            var toScale = earned > 0 ? allowance / earned : 0f;
            if (toScale <= 0f)
            {
                return;
            }

            var clan = ClanRules.ClanOf(sender.Account);
            var perks = clan == null ? null : ClanRules.Perks(clan);
            var giverPos = sender.Position;
            foreach (var memberAccount in party.Members)
            {
                if (memberAccount == sender.Account)
                {
                    continue;
                }

                var member = Sessions.Get(memberAccount);
                if (member == null)
                {
                    continue;
                }

                // Clan perks apply only when the member's account is in the sender's clan.
                var sameClan = perks != null && (ClanRules.Account(memberAccount, false)?.ClanId ?? 0L) == clan.Id;
                var fraction = (sameClan ? perks.XpShareFraction : ClansConfig.XpShareFraction.Value) * toScale;
                var range = sameClan ? perks.XpShareRange : ClansConfig.XpShareRange.Value;
                // Any-distance sharing needs both the clan perk and the server setting.
                var anyDistance = sameClan && perks.XpShareAnyDistance && ClansConfig.XpShareClanmatesAnyDistance.Value;

                if (fraction <= 0f || (!anyDistance && Utils.DistanceXZ(giverPos, member.Position) > range))
                {
                    continue;
                }

                // The captured fraction is per member; gains are shared by all members.
                ClanNet.Send(member, Op.SkillXpShare, 0, pkg =>
                {
                    pkg.Write(sender.CharacterName);
                    pkg.Write(gains.Count);
                    foreach (var gain in gains)
                    {
                        pkg.Write(gain.Key);
                        pkg.Write(gain.Value * fraction);
                    }
                });
            }
        }
    }
}
