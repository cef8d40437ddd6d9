using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
    }
}
