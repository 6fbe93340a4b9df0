/*
 * Stands in for UnityEngine's Time, Application, Renderer, AudioSource and AudioClip, and for
 * UnityEngine.EventSystems' hierarchy events. Time and Application hold what the host sets;
 * nothing is drawn, and a sound only writes one line to standard output.
 */
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float fixedDeltaTime { get; set; } = .02f;
    }

    public static class Application
    {
        public static bool isPlaying { get; set; } = true;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Component
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioClip clip { get; set; }
        public void PlayOneShot(AudioClip sound, float volume) => Console.WriteLine($"[sound] {name} {volume:0.00}");
        public void Stop() { }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public class BaseEventData { }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T>(T handler, BaseEventData eventData);
        /// <summary>
        /// Calls the first object from root upward that has a component implementing T, and
        /// returns it, or null when there is none.
        /// </summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> function) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T handler) { function(handler, eventData); return t.gameObject; }
            return null;
        }
    }
}
