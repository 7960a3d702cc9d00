/*
 * Keeps two minimap pins per clanmate bounty, an area circle and a labelled icon, in step with
 * BountyShare.Shared. Tick redraws every two seconds, or at once when BountyShare.Version differs
 * from the version last drawn. It rebuilds the wanted set and reconciles it with Pins: stale
 * entries lose both of their pins, and new keys get both pins. When sharing is unavailable or the
 * icon type is hidden on the map, the wanted set is empty and every pin is removed.
 */
using System.Collections.Generic;
using Clans.Compat;
using Clans.Net;
using Clans.UI;
using UnityEngine;

namespace Clans.Client;

/// <summary>
/// Shows clanmates' shared EpicLoot bounties on the minimap: a labelled marker and a circle
/// drawing the area the bounty is in.
/// </summary>
internal static class BountyPins
{
    private sealed class Pin
    {
        internal Minimap.PinData? Area;
        internal Minimap.PinData? Icon;

        internal Vector3 Position;
        internal float Radius;
        internal Minimap.PinType Type;
        internal string Label = "";
    }

    private static readonly Dictionary<string, Pin> Pins = new();

    private const float RefreshSeconds = 2f;
    private static float timer;
    /// <summary>
    /// Starts at -1 so the first Tick counts as a version change and draws immediately.
    /// </summary>
    private static int drawnVersion = -1;

    internal static void Tick(float dt)
    {
        timer -= dt;
        if (BountyShare.Version != drawnVersion)
        {
            // Zeroing the timer lets a new batch from the server appear right away instead of
            // waiting out the refresh interval.
            timer = 0f;
        }
        if (timer > 0f)
        {
            return;
        }

        timer = RefreshSeconds;
        drawnVersion = BountyShare.Version;
        var map = Minimap.instance;
        if (map == null)
        {
            Pins.Clear();
            return;
        }

        var type = IconType(map);
        var wanted = new Dictionary<string, SharedBounty>();
        if (BountyShare.Available && Shown(map, type))
        {
            foreach (var bounty in BountyShare.Shared)
            {
                wanted[bounty.Id] = bounty;
            }
        }

        var stale = new List<string>();
        foreach (var shown in Pins)
        {
            // The tolerances are one unit of position and half a unit of radius. A change in the
            // icon type or the label also replaces the pin, which sends it through the add loop
            // below.
            if (!wanted.TryGetValue(shown.Key, out var keep)
                || Vector3.Distance(keep.Position, shown.Value.Position) > 1f
                || Mathf.Abs(keep.Radius - shown.Value.Radius) > 0.5f
                || shown.Value.Type != type
                || shown.Value.Label != Label(keep))
            {
                stale.Add(shown.Key);
            }
        }
        foreach (var key in stale)
        {
            Remove(map, Pins[key]);
            Pins.Remove(key);
        }

        foreach (var entry in wanted)
        {
            if (Pins.ContainsKey(entry.Key))
            {
                continue;
            }
            var bounty = entry.Value;
            string label = Label(bounty);
            var area = map.AddPin(bounty.Position, Minimap.PinType.EventArea, "", false, false, 0L, default);
            // The world size is set to the diameter, so a radius of 50 draws a circle 100 units
            // across.
            area.m_worldSize = bounty.Radius * 2f;
            var icon = map.AddPin(bounty.Position, type, label, false, false, 0L, default);
            Pins[entry.Key] = new Pin { Area = area, Icon = icon, Position = bounty.Position, Radius = bounty.Radius, Type = type, Label = label };
        }
    }

    private static Minimap.PinType IconType(Minimap map)
    {
        int id = EpicLootApi.BountyPinType();
        var visible = map.m_visibleIconTypes;
        // Falls back to Icon3 when EpicLoot reports a negative id, when the map has no visibility
        // table, or when the id lies past the end of that table.
        return id >= 0 && visible != null && id < visible.Length ? (Minimap.PinType)id : Minimap.PinType.Icon3;
    }

    private static bool Shown(Minimap map, Minimap.PinType type)
    {
        var visible = map.m_visibleIconTypes;
        // A missing visibility table, or a type outside it, counts as shown. Only an explicit
        // false entry hides the bounties.
        return visible == null || (int)type >= visible.Length || visible[(int)type];
    }

    private static string Label(SharedBounty bounty)
    {
        return UiBind.Loc("$clans_pin_bounty", Localization.instance.Localize(bounty.Name), bounty.OwnerName);
    }

    private static void Remove(Minimap map, Pin pin)
    {
        if (pin.Area != null)
        {
            map.RemovePin(pin.Area);
        }
        if (pin.Icon != null)
        {
            map.RemovePin(pin.Icon);
        }
    }

    internal static void Reset()
    {
        if (Minimap.instance != null)
        {
            foreach (var pin in Pins.Values)
            {
                Remove(Minimap.instance, pin);
            }
        }
        Pins.Clear();
        timer = 0f;
        drawnVersion = -1;
    }
}
