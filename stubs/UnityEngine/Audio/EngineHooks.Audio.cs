// Stand-in for the Unity engine, written for this project: the audio part of the frame hooks (latch the scene for the mixer, stop it on quit).
namespace UnityEngine
{
    internal static partial class EngineHooks
    {
        static partial void AfterUpdate() => Audio.AudioEngine.Sync();
        static partial void Quitting() => Audio.AudioEngine.Shutdown();
    }
}
