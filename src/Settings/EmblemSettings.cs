/*
 * Supplies the parts emblems are drawn from (background and symbol lists), a colour palette and a
 * starting emblem for clans. BuildDefaults produces the shipped set, and Validate checks a loaded
 * set. Validate edits the object it is given: it removes null parts, fills a missing Default and
 * repoints Default ids that match no part. Sanitize and the two Find methods then read those lists
 * to turn any emblem into one whose ids and colours resolve. EmblemColors holds the single colour
 * rule that both Validate and Sanitize use.
 */
using Clans.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Clans.Settings
{
    /// <summary>
    /// Which art emblems are built from, and which starting emblem a clan has.
    /// </summary>
    public class EmblemSettings
    {
        /// <summary>
        /// Validate rejects the settings when this is empty, and it falls back to the first entry
        /// when the default background id matches none.
        /// </summary>
        public List<EmblemPart> Backgrounds { get; set; } = new List<EmblemPart>();

        public List<EmblemPart> Symbols { get; set; } = new List<EmblemPart>();

        /// <summary>
        /// Each entry is checked with EmblemColors.TryParse, the same rule Sanitize applies to an
        /// emblem's colours.
        /// </summary>
        public List<string> Palette { get; set; } = new List<string>();

        /// <summary>
        /// Sanitize uses this when it is given a null emblem, and takes from it each field that
        /// fails its check.
        /// </summary>
        public EmblemData Default { get; set; } = new EmblemData();

        /// <summary>
        /// Each name becomes a symbol with the Id "rune_" plus the name and a bundle sprite of the
        /// same name.
        /// </summary>
        private static readonly string[] Runes =
        {
            "fehu", "uruz", "thurisaz", "ansuz", "raidho", "kaunan", "gebo", "wunjo", "hagalaz", "naudiz", "isa", "jera",
            "eihwaz", "perthro", "algiz", "sowilo", "tiwaz", "berkanan", "ehwaz", "mannaz", "laguz", "ingwaz", "dagaz", "othala"
        };

        private static readonly string[] BackgroundShapes =
        {
            "circle", "ring", "shield", "shield_round", "diamond", "square", "hexagon", "banner", "star", "cross"
        };

        private static readonly string[] Trophies =
        {
            "TrophyDeer", "TrophyBoar", "TrophyNeck", "TrophyGreydwarf", "TrophyForestTroll", "TrophyWolf", "TrophyLox",
            "TrophySeeker", "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        /// <summary>
        /// Builds 10 backgrounds, then 24 rune symbols followed by 15 trophy symbols, so Symbols[0]
        /// is rune_fehu.
        /// </summary>
        internal static EmblemSettings BuildDefaults()
        {
            var defaults = new EmblemSettings();

            foreach (string shape in BackgroundShapes)
            {
                // For example, "shield" becomes Id "bg_shield" with Sprite "bundle:bg_shield", the
                // part that the default emblem below refers to.
                defaults.Backgrounds.Add(new EmblemPart { Id = "bg_" + shape, Sprite = "bundle:bg_" + shape });
            }

            foreach (string rune in Runes)
            {
                defaults.Symbols.Add(new EmblemPart { Id = "rune_" + rune, Sprite = "bundle:rune_" + rune });
            }

            foreach (string trophy in Trophies)
            {
                // Trophy symbols use an item's own icon and are not tinted; "TrophyWolf" gives Id
                // "trophywolf" and Sprite "item:TrophyWolf".
                defaults.Symbols.Add(new EmblemPart { Id = trophy.ToLowerInvariant(), Sprite = "item:" + trophy, Tint = false });
            }

            defaults.Palette = new List<string> { "#F2E6CF", "#C9B38A", "#8C6B3F", "#4A3220", "#1E1A17", "#5E5E5E", "#A8A8A8", "#FFFFFF", "#8E1B1B", "#C4462B", "#D9892B", "#E8C547", "#4F7A28", "#2E5C45", "#2B6C8F", "#24396B", "#5B3A7A", "#9C3D6E" };

            // Both ids name parts built above, so the shipped default passes Validate's id checks
            // unchanged.
            defaults.Default = new EmblemData { BackId = "bg_shield", BackColor = "#4A3220", FrontId = "rune_algiz", FrontColor = "#E8C547" };
            return defaults;
        }

        /// <summary>
        /// Returns at the first empty list with an error; otherwise it collects warnings and
        /// repairs next in place.
        /// </summary>
        internal static ValidationReport Validate(EmblemSettings next, EmblemSettings previous)
        {
            var report = new ValidationReport();

            // An empty entry in the file reads as null; it is skipped before the checks below.
            if (next.Backgrounds?.RemoveAll(p => p == null) > 0) report.Warn("Backgrounds has an empty entry; it is skipped.");
            if (next.Symbols?.RemoveAll(p => p == null) > 0) report.Warn("Symbols has an empty entry; it is skipped.");

            // A list that held only null entries is empty by now and is rejected here.
            if (next.Backgrounds == null || next.Backgrounds.Count == 0)
            {
                return report.Error("Backgrounds is empty");
            }
            if (next.Symbols == null || next.Symbols.Count == 0)
            {
                return report.Error("Symbols is empty");
            }
            if (next.Palette == null || next.Palette.Count == 0)
            {
                return report.Error("Palette is empty");
            }

            foreach (string colour in next.Palette)
            {
                if (!EmblemColors.TryParse(colour, out _))
                {
                    report.Warn($"palette colour '{colour}' is not #RRGGBB; it is skipped.");
                }
            }

            // Both lists are known to be non-null and non-empty at this point, because of the
            // early returns above.
            CheckIds(report, "Backgrounds", next.Backgrounds);
            CheckIds(report, "Symbols", next.Symbols);

            // A missing Default block takes the shipped default, which the checks below may still
            // repoint.
            if (next.Default == null)
            {
                next.Default = BuildDefaults().Default;
            }
            // A default id that matches no part is fixed rather than surfaced as a problem.
            if (!next.Backgrounds.Any(p => p.Id == next.Default.BackId))
            {
                // For example, if Backgrounds holds only bg_circle and bg_ring, the shipped
                // bg_shield is replaced by bg_circle.
                next.Default.BackId = next.Backgrounds[0].Id;
            }
            if (!next.Symbols.Any(p => p.Id == next.Default.FrontId))
            {
                next.Default.FrontId = next.Symbols[0].Id;
            }

            return report;
        }

        /// <summary>
        /// The seen set is per call, so the same Id in Backgrounds and in Symbols is not reported;
        /// ids "a", "b", "a" give one warning.
        /// </summary>
        private static void CheckIds(ValidationReport report, string list, List<EmblemPart> parts)
        {
            var seen = new HashSet<string>();
            foreach (EmblemPart part in parts)
            {
                if (string.IsNullOrEmpty(part.Id))
                {
                    report.Warn($"{list} has an entry with no Id; it is skipped.");
                }
                else if (!seen.Add(part.Id))
                {
                    report.Warn($"{list} has the Id '{part.Id}' more than once; only the first is used.");
                }
            }
        }

        internal EmblemPart FindBackground(string id)
        {
            // The lookup is an exact, case-sensitive Id match, so with a repeated Id the first
            // entry wins, and null is returned when nothing matches.
            return Backgrounds.FirstOrDefault(p => p.Id == id);
        }

        internal EmblemPart FindSymbol(string id)
        {
            return Symbols.FirstOrDefault(p => p.Id == id);
        }

        // Unknown ids and unreadable colours fall back to the configured default's.
        internal EmblemData Sanitize(EmblemData emblem)
        {
            // A null emblem starts from Default; each field below is then checked on its own.
            EmblemData clean = emblem == null ? Default.Clone() : emblem.Clone();

            if (FindBackground(clean.BackId) == null)
            {
                clean.BackId = Default.BackId;
            }
            if (FindSymbol(clean.FrontId) == null)
            {
                clean.FrontId = Default.FrontId;
            }
            // A colour passes if it parses, even when it is not in Palette.
            if (!EmblemColors.TryParse(clean.BackColor, out _))
            {
                clean.BackColor = Default.BackColor;
            }
            if (!EmblemColors.TryParse(clean.FrontColor, out _))
            {
                clean.FrontColor = Default.FrontColor;
            }

            return clean;
        }
    }

    /// <summary>
    /// One drawable part: Id is the key that FindBackground and FindSymbol match, and Sprite is a
    /// prefixed reference ("bundle:" or "item:" in the defaults).
    /// </summary>
    public class EmblemPart
    {
        public string Id { get; set; } = "";

        public string Sprite { get; set; } = "";

        /// <summary>
        /// Only the trophy defaults set this to false.
        /// </summary>
        [DefaultValue(true)]
        public bool Tint { get; set; } = true;
    }

    internal static class EmblemColors
    {
        internal static bool TryParse(string hex, out Color color)
        {
            color = Color.white;
            // Only a string of exactly seven characters starting with '#' reaches ColorUtility,
            // which on its own would also accept colour names and other lengths; an early
            // rejection leaves color white.
            if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#')
            {
                return false;
            }

            return ColorUtility.TryParseHtmlString(hex, out color);
        }
    }
}
