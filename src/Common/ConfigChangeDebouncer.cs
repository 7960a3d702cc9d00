using System.Collections.Generic;
using System.Collections;
using BepInEx;
using UnityEngine;

namespace Clans.Common;

/// <summary>
/// Delays work triggered by a configuration setting, restarting the delay when the setting
/// changes again. Only the latest action for a key runs, once the delay has passed.
/// </summary>
internal static class ConfigChangeDebouncer
{
    private static readonly Dictionary<object, System.Action> pendingActions = new();
    private static readonly Dictionary<object, float> fireAt = new();
    private static readonly HashSet<object> running = new();

    internal static void Schedule(object key, System.Action action)
    {
        // When the delay setting is absent, the action runs at once.
        Schedule(key, action, ValConfig.ConfigApplyDelay != null ? ValConfig.ConfigApplyDelay.Value : 0f);
    }

    internal static void Schedule(object key, System.Action action, float delay)
    {
        // A zero or negative delay runs the action synchronously and leaves pending state
        // untouched.
        if (delay <= 0f)
        {
            action();
            return;
        }

        ThreadingHelper runner = ThreadingHelper.Instance;
        if (runner == null) { return; }

        // A later call replaces the action and moves the deadline. Calls at 10s and 11s with a 2s
        // delay run only the second action, at 13s.
        pendingActions[key] = action;
        fireAt[key] = Time.realtimeSinceStartup + delay;
        // Only one coroutine runs per key. It reads the deadline again every frame, so a moved
        // deadline takes effect.
        if (running.Contains(key)) { return; }
        running.Add(key);
        runner.StartCoroutine(Run(key));
    }

    private static IEnumerator Run(object key)
    {
        // Real time keeps counting when the game's time scale is changed.
        while (fireAt.TryGetValue(key, out float ready) && Time.realtimeSinceStartup < ready)
        {
            yield return null;
        }

        // State is cleared before the action runs, so the action can schedule the same key again
        // and start a new coroutine.
        pendingActions.TryGetValue(key, out System.Action action);
        pendingActions.Remove(key);
        fireAt.Remove(key);
        running.Remove(key);
        action?.Invoke();
    }
}
