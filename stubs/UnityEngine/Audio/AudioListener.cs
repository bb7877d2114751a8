// Stand-in for the Unity engine, written for this project: AudioListener (where the mixer thread hears the scene).
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        static float master = 1f;
        public static float volume { get => master; set => master = Mathf.Max(0f, value); }
        public static volatile bool pause;
    }
}
