// Stand-in for the Star Level System plug-in's API (creature levels, modifiers and base attributes; the plug-in is not
// on these machines): only what Clans calls, and the plug-in, installed with the host's --mods StarLevelSystem. Without
// it every call answers as the absent plug-in would: no modifiers, no attributes, nothing changed. Installed, the
// modifiers come from a plain list per kind, and each creature keeps its own modifiers and base health (attribute 0),
// which ApplyCreatureUpdates makes its maximum health.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;

namespace StarLevelSystem
{
    [BepInPlugin(API.PluginGuid, "StarLevelSystem", "1.0.0")]
    public class StarLevelSystemPlugin : BaseUnityPlugin
    {
    }

    public static class API
    {
        internal const string PluginGuid = "MidnightsFX.StarLevelSystem";
        private const int Health = 0;

        // The modifiers by kind: 0 minor, 1 major, 2 boss.
        private static readonly string[][] s_modifiers =
        {
            new[] { "Fast", "Tough", "Sturdy" },
            new[] { "Fiery", "Frosty", "Venomous", "Shocking" },
            new[] { "Regenerating", "Shielded", "Summoner", "Enraged", "Vampiric" },
        };

        private sealed class Creature
        {
            public float BaseHealth = -1f;
            public List<string> Modifiers = new List<string>();
        }

        private static readonly ConditionalWeakTable<Character, Creature> s_creatures = new ConditionalWeakTable<Character, Creature>();

        public static bool IsAvailable => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        public static List<string> GetPossibleModifiers(int modifierType) =>
            IsAvailable && modifierType >= 0 && modifierType < s_modifiers.Length
                ? new List<string>(s_modifiers[modifierType])
                : new List<string>();

        // A creature's base health is its maximum health until one is set.
        public static float GetCreatureBaseAttribute(Character character, int attribute)
        {
            if (!IsAvailable || character == null || attribute != Health)
            {
                return 0f;
            }
            float set = s_creatures.GetOrCreateValue(character).BaseHealth;
            return set >= 0f ? set : character.GetMaxHealth();
        }

        public static bool SetCreatureBaseAttribute(Character character, int attribute, float value)
        {
            if (!IsAvailable || character == null || attribute != Health || value <= 0f)
            {
                return false;
            }
            s_creatures.GetOrCreateValue(character).BaseHealth = value;
            return true;
        }

        public static bool ApplyCreatureUpdates(Character character)
        {
            if (!IsAvailable || character == null)
            {
                return false;
            }
            float health = GetCreatureBaseAttribute(character, Health);
            character.SetMaxHealth(health);
            character.SetHealth(health);
            return true;
        }

        // Valheim Fortress hands its creatures' modifiers over here.
        internal static void StandInSetModifiers(Character character, List<string> modifiers)
        {
            if (IsAvailable && character != null && modifiers != null)
            {
                s_creatures.GetOrCreateValue(character).Modifiers = new List<string>(modifiers);
            }
        }

        public static List<string> StandInModifiers(Character character) =>
            character != null && s_creatures.TryGetValue(character, out Creature creature) ? new List<string>(creature.Modifiers) : new List<string>();
    }
}
