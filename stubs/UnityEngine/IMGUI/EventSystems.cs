// Stand-in for the Unity engine, written for this project: the uGUI types the plug-in reaches by name (EventSystem, UIBehaviour, UI.Graphic).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new();

        // The first enabled event system is current; assigning one moves it to the front.
        public static EventSystem current
        {
            get => enabledSystems.Count > 0 ? enabledSystems[0] : null;
            set { if (enabledSystems.Remove(value)) enabledSystems.Insert(0, value); }
        }

        protected virtual void OnEnable() => enabledSystems.Add(this);
        protected virtual void OnDisable() => enabledSystems.Remove(this);
        // Only the current system processes input, and the stand-in has no input modules for it to tick.
        protected virtual void Update() { }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour { }
}
