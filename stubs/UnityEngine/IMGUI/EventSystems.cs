// Stand-in for the Unity engine, written for this project: the uGUI types the plug-in reaches by name (EventSystem, UIBehaviour, UI.Graphic).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        // The stand-in has no input modules for it to tick.
        protected virtual void Update() { }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour { }
}
