// Stand-in for the Unity engine, written for this project: ScriptableObject, the base of the post-processing assets.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(System.Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var instance = (ScriptableObject)System.Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
