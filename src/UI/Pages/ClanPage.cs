/*
 * Defines the base for the dialog's pages, plus text formatting shared by them. Attach stores the
 * page root and then calls Bind, so Root and T are only usable after Attach. OnShow refreshes by
 * default. UiFormat turns server timestamps and second counts into localized or short duration
 * text.
 */
using System;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    // One page of the dialog: its canvas prefab, bound to the elements the page code points at.
    internal abstract class ClanPage
    {
        internal abstract string Id { get; }
        internal abstract string Prefab { get; }

        /// <summary>
        /// Set only by Attach.
        /// </summary>
        internal GameObject Root { get; private set; }

        internal void Attach(GameObject root)
        {
            Root = root;
            Bind();
        }

        protected abstract void Bind();
        internal virtual void OnShow() { Refresh(); }
        internal virtual void OnHide() { }
        internal abstract void Refresh();
        internal virtual void Tick() { }
        internal virtual void Destroy() { }

        /// <summary>
        /// Needs Root, and therefore Attach, before use.
        /// </summary>
        protected Transform T { get { return Root.transform; } }

        // The tab of this page: by default the page's own id.
        internal virtual string TabId { get { return Id; } }

        // Pages that are not available right now (for example outside a clan) say so here.
        internal virtual bool AvailableNow() { return true; }
    }

    internal static class UiFormat
    {
        /// <summary>
        /// Future timestamps clamp to 0 and read as "now"; 7200 seconds ago gives hours with the
        /// value 2.
        /// </summary>
        internal static string Ago(long utc)
        {
            long seconds = Math.Max(0, ClanClient.ServerNow - utc);
            if (seconds < 60) return UiBind.Loc("$clans_time_now");
            if (seconds < 60 * 60) return UiBind.Loc("$clans_time_minutes", seconds / 60);
            if (seconds < 60 * 60 * 24) return UiBind.Loc("$clans_time_hours", seconds / 60 / 60);
            return UiBind.Loc("$clans_time_days", seconds / 60 / 60 / 24);
        }

        /// <summary>
        /// 90061 seconds gives "1d 1h" (minutes are dropped), 3700 gives "1h 1m", and anything
        /// under a minute, including 0 or negative, gives "1m".
        /// </summary>
        internal static string Span(long seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
            if (span.TotalDays >= 1) return string.Format("{0}d {1}h", (int)span.TotalDays, span.Hours);
            if (span.TotalHours >= 1) return string.Format("{0}h {1}m", span.Hours, span.Minutes);
            return string.Format("{0}m", Math.Max(1, span.Minutes));
        }

        internal static string RankName(RankDef rank)
        {
            return rank == null ? "" : UiBind.Loc(rank.Name);
        }

        /// <summary>
        /// Only a positive whole number passes. "0", "-5", blank text and values too big for int
        /// all return false.
        /// </summary>
        internal static bool TryParseCoins(string text, out int coins)
        {
            return int.TryParse((text ?? "").Trim(), out coins) && coins > 0;
        }
    }
}
