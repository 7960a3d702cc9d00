using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Clans;

/// <summary>
/// Polls watched files for modification and invokes a callback when one changes on disk.
/// </summary>
internal static class ConfigFileWatcher
{
    private const float FallbackPollSeconds = 30f;

    private static readonly Dictionary<string, WatchEntry> WatchedFiles =
        new(StringComparer.OrdinalIgnoreCase);

    private static ConfigFileWatcherBehaviour watcherBehaviour;

    internal static void Initialize()
    {
        // Only one watcher object is ever created; later calls do nothing.
        if (watcherBehaviour != null) return;
        GameObject gameObject = new("Clans_ConfigFileWatcher");
        // The object survives scene loads and is hidden, so polling goes on across world changes.
        UnityEngine.Object.DontDestroyOnLoad(gameObject);
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        watcherBehaviour = gameObject.AddComponent<ConfigFileWatcherBehaviour>();
        Logger.LogDebug("ConfigFileWatcher initialized.");
    }

    /// <summary>
    /// Registers a file to watch. When its modification time changes, the callback is invoked
    /// with the full file path. Callers are responsible for their own reload/debounce logic.
    /// </summary>
    internal static void Register(string fullPath, Action<string> onChanged)
    {
        if (string.IsNullOrEmpty(fullPath)) return;

        // A missing file starts with the minimum time and zero length, so its first appearance
        // reads as a change.
        DateTime lastWrite = DateTime.MinValue;
        long length = 0;
        if (File.Exists(fullPath))
        {
            FileInfo fileInfo = new(fullPath);
            lastWrite = fileInfo.LastWriteTimeUtc;
            length = fileInfo.Length;
        }

        // Registering the same path again replaces its callback and its stamp.
        WatchedFiles[fullPath] = new WatchEntry { LastWriteUTC = lastWrite, FileLength = length, Callback = onChanged };
        Logger.LogDebug("ConfigFileWatcher watching " + fullPath);
    }

    /// <summary>
    /// Refreshes the stored timestamp for a watched file after the caller has handled a change,
    /// so the next poll does not double-fire.
    /// </summary>
    internal static void RefreshStamp(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath)) return;
        if (!WatchedFiles.TryGetValue(fullPath, out WatchEntry entry)) return;
        try
        {
            FileInfo fileInfo = new(fullPath);
            entry.LastWriteUTC = fileInfo.LastWriteTimeUtc;
            entry.FileLength = fileInfo.Length;
        }
        catch (Exception)
        {
            // File disappeared or became inaccessible; mark as stale to trigger a reload on next poll.
            entry.LastWriteUTC = DateTime.MinValue;
            entry.FileLength = 0;
        }
    }

    private class WatchEntry
    {
        internal DateTime LastWriteUTC;
        internal long FileLength;
        internal Action<string> Callback;
    }

    internal class ConfigFileWatcherBehaviour : MonoBehaviour
    {
        private float nextPollTime;

        public void Update()
        {
            if (Time.unscaledTime < nextPollTime) return;
            // Unscaled time keeps the poll going while the game is paused or slowed.
            nextPollTime = Time.unscaledTime + PollInterval();
            Poll();
        }

        private static float PollInterval()
        {
            // Falls back to 30 seconds until the setting is bound.
            return ValConfig.ConfigPollIntervalSeconds == null ? FallbackPollSeconds : ValConfig.ConfigPollIntervalSeconds.Value;
        }

        private static void Poll()
        {
            if (WatchedFiles.Count == 0) return;

            string[] paths = new string[WatchedFiles.Count];
            // A copy of the keys lets callbacks register or refresh files while the loop runs.
            WatchedFiles.Keys.CopyTo(paths, 0);

            foreach (string path in paths)
            {
                if (!WatchedFiles.TryGetValue(path, out WatchEntry entry)) continue;
                // A file that has gone is skipped and keeps its old stamp until it reappears.
                if (!File.Exists(path)) continue;

                FileInfo fileInfo = new(path);
                DateTime currentWrite = fileInfo.LastWriteTimeUtc;
                long currentLength = fileInfo.Length;
                // Length is compared as well, since a quick rewrite can keep the same timestamp.
                if (currentWrite == entry.LastWriteUTC && currentLength == entry.FileLength)
                    continue;

                // Update stamp before calling back so a re-entrant save does not loop.
                entry.LastWriteUTC = currentWrite;
                entry.FileLength = currentLength;

                try
                {
                    entry.Callback?.Invoke(path);
                }
                catch (Exception exception)
                {
                    // A failing callback is logged and the loop goes on to the remaining files.
                    Logger.LogWarning($"ConfigFileWatcher callback for {path} threw: {exception.Message}");
                }
            }
        }
    }
}
