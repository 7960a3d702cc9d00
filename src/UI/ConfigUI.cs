using Jotunn.Managers;
using UnityEngine;

namespace Clans.UI
{
    internal static class ConfigUI
    {
        /// <summary>
        /// Blocks the game's input from Hold until the guard goes away.
        /// </summary>
        internal sealed class ConfigUIInputGuard : MonoBehaviour
        {
            private bool held;

            internal void Hold()
            {
                if (held) return;
                held = true;
                GUIManager.BlockInput(true);
            }

            private void OnDestroy()
            {
                if (!held) return;
                held = false;
                GUIManager.BlockInput(false);
            }
        }
    }
}
