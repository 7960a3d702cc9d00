// Stand-in for the Star Level System plug-in's API (creature levels, affixes and base attributes; the plug-in
// is not on these machines): only what Clans calls. The plug-in is absent, so IsAvailable is false and every
// call answers as the absent plug-in would: no affixes, no attributes, nothing changed.
using System.Collections.Generic;

namespace StarLevelSystem
{
    public static class API
    {
        public static bool IsAvailable => false;

        public static List<string> GetPossibleModifiers(int modifierType) => new List<string>();

        public static float GetCreatureBaseAttribute(Character character, int attribute) => 0f;

        public static bool SetCreatureBaseAttribute(Character character, int attribute, float value) => false;

        public static bool ApplyCreatureUpdates(Character character) => false;
    }
}
