// Stand-in for the Unity engine: the UnityEngine.SceneManagement namespace, which the game imports but does not use.
namespace UnityEngine.SceneManagement
{
    internal static class NamespacePlaceholder { }
}
