/*
 * Turns JSON text in Epic Loot's bounty format into Clans' reported bounty records and kill
 * events. Parse yields generic lists and dictionaries, and the Text, Number and Flag readers pull
 * fields out of them with empty, zero or false defaults, so missing or mistyped fields never
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Clans.Compat;

internal static class EpicLootBounties
{
    internal static List<global::Clans.Net.ReportedBounty> ParseActive(string json)
    {
        var bounties = new List<global::Clans.Net.ReportedBounty>();
        // Input that is empty, unreadable or not a JSON array gives an empty list.
        if (Parse(json) is not IList<object> items) { return bounties; }
        foreach (object node in items)
        {
            if (node is not IDictionary<string, object> values) { continue; }
            string state = Text(values, "State");
            // Only these two states are kept; any other state, or a missing one, skips the entry.
            if (state != "InProgress" && state != "Complete") { continue; }
            var bounty = new global::Clans.Net.ReportedBounty
            {
                Id = Text(values, "Id"),
                MonsterId = Text(values, "MonsterId"),
                Name = Text(values, "Name"),
                Biome = Text(values, "Biome"),
                Position = new UnityEngine.Vector3(Number(values, "X"), Number(values, "Y"), Number(values, "Z")),
                Radius = Number(values, "Radius"),
                Slain = Flag(values, "Slain"),
                Complete = state == "Complete",
            };
            // Adds is optional, and entries that are not objects are ignored.
            if (values.TryGetValue("Adds", out object addsNode) && addsNode is IList<object> adds)
            {
                foreach (object addNode in adds)
                {
                    if (addNode is IDictionary<string, object> add)
                    {
                        // The cast truncates the count toward zero, so 2.7 becomes 2.
                        bounty.Adds.Add(new global::Clans.Net.ReportedBountyAdd { MonsterId = Text(add, "MonsterId"), Count = (int)Number(add, "Count") });
                    }
                }
            }
            // An entry without an Id is dropped even when its other fields were read.
            if (!string.IsNullOrEmpty(bounty.Id)) { bounties.Add(bounty); }
        }
        return bounties;
    }

    internal static bool TryParseKill(string json, out string bountyId, out string monsterId, out bool isAdd)
    {
        bountyId = "";
        monsterId = "";
        isAdd = false;
        // When the text is not a JSON object, the out values stay empty and the result is false.
        if (Parse(json) is not IDictionary<string, object> values) { return false; }
        bountyId = Text(values, "BountyId");
        monsterId = Text(values, "MonsterId");
        isAdd = Flag(values, "IsAdd");
        // Success needs only a bounty id; the monster id may still be empty.
        return !string.IsNullOrEmpty(bountyId);
    }

    private static object Parse(string json)
    {
        // Null or empty input returns null without logging; only a failed parse is logged.
        if (string.IsNullOrEmpty(json)) { return null; }
        try { return SimpleJson.SimpleJson.DeserializeObject(json); }
        catch (Exception ex) { Logger.LogWarning("Could not read Epic Loot's bounty data: " + ex.Message); return null; }
    }

    private static string Text(IDictionary<string, object> values, string key)
    {
        return values.TryGetValue(key, out object value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : "";
    }

    private static float Number(IDictionary<string, object> values, string key)
    {
        if (!values.TryGetValue(key, out object value)) { return 0f; }
        // A JSON number may arrive as any of these boxed types, and each is converted to float; a
        // quoted number such as "12" or any other type reads as 0.
        return value switch
        {
            double number => (float)number,
            long number => number,
            int number => number,
            float number => number,
            decimal number => (float)number,
            _ => 0f,
        };
    }

    /// <summary>
    /// A missing key, a non-boolean value and false all read as false.
    /// </summary>
    private static bool Flag(IDictionary<string, object> values, string key)
        => values.TryGetValue(key, out object value) && value is bool flag && flag;
}
