// Stand-in for BepInEx.ThreadingHelper (the BepInEx mod loader is not on these machines).
using UnityEngine;

namespace BepInEx
{
    // A behaviour that lives for the whole session: plug-ins run coroutines on it and post work to the main thread.
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper instance;

        public static ThreadingHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    var holder = new GameObject("BepInEx_ThreadingHelper");
                    DontDestroyOnLoad(holder);
                    instance = holder.AddComponent<ThreadingHelper>();
                }
                return instance;
            }
        }
    }
}
