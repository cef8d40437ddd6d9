using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // The start: the scene's one object, created before the first frame.
        [RuntimeInitializeOnLoadMethod]
        static void Boot() => new GameObject("Game").AddComponent<Game>();
    }
}
