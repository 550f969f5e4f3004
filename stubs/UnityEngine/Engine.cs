// Stand-in for Unity's clock and player loop: a plain stand-in, not a rebuild of the engine. The
// host calls Engine.Play to run frames at a fixed step; each frame calls Start (once), Update and
// LateUpdate on every active and enabled MonoBehaviour.
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode => false;
    }

    public static class Engine
    {
        // Plays that many seconds, framesPerSecond frames to the second.
        public static void Play(float seconds, int framesPerSecond = 50)
        {
            int frames = Mathf.RoundToInt(seconds * framesPerSecond);
            for (int i = 0; i < frames; i++) Frame(1f / framesPerSecond);
        }

        public static void Frame(float step)
        {
            Time.deltaTime = Time.unscaledDeltaTime = step;
            Time.time += step;
            Time.unscaledTime += step;
            Time.frameCount++;
            MonoBehaviour[] live = GameObject.s_all.ToArray().SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    b.Send("Start");
                    if (!b.isActiveAndEnabled) continue;
                }
                b.Send("Update");
            }
            foreach (MonoBehaviour b in live)
                if (b.m_started && b.isActiveAndEnabled) b.Send("LateUpdate");
        }

        // Destroys every object, so that a host can build a new world.
        public static void Clear()
        {
            foreach (GameObject g in GameObject.s_all.ToArray())
                if (g.transform.parent == null) Object.Destroy(g);
        }
    }
}
