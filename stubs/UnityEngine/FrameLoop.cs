// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// FrameLoop is the stand-in's own: Unity's API has no such type; it plays the engine's part of a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameLoop
    {
        /// <summary>Advances the time, then calls Update, then LateUpdate, on every enabled behaviour of an active object.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Send("Update");
            Send("LateUpdate");
        }

        /// <summary>Destroys every live GameObject so a test starts with an empty world; time runs on.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray())
                if (go) Object.Destroy(go);
        }

        private static void Send(string message)
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.all)
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is MonoBehaviour mb && mb.enabled) list.Add(mb);
            foreach (var mb in list)
                if (mb && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy) Messages.Send(mb, message);
        }
    }

    /// <summary>Unity's Time, advanced only by FrameLoop.Step here.</summary>
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
        }
    }
}
