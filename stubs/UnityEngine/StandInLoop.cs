// Stand-in for UnityEngine (the Unity engine is not on these machines): the player loop that the host drives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class StandInLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Queue<Object> s_destroyQueue = new Queue<Object>();
        private static readonly ConcurrentQueue<Action> s_posted = new ConcurrentQueue<Action>();

        // Thread-safe: the action runs on the main thread at the start of the next frame.
        public static void Post(Action action)
        {
            if (action != null)
            {
                s_posted.Enqueue(action);
            }
        }

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

        internal static void QueueDestroy(Object obj) => s_destroyQueue.Enqueue(obj);

        public static void RunFrame(float deltaTime)
        {
            Time.StandInAdvance(deltaTime);
            while (s_posted.TryDequeue(out Action action))
            {
                Run(action);
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] all = s_behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_started && b.isActiveAndEnabled)
                {
                    b.m_started = true;
                    b.StandInCall("Start");
                }
            }
            foreach (MonoBehaviour b in all)
            {
                if (b.m_started && b.isActiveAndEnabled)
                {
                    b.StandInCall("Update");
                }
            }
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_destroyed)
                {
                    b.StandInRunInvokes();
                    b.StandInStepCoroutines();
                }
            }
            foreach (MonoBehaviour b in all)
            {
                if (b.m_started && b.isActiveAndEnabled)
                {
                    b.StandInCall("LateUpdate");
                }
            }
            while (s_destroyQueue.Count > 0)
            {
                Object obj = s_destroyQueue.Dequeue();
                if (obj)
                {
                    obj.DestroyNow();
                }
            }
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void StandInAdvance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // This equals the unscaled step because there is no time scale here; in Unity,
            // deltaTime is scaled by Time.timeScale.
            deltaTime = dt;
            time += deltaTime;
        }
    }
}
