namespace BepInEx { internal class Placeholder {} }
namespace BepInEx.Configuration { internal class Placeholder {} }
