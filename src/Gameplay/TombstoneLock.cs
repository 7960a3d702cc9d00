namespace Clans.Gameplay
{
    using global::Clans.Client;
    using global::Clans.Core;
    using global::Clans.Settings;
    using global::Clans.UI;
    using HarmonyLib;
    using Jotunn.Extensions;
    using UnityEngine;

    /// <summary>
    /// Ties a player's own tombstone to its keeper and the keeper's clan. The keeper may always
    /// open it, clanmates may while it is shared, and everyone else is turned away. The keeper
    /// switches between shared and private with the alternate use key.
    /// </summary>
    internal static class TombstoneLock
    {
        /// <summary>
        /// Keys on the tombstone's ZDO. Stable hashes let every client read and write the same
        /// fields.
        /// </summary>
        private static readonly int OwnerHash = "clans_tomb_owner".GetStableHashCode();
        private static readonly int PrivateHash = "clans_tomb_private".GetStableHashCode();
        private static readonly int ClanHash = ClansPrefabs.ClanKey.GetStableHashCode();
        private const string PrivateRpc = "Clans_TombPrivate";

        /// <summary>
        /// The lock only applies while <see cref="ClansConfig.LockTombstones"/> is on; the
        /// setting is read live.
        /// </summary>
        private static bool Enabled => ClansConfig.LockTombstones.Value;

        /// <summary>
        /// Zero while no game is running, so no real owner id matches it then.
        /// </summary>
        private static long MyPlayerId => Game.instance != null
            ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

        /// <summary>
        /// The account that keeps it: the clan account when we have one.
        /// </summary>
        private static string MyAccount =>
            ClanClient.MyAccount.Length > 0
                ? ClanClient.MyAccount : AccountId.ForLocalUser(Game.instance.GetPlayerProfile().GetName());

        /// <summary>
        /// Null for a missing tombstone or an invalid view. Locked treats null as unlocked, so
        /// callers fall back to the game's own behaviour.
        /// </summary>
        private static ZDO ZdoOf(TombStone tomb)
        {
            var view = tomb != null ? tomb.m_nview : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>
        /// The keeping account; empty for a tombstone that was never stamped.
        /// </summary>
        private static string OwnerOf(ZDO zdo) => zdo.GetString(OwnerHash, string.Empty);

        /// <summary>
        /// Whether the lock applies: the rule is on and a keeper is on record.
        /// </summary>
        private static bool Locked(ZDO zdo) => zdo != null && Enabled && OwnerOf(zdo).Length > 0;

        /// <summary>
        /// Either the game's owner id or the stamped account is enough to count as the keeper.
        /// </summary>
        private static bool IsMine(ZDO zdo)
            => zdo.GetLong(ZDOVars.s_owner, 0L) == MyPlayerId || OwnerOf(zdo) == MyAccount;

        /// <summary>
        /// Whether the local player may take from one: always when it is unlocked or their own,
        /// never when it is private, and otherwise only when the keeper's clan is ours.
        /// </summary>
        internal static bool MayOpen(ZDO zdo)
        {
            // This check runs first, so the private flag never shuts out the keeper.
            if (!Locked(zdo) || IsMine(zdo))
            {
                return true;
            }

            if (zdo.GetBool(PrivateHash, false))
            {
                return false;
            }

            // Zero means no clan. Two clanless players never match, even though ClanOf can also
            // return zero.
            long mine = ClanClient.Me.ClanId;
            return mine != 0L && ClanOf(zdo) == mine;
        }

        /// <summary>
        /// The keeper's clan: from the roster when it lists them, otherwise the one stamped on
        /// the tombstone, unless our own clan's details show the keeper is no longer a member.
        /// </summary>
        private static long ClanOf(ZDO zdo)
        {
            string keeper = OwnerOf(zdo);
            // The roster takes priority over the stamp, so a clan change after death follows the
            // keeper.
            var entry = ClanClient.RosterOf(keeper);
            if (entry != null)
            {
                return entry.ClanId;
            }

            long stamped = zdo.GetLong(ClanHash, 0L);
            var clan = ClanClient.MyClan;
            // Our clan details are used only while they describe the clan we are in now.
            if (clan != null && clan.Id != 0L && clan.Id == ClanClient.Me.ClanId)
            {
                if (clan.Member(keeper) != null)
                {
                    return clan.Id;
                }

                // The tombstone carries our clan, but the keeper is missing from its members. The
                // keeper has left, so the result is no clan.
                if (stamped == clan.Id)
                {
                    return 0L;
                }
            }

            return stamped;
        }

        private static string LockedText(TombStone tomb, ZDO zdo)
        {
            // A private tombstone names its keeper instead of a clan, because clanmates are
            // refused too.
            var clan = zdo.GetBool(PrivateHash, false) ? null : ClanClient.Clan(ClanOf(zdo));
            return clan != null
                ? UiBind.Loc("$clans_tomb_locked_clan", clan.Name)
                : UiBind.Loc("$clans_tomb_locked_owner", tomb.GetOwnerName());
        }

        private static string OwnerLines(ZDO zdo)
        {
            bool inClan = ClanClient.InClan;
            // Outside a clan a tombstone always reads as private, whatever the flag says, and no
            // switch prompt is offered.
            bool sharing = inClan && !zdo.GetBool(PrivateHash, false);
            string state = "\n<color=#B4B4B4>" + UiBind.Loc(sharing ? "$clans_tomb_shared" : "$clans_tomb_private") + "</color>";
            if (!inClan)
            {
                return state;
            }

            // Gamepads in non-classic mode use the alternate-keys binding instead of alt-place.
            string bind = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";
            return state + Localization.instance.Localize(
                "\n[<color=yellow><b>" + bind + " + $KEY_Use</b></color>] "
                + (sharing ? "$clans_tomb_make_private" : "$clans_tomb_make_shared"));
        }

        private static void SetPrivate(TombStone tomb, Humanoid character, bool value)
        {
            // The request goes to the object's owner, which decides. The message shows at once,
            // whether or not the request is accepted.
            tomb.m_nview.InvokeRPC(PrivateRpc, value);
            character.Message(MessageHud.MessageType.Center, value ? "$clans_tomb_now_private" : "$clans_tomb_now_shared");
        }

        /// <summary>
        /// Applied by the object's owner, and only when the request comes from the keeper.
        /// </summary>
        private static void OnSetPrivate(ZNetView view, long sender, bool value)
        {
            // Only the ZDO owner writes the flag, which keeps clients from writing over each
            // other.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            var zdo = view.GetZDO();
            string keeper = OwnerOf(zdo);
            // The local session maps to our own account. Other peers are looked up by session id.
            string who = sender == ZDOMan.GetSessionID() ? MyAccount : PlayerMap.AccountOfPeer(sender);
            if (keeper.Length == 0 || who != keeper)
            {
                return;
            }

            zdo.Set(PrivateHash, value);
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Awake))]
        private static class AwakePatch
        {
            private static void Postfix(TombStone __instance)
            {
                var view = __instance.m_nview;
                if (view == null || !view.IsValid())
                {
                    return;
                }

                // The handler is registered in every tombstone's Awake, so each client that holds
                // the object can receive the request.
                view.Register<bool>(PrivateRpc, (sender, value) => OnSetPrivate(view, sender, value));
            }
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
        private static class SetupPatch
        {
            private static void Postfix(TombStone __instance, long ownerUID)
            {
                var zdo = ZdoOf(__instance);
                // Only the client whose player died does the stamping, so the account and clan
                // recorded are the dead player's own. A tombstone that is never stamped stays
                // unlocked.
                if (zdo == null || Game.instance == null || ownerUID != MyPlayerId)
                {
                    return;
                }

                zdo.Set(OwnerHash, MyAccount);
                zdo.Set(ClanHash, ClanClient.Me.ClanId);
                // The starting share state comes from the keeper's local setting.
                zdo.Set(PrivateHash, ClansConfig.PrivateTombstones.Value);
            }
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
        private static class HoverPatch
        {
            private static void Postfix(TombStone __instance, ref string __result)
            {
                // An empty result means the game shows nothing, and that is left alone.
                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }

                var zdo = ZdoOf(__instance);
                if (!Locked(zdo))
                {
                    return;
                }

                if (IsMine(zdo))
                {
                    __result += OwnerLines(zdo);
                    return;
                }

                if (!MayOpen(zdo))
                {
                    // The name and owner only, without the use prompt.
                    __result = Localization.instance.Localize(__instance.m_text + " " + __instance.GetOwnerName())
                               + "\n<color=#B4B4B4>" + LockedText(__instance, zdo) + "</color>";
                }
            }
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
        private static class InteractPatch
        {
            private static bool Prefix(TombStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Held interactions go to the game unchanged.
                if (hold)
                {
                    return true;
                }

                var zdo = ZdoOf(__instance);
                // An empty tombstone is left to the game's own handling.
                if (!Locked(zdo) || __instance.m_container.GetInventory().NrOfItems() == 0)
                {
                    return true;
                }

                if (IsMine(zdo))
                {
                    // Plain use opens the tombstone as usual. The alternate key switches sharing
                    // only inside a clan, matching the prompt in OwnerLines.
                    if (!alt || !ClanClient.InClan)
                    {
                        return true;
                    }

                    SetPrivate(__instance, character, !zdo.GetBool(PrivateHash, false));
                    // The interaction counts as handled, and the game's Interact is skipped.
                    __result = true;
                    return false;
                }

                if (MayOpen(zdo))
                {
                    return true;
                }

                character.Message(MessageHud.MessageType.Center, LockedText(__instance, zdo));
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
        private static class AccessPatch
        {
            private static void Postfix(Container __instance, long playerID, ref bool __result)
            {
                // This check only narrows access that was already granted, and only for the local
                // player.
                if (!__result || !Enabled || playerID != MyPlayerId)
                {
                    return;
                }

                // A tombstone the local player may not open refuses container access too.
                var tomb = __instance.GetComponent<TombStone>();
                if (tomb != null && !MayOpen(ZdoOf(tomb)))
                {
                    __result = false;
                }
            }
        }
    }
}
