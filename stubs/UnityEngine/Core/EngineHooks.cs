// Stand-in for the Unity engine, written for this project: partial hooks the other engine areas implement for the player loop.
using System;

namespace UnityEngine
{
    internal static partial class EngineHooks
    {
        static partial void BeginFrameInput();
        static partial void RunGuiPass(Action invokeAllOnGUI);
        static partial void AfterUpdate();
        static partial void EndOfFrame();
        static partial void Quitting();

        internal static void FrameStart() => Guard(() => BeginFrameInput());
        internal static void GuiPass(Action invokeAllOnGUI) => Guard(() => RunGuiPass(invokeAllOnGUI));
        internal static void FrameAfterUpdate() => Guard(() => AfterUpdate());
        internal static void FrameEnd() => Guard(() => EndOfFrame());
        internal static void Quit() => Guard(() => Quitting());
        static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }
    }
}
