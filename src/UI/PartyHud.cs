/*
 * Creates the party frame and the invite toast once under the game HUD's root, then drives both
 * from Update. Each frame it runs the toast's countdown bar and fade, and every RefreshSeconds it
 * rebuilds the frame's contents and placement. Ensure builds the single instance once the HUD and
 * both prefabs exist. Build instantiates both, measures the toast's offset and gap from the frame,
 * subscribes to invite and position changes, and registers the frame with HudLayout so it can be
 * moved, saved and reset. PlaceFrame positions the frame and FollowFrame keeps the toast next to
 * it, while OnInvites chooses which invite to toast.
 */
using System.Collections.Generic;
using Clans.Client;
using Clans.Net;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    // The party frame, the raid's other squads listed under it, and the invite toast.
    //
    // Parented to Hud.m_rootObject, so it shows whenever the HUD does.
    //
    // The frame is rebuilt every RefreshSeconds; the toast's timer and fade run
    // every frame.
    internal sealed class PartyHud : MonoBehaviour
    {
        /// <summary>
        /// Update counts refreshTimer down by unscaled delta time, so the frame refreshes about
        /// four times a second whatever the time scale.
        /// </summary>
        private const float RefreshSeconds = .25f;
        // The toast fades out over its last FadeSeconds.
        private const float FadeSeconds = .6f;
        /// <summary>
        /// Handed to HudLayout as the frame's EmptySize, together with HasContent, which reports
        /// whether the frame is active.
        /// </summary>
        private static readonly Vector2 EmptySize = new Vector2(240, 140);
        /// <summary>
        /// The one live PartyHud. Ensure returns early while it is set, and OnDestroy clears it
        /// only if it still refers to the object being destroyed.
        /// </summary>
        private static PartyHud instance;
        /// <summary>
        /// Ids of invites already toasted. Ids are only ever added, so each invite is toasted at
        /// most once for this component's life.
        /// </summary>
        private readonly HashSet<long> toasted = new HashSet<long>();

        private GameObject frame;
        private RectTransform frameRect;
        private HudLayout.Movable movable;
        /// <summary>
        /// The prefab's anchored position, restored by PlaceFrame when no saved position parses.
        /// </summary>
        private Vector2 defaultFrame;
        /// <summary>
        /// The toast's local position relative to the frame, reapplied by FollowFrame whenever the
        /// frame moves.
        /// </summary>
        private Vector3 toastOffset;
        private float toastGap;
        private TemplateList members, raid;

        private GameObject toast;
        private CanvasGroup toastGroup;
        private Image toastTimer;
        /// <summary>
        /// Unscaled times at which the toast was shown and at which it ends. UpdateToast uses their
        /// difference as the full length of the bar.
        /// </summary>
        private float toastShown, toastUntil;
        private float refreshTimer;

        // Only finishes once the HUD and the prefabs are up; until then callers
        // simply call again.
        internal static void Ensure()
        {
            // Nothing is created before the prefab check passes, so an early return leaves no
            // half-built state and a later call starts over.
            if (instance != null || Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                return;
            }

            GameObject framePrefab = ClansAssets.Prefab("Clans_HUD_PartyFrame");
            GameObject toastPrefab = ClansAssets.Prefab("Clans_HUD_InviteToast");
            if (framePrefab == null || toastPrefab == null)
            {
                return;
            }

            // A container stretched over the whole HUD root, so the frame and the toast are
            // positioned within the full HUD area.
            GameObject go = new GameObject("Clans_PartyHud", typeof(RectTransform));
            go.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            instance = go.AddComponent<PartyHud>();
            instance.Build(framePrefab, toastPrefab);
        }

        private void Build(GameObject framePrefab, GameObject toastPrefab)
        {
            frame = Instantiate(framePrefab, transform, false);
            ClansStyle.Apply(frame);
            members = new TemplateList(UiBind.Find(frame.transform, "Members"), "Member");
            raid = new TemplateList(UiBind.Find(frame.transform, "Raid"), "Item");
            // Both start hidden: RefreshFrame decides whether the frame shows, and ShowToast
            // decides whether the toast shows.
            frame.SetActive(false);

            toast = Instantiate(toastPrefab, transform, false);
            ClansStyle.Apply(toast);
            toastGroup = toast.GetComponent<CanvasGroup>();
            toastTimer = UiBind.Get<Image>(toast.transform, "Timer/Bar/Fill");
            toast.SetActive(false);

            frameRect = (RectTransform)frame.transform;
            RectTransform toastRect = (RectTransform)toast.transform;
            defaultFrame = frameRect.anchoredPosition;
            toastOffset = toastRect.localPosition - frameRect.localPosition;

            // The gap between the frame and the toast, measured from the prefabs as
            // placed rather than assumed.
            float frameTop = frameRect.localPosition.y + (1f - frameRect.pivot.y) * frameRect.rect.height;
            float toastBottom = toastRect.localPosition.y - toastRect.pivot.y * toastRect.rect.height;
            // Example: a frame at y 0 with pivot 0.5 and height 100 has its top at 50, and a toast
            // at y 90 with pivot 0.5 and height 60 has its bottom at 60, giving a gap of 10.
            // Prefabs that overlap give a negative gap, which is raised to 4.
            toastGap = Mathf.Max(4f, toastBottom - frameTop);

            // Both handlers are removed in OnDestroy, so a destroyed HUD is not called back.
            PartyClient.InvitesChanged += OnInvites;
            ClansConfig.PartyFramePosition.SettingChanged += OnPositionChanged;

            movable = new HudLayout.Movable
            {
                Label = "$clans_layout_party",
                Rect = frameRect,
                EmptySize = EmptySize,
                HasContent = () => frame.activeSelf,
                Place = PlaceFrame,
                Save = () =>
                {
                    // Saves the frame's current placement as a formatted screen fraction, which
                    // PlaceFrame later reads back through TryParse.
                    ClansConfig.PartyFramePosition.Value = HudLayout.Format(HudLayout.FractionOf(frameRect));
                },
                Reset = () =>
                {
                    // Clears the saved position and places the frame at once instead of waiting
                    // for the next refresh.
                    ClansConfig.PartyFramePosition.Value = "";
                    PlaceFrame();
                },
            };
            HudLayout.Register(movable);
            // Places the frame now, before the first Update runs.
            PlaceFrame();
        }

        private void OnDestroy()
        {
            PartyClient.InvitesChanged -= OnInvites;
            ClansConfig.PartyFramePosition.SettingChanged -= OnPositionChanged;
            HudLayout.Unregister(movable);
            // Destroying a second PartyHud must not clear the reference to the live one.
            if (instance == this)
            {
                instance = null;
            }
        }

        // The saved fraction; only while not editing - the editor owns the placement
        // then, and a setting change arriving mid-drag must not move the frame out
        // from under the cursor.
        private void OnPositionChanged(object sender, System.EventArgs e)
        {
            if (!HudLayout.Editing)
            {
                PlaceFrame();
            }
        }

        // The saved spot when there is one, otherwise the prefab's own position;
        // then clamped to the screen.
        private void PlaceFrame()
        {
            if (HudLayout.TryParse(ClansConfig.PartyFramePosition.Value, out Vector2 spot))
            {
                HudLayout.ApplyFraction(frameRect, spot);
            }
            else if (frameRect.anchoredPosition != defaultFrame)
            {
                frameRect.anchoredPosition = defaultFrame;
            }
            // The toast is positioned only after this clamp, so it follows the frame's final spot.
            HudLayout.Clamp(frameRect, movable.Size);
            FollowFrame();
        }

        // The toast keeps its offset from the frame; if that would take it past the
        // top of the screen, it moves under the frame instead.
        private void FollowFrame()
        {
            RectTransform toastRect = (RectTransform)toast.transform;
            Vector2 toastSize = toastRect.rect.size;
            Rect screen = ((RectTransform)toastRect.parent).rect;

            // The toast starts at the frame's position plus the offset measured in Build.
            Vector3 spot = frameRect.localPosition + toastOffset;

            // The frame's bottom is taken from movable.Size rather than from the rect's own
            // height.
            float frameBottom = frameRect.localPosition.y - frameRect.pivot.y * movable.Size.y;
            // Example: a frame at y -200 with pivot 0.5 and size height 120 has its bottom at
            // -260. With a gap of 10 and a 60-high toast pivoted at 0.5, the toast's centre goes
            // to -260 - 10 - 30 = -300.
            float below = frameBottom - toastGap - (1f - toastRect.pivot.y) * toastSize.y;
            // The toast moves below the frame only when its top edge would pass the container's
            // top.
            if (spot.y + (1f - toastRect.pivot.y) * toastSize.y > screen.yMax)
            {
                spot.y = below;
            }
            // z is zeroed so the frame's depth does not carry into the sum.
            spot.z = 0f;

            if (toastRect.localPosition != spot)
            {
                toastRect.localPosition = spot;
            }
            HudLayout.Clamp(toastRect, toastSize);
        }

        // The newest invite we have not toasted yet.
        private void OnInvites()
        {
            PartyClient.InviteInfo newest = null;
            foreach (PartyClient.InviteInfo invite in PartyClient.Invites)
            {
                if (toasted.Contains(invite.Id))
                {
                    continue;
                }
                // Only the chosen invite is added to toasted, so an older untoasted invite can
                // still be picked on a later InvitesChanged.
                if (newest == null || invite.ReceivedAt > newest.ReceivedAt)
                {
                    newest = invite;
                }
            }

            if (newest == null)
            {
                // Every invite is gone: let the toast fade out.
                if (toast.activeSelf && PartyClient.Invites.Count == 0)
                {
                    // This runs only when no invites remain; if some remain but all were toasted,
                    // the toast keeps its own timer. Min keeps an earlier end: a toast with 5 s
                    // left now ends in 0.6 s, and its alpha falls from 1 to 0 over that time.
                    toastUntil = Mathf.Min(toastUntil, Time.unscaledTime + FadeSeconds);
                }
                return;
            }

            toasted.Add(newest.Id);
            ShowToast(newest);
        }

        private void ShowToast(PartyClient.InviteInfo invite)
        {
            Transform t = toast.transform;
            UiBind.SetText(t, "Title", UiBind.Loc(invite.Raid ? "$clans_invite_raid_title" : "$clans_invite_party_title"));
            UiBind.SetText(t, "Body", invite.Raid
                ? UiBind.Loc("$clans_invite_raid_body", invite.FromName)
                : UiBind.Loc("$clans_invite_party_body", invite.FromName, invite.MemberCount, ClansConfig.MaxPartySize.Value));

            // Resetting the start time restarts the bar when a new invite replaces a toast that is
            // still showing.
            toastShown = Time.unscaledTime;
            // The toast lasts at least two seconds, so a setting of 0.5 still shows it for 2 s.
            toastUntil = Time.unscaledTime + Mathf.Max(2f, ClansConfig.InviteToastSeconds.Value);
            toast.SetActive(true);
        }

        private void Update()
        {
            UpdateToast();

            refreshTimer -= Time.unscaledDeltaTime;
            if (refreshTimer > 0f)
            {
                return;
            }
            // refreshTimer starts at zero, so the first Update after creation refreshes
            // immediately.
            refreshTimer = RefreshSeconds;
            RefreshFrame();
        }

        private void UpdateToast()
        {
            if (toast == null || !toast.activeSelf)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now >= toastUntil)
            {
                toast.SetActive(false);
                return;
            }

            // The 0.01 floor keeps the division defined, and the bar runs from 1 down to 0 over
            // the toast's life.
            float span = Mathf.Max(.01f, toastUntil - toastShown);
            UiBind.SetBar(toastTimer, (toastUntil - now) / span);
            if (toastGroup != null)
            {
                // Alpha stays at 1 until the last FadeSeconds: with 0.3 s left it is 0.5.
                toastGroup.alpha = Mathf.Clamp01((toastUntil - now) / FadeSeconds);
            }
        }

        private void RefreshFrame()
        {
            // The editor may have resized the empty frame; follow its placement live.
            if (HudLayout.Editing)
            {
                FollowFrame();
            }
            else
            {
                PlaceFrame();
            }

            PartyClient.Squad mine = PartyClient.MySquad;
            // A squad holding only ourselves also hides the frame.
            bool show = ClansConfig.ShowPartyFrame.Value && mine != null && mine.Members.Count > 1;
            if (frame.activeSelf != show)
            {
                frame.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            Player local = Player.m_localPlayer;

            // Everyone but us, as a copy of the squad's list.
            List<PartyClient.Member> others = mine.Members.FindAll(m => m.Account != ClanClient.MyAccount);

            UiBind.SetText(frame.transform, "Title", PartyClient.InRaid
                ? UiBind.Loc("$clans_frame_squad", PartyClient.SquadNumber(mine.PartyId))
                : UiBind.Loc("$clans_frame_party"));

            members.Sync(others.Count, (item, i) =>
            {
                PartyClient.Member m = others[i];
                Transform t = item.transform;
                // Offline members are still read, but their bar is drawn empty and their distance
                // is left blank.
                Read(m.Account, local, out float health, out float distance);

                UiBind.SetText(t, "Texts/Name", m.Name);
                UiBind.SetBar(UiBind.Get<Image>(t, "Texts/Health/Fill"), m.Online ? health : 0f);
                // A distance of -1 from Read means unknown and shows as empty text.
                UiBind.SetText(t, "Distance", m.Online && distance >= 0f
                    ? UiBind.Loc("$clans_party_distance", Mathf.RoundToInt(distance))
                    : "");
                UiBind.SetActive(t, "Leader", m.Account == mine.Leader);

                CanvasGroup cg = item.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    // Offline members are dimmed to 45% opacity.
                    cg.alpha = m.Online ? 1f : .45f;
                }

                Transform badge = UiBind.Find(t, "Emblem");
                ClanSummary clan = ClanClient.Clan(m.ClanId);
                if (badge != null)
                {
                    // The emblem is hidden when ClanClient has no summary for the member's clan
                    // id.
                    badge.gameObject.SetActive(clan != null);
                    if (clan != null)
                    {
                        EmblemView.Apply(badge, clan.Emblem);
                    }
                }
            });

            // The other squads' members in one list, each labelled with its squad number.
            List<(int squad, PartyClient.Member member)> rest = new List<(int squad, PartyClient.Member member)>();
            if (PartyClient.InRaid)
            {
                for (int s = 0; s < PartyClient.Squads.Count; s++)
                {
                    // Our own squad is skipped, but it still takes up an index, so numbers follow
                    // positions in PartyClient.Squads.
                    if (PartyClient.Squads[s].PartyId == mine.PartyId)
                    {
                        continue;
                    }
                    foreach (PartyClient.Member m in PartyClient.Squads[s].Members)
                    {
                        // Example: with our squad first, the third entry in Squads is labelled 3
                        // and the second entry is labelled 2.
                        rest.Add((s + 1, m));
                    }
                }
            }

            // The raid heading shows only when other squads have members to list.
            UiBind.SetActive(frame.transform, "RaidTitle", rest.Count > 0);
            if (rest.Count > 0)
            {
                UiBind.SetText(frame.transform, "RaidTitle", UiBind.Loc("$clans_frame_raid"));
            }
            raid.Sync(rest.Count, (item, i) =>
            {
                (int squad, PartyClient.Member m) = rest[i];
                // Distance is not shown in the raid list, so it is discarded.
                Read(m.Account, local, out float health, out _);
                UiBind.SetText(item.transform, "Name", $"{squad} {m.Name}");
                UiBind.SetBar(UiBind.Get<Image>(item.transform, "HealthHolder/Health/Fill"), m.Online ? health : 0f);
                CanvasGroup cg = item.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = m.Online ? 1f : .45f;
                }
            });
        }

        // Health as a fraction and distance from the local player, -1 when unknown.
        // A player not loaded here is read from PartyClient's companion record.
        private static void Read(string account, Player local, out float health, out float distance)
        {
            // These defaults, full health and unknown distance, stay when the player is neither
            // loaded nor has a companion record.
            health = 1f;
            distance = -1f;

            Player player = PlayerMap.PlayerOf(account);
            if (player != null)
            {
                health = player.GetHealthPercentage();
                if (local != null)
                {
                    // Distance needs the local player; without it the distance stays -1 while
                    // health is still read.
                    distance = Vector3.Distance(local.transform.position, player.transform.position);
                }
                return;
            }

            if (PartyClient.TryCompanion(account, out PartyClient.Companion companion))
            {
                health = companion.Health;
                if (local != null)
                {
                    distance = Vector3.Distance(local.transform.position, companion.Position);
                }
            }
        }
    }
}
