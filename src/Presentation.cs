using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// The play camera's look: the current stage grade, published to the Inferno shaders, and an
    /// off-screen render of the play scene for captures.
    /// </summary>
    public class Presentation
    {
        Camera camera;
        StageLook current;

        /// <summary>Setting a look publishes its ambient light to every Inferno material.</summary>
        public StageLook look
        {
            get => current;
            set
            {
                current = value;
                Shader.SetGlobalColor("_InfernoAmbient", value.ambient);
            }
        }

        public static Presentation Create(Camera cam)
        {
            return new Presentation { camera = cam, look = StageLook.For(0) };
        }

        /// <summary>
        /// Renders the play scene into rt through the play camera, framed as on screen, then gives
        /// the camera back to the screen.
        /// </summary>
        public void RenderPreview(RenderTexture rt)
        {
            var previous = camera.targetTexture;
            camera.targetTexture = rt;
            camera.Render();
            camera.targetTexture = previous;
        }
    }
}
