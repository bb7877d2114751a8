// Stand-in for the Unity engine, written for this project: the frame's input step and the IMGUI passes of the player loop.
using System;

namespace UnityEngine
{
    internal static partial class EngineHooks
    {
        static partial void BeginFrameInput() => InputSimulator.BeginFrame();

        // Each input event is preceded by a Layout pass, as in Unity; the frame ends with Layout and Repaint.
        static partial void RunGuiPass(Action invokeAllOnGUI)
        {
            var events = InputSimulator.frameEvents;
            InputSimulator.frameEvents = new();
            foreach (var e in events)
            {
                OneGuiPass(InputSimulator.NewEvent(EventType.Layout), invokeAllOnGUI);
                OneGuiPass(e, invokeAllOnGUI);
            }
            OneGuiPass(InputSimulator.NewEvent(EventType.Layout), invokeAllOnGUI);
            OneGuiPass(InputSimulator.NewEvent(EventType.Repaint), invokeAllOnGUI);
        }

        static void OneGuiPass(Event e, Action invokeAllOnGUI)
        {
            bool repaint = e.type == EventType.Repaint;
            GUI.BeginPass(e, repaint);
            try
            {
                invokeAllOnGUI();
                if (repaint) InputSimulator.LastDrawn = GUI.drawing.AsReadOnly();
            }
            finally { GUI.EndPass(); }
        }
    }
}
