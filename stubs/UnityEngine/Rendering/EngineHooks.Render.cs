// Stand-in for the Unity engine, written for this project: the render stand-in's end-of-frame hook (async readbacks, screenshots).
namespace UnityEngine
{
    internal static partial class EngineHooks
    {
        static partial void EndOfFrame() => RenderFrame.EndOfFrame();
    }
}
