using System.Collections.Generic;
using Clans.Client;
using Clans.Net;
using Clans.Settings;
using Clans.UI;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Clans.Gameplay;

// A banner is an ordinary piece, but its cloth shows the emblem of the clan it was placed for.
internal sealed class ClanBanner : MonoBehaviour, Hoverable, IPlaced
{
    internal static void Init()
    {
        ClanClient.DirectoryChanged += OnClansChanged;
        ClanClient.AccountChanged += OnClansChanged;
        ClansSettings.Changed += OnSettingsChanged;
        ClansConfig.EnableBanners.SettingChanged += (_, _) => UpdateMenu();
    }

    // no clan, no banner: `TryPlacePiece` checks the same thing
    internal static bool CanBuild => ClansConfig.EnableBanners.Value && ClanClient.InClan;

    // ---- the clan's cloth -------------------------------------------------

    private static readonly HashSet<ClanBanner> shown = new();

    private ZNetView view = null!;
    private Piece piece = null!;

    private BannerArt.Cloth? cloth;
    private BannerArt.Fabric? fabric;
    private BannerArt.Art? art;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        piece = GetComponent<Piece>();

        // A headless server draws nothing, so it keeps no cloth and never joins the redraw set.
        if (GUIManager.IsHeadless())
        {
            return;
        }

        cloth = BannerArt.FindCloth(gameObject);
        fabric = BannerArt.FabricOf(cloth, ClansPrefabs.BannerOf(Utils.GetPrefabName(gameObject)));
        // A piece with no known fabric stays plain and is never redrawn.
        if (fabric is null)
        {
            cloth = null;
            return;
        }

        shown.Add(this);
        Redraw();
    }

    private void OnDestroy()
    {
        shown.Remove(this);
        BannerArt.Release(art);
        art = null;
    }

    /// <summary>
    /// The ZDO's clan id wins; only without a ZDO or key does the local player's own clan stand in.
    /// </summary>
    private long ClanId => (view != null ? view.GetZDO() : null)?.GetLong(ClansPrefabs.ClanKey) ?? ClanClient.Me.ClanId;

    // owner-write: the clan the banner speaks for
    public void OnPlaced()
    {
        ZDO? zdo = view != null ? view.GetZDO() : null;
        if (zdo is null)
        {
            return;
        }

        zdo.Set(ClansPrefabs.ClanKey, ClanClient.Me.ClanId);
        Redraw();
    }

    private void Redraw()
    {
        if (cloth is null)
        {
            return;
        }

        // acquire the replacement before releasing the old one, so an unchanged art
        // is not freed in between
        BannerArt.Art? replaced = BannerArt.Acquire(fabric!, ClanClient.Clan(ClanId)?.Emblem);
        BannerArt.Release(art);
        art = replaced;
        BannerArt.Show(cloth, fabric!, art);
    }

    private static void RedrawAll()
    {
        foreach (ClanBanner banner in shown)
        {
            banner.Redraw();
        }
    }

    // ---- the buildable set ------------------------------------------------

    // membership or the cloth's looks changed; `UpdateMenu` returns early when neither
    // differs from what it last saw
    private static void OnClansChanged()
    {
        if (GUIManager.IsHeadless())
        {
            return;
        }

        RedrawAll();
        UpdateMenu();
    }

    private static void OnSettingsChanged()
    {
        if (GUIManager.IsHeadless() || !BannerArt.CatalogChanged())
        {
            return;
        }

        RedrawAll();

        // the menu's icons were built from the previous catalogue, so force a rebuild
        menuKey = null;
        UpdateMenu();
    }

    private static bool menuAllowed;

    /// <summary>
    /// Starts as the empty key with menuAllowed false, so a first call with no clan and banners
    /// disabled changes nothing.
    /// </summary>
    private static string? menuKey = "";

    // the icons made here, so a rebuild can drop the previous ones instead of leaking a sprite per banner
    private static readonly List<Sprite> menuIcons = new();

    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class MenuPatch
    {
        /// <summary>
        /// Runs after the game fills the available list, removing the banners whenever CanBuild is
        /// false.
        /// </summary>
        private static void Postfix(PieceTable __instance)
        {
            if (CanBuild)
            {
                return;
            }

            foreach (Prefabs.BannerPiece banner in Prefabs.BannerPieces)
            {
                // Categories are searched only when the piece was actually in the available list.
                if (__instance.m_availablePieces.Remove(banner.Piece))
                {
                    foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
                    {
                        category.Remove(banner.Piece);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class PlacePatch
    {
        /// <summary>
        /// Blocks placing a banner without a clan even if the menu still offered one; other pieces
        /// pass through untouched.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (CanBuild || !Prefabs.IsBanner(piece))
            {
                return true;
            }

            __instance.Message(MessageHud.MessageType.Center, "$clans_banner_need_clan");
            // With the original skipped, __result is reported as a failed placement.
            __result = false;
            return false;
        }
    }

    // ---- the rest ---------------------------------------------------------

    public string GetHoverName() => Localization.instance.Localize(piece != null ? piece.m_name : "$clans_banner_white");

    public string GetHoverText()
    {
        ClanSummary? clan = ClanClient.Clan(ClanId);
        string clanLine = clan != null ? clan.Name : Localization.instance.Localize("$clans_banner_no_clan");
        return GetHoverName() + "\n" + clanLine;
    }

    public float GetHoverOffset() => 0f;

    // offers or withholds the banners in the build menu, and repaints their icons with the clan's emblem
    private static void UpdateMenu()
    {
        if (Prefabs.BannerPieces.Count == 0 || GUIManager.IsHeadless())
        {
            return;
        }

        bool allowed = CanBuild;
        ClanSummary? clan = allowed ? ClanClient.Clan(ClanClient.Me.ClanId) : null;

        string key = clan != null ? BannerArt.Key(clan.Emblem) : "";
        if (allowed == menuAllowed && key == menuKey)
        {
            return;
        }

        menuAllowed = allowed;
        menuKey = key;

        // Icons from the last build are destroyed before new ones are made; vanilla icons are
        // never added here, so they survive.
        foreach (Sprite icon in menuIcons)
        {
            BannerArt.DestroyIcon(icon);
        }
        menuIcons.Clear();

        foreach (Prefabs.BannerPiece banner in Prefabs.BannerPieces)
        {
            // no clan, or a banner without a known fabric, keeps its vanilla icon
            BannerArt.Fabric? palette = clan != null ? BannerArt.FabricOf(BannerArt.FindCloth(banner.Piece.gameObject), banner.Variant) : null;
            Sprite? repainted = palette != null ? BannerArt.Icon(palette, clan!.Emblem) : null;
            banner.Piece.m_icon = repainted != null ? repainted : banner.VanillaIcon;
            if (repainted != null)
            {
                menuIcons.Add(repainted);
            }
        }

        Player? local = Player.m_localPlayer;
        if (local != null)
        {
            // Makes the game rebuild its list, which also runs MenuPatch again.
            local.UpdateAvailablePiecesList();
        }
    }
}
