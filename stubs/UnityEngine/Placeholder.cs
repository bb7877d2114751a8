namespace UnityEngine { internal class Placeholder {} }
namespace UnityEngine.SceneManagement { internal class Placeholder {} }
namespace UnityEngine.Rendering { internal class Placeholder {} }
namespace UnityEngine.Audio { internal class Placeholder {} }
