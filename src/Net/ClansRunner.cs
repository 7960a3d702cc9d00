/*
 * Keeps one persistent GameObject whose Update runs the Clans per-frame work once a network
 * session exists: loopback frames first, then the server tick on the server, then the client and
 * inventory ticks where a local player exists.
 */
using System;
using Clans.Server;
using UnityEngine;

namespace Clans.Net
{
    // One MonoBehaviour that survives scene loads. Runs the loopback queue and the server and client ticks on
    // the main thread.
    internal sealed class ClansRunner : MonoBehaviour
    {
        private static ClansRunner instance;

        internal static void Ensure()
        {
            if (instance != null) return;

            var go = new GameObject("Clans_Runner");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ClansRunner>();
        }

        private void Update()
        {
            if (ZNet.instance == null) return;

            float dt = Time.unscaledDeltaTime;
            ClanNet.PumpLoopback();

            // Separate try blocks keep a throwing server tick from skipping the client tick in the
            // same frame.
            try { if (ClanNet.IsServer) ClanServer.Tick(dt); }
            catch (Exception ex) { Logger.LogError($"Clans server tick failed: {ex}"); }

            try
            {
                if (ClanNet.HasLocalPlayer)
                {
                    Client.ClanClient.Tick(dt);
                    UI.InventoryHooks.Tick();
                }
            }
            catch (Exception ex) { Logger.LogError($"Clans client tick failed: {ex}"); }
        }
    }
}
