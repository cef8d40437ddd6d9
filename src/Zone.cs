namespace SeltaVik
{
    /// A named place in the world.
    public class Zone
    {
        /// <summary>
        /// Shown in explored zone labels.
        /// </summary>
        public string name;
        /// <summary>
        /// Iso grid position, converted with Iso.World.
        /// </summary>
        public UnityEngine.Vector2 at;
    }
}
