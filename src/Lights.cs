using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Soft point lights: an additive glow pool parented to what casts it, sized by its radius and
    /// as bright as its intensity. Layer 9 holds the glow art that stays unlit by the stage grade.
    /// </summary>
    public static class Lights
    {
        // Drawn over the floor and under the actors, so a lamp pools light on the ground.
        const int Order = -30800;

        public static SpriteRenderer Attach(Transform parent, Color color, float radius, float intensity, Vector2 offset = default)
        {
            var lamp = Art.Renderer(parent, "Light", Art.Glow, Art.GlowMat, Order);
            lamp.transform.localPosition = offset;
            Set(lamp, color, radius, intensity);
            return lamp;
        }

        /// <summary>A lamp of intensity 0 gives no light but stays in place for the next Set.</summary>
        public static void Set(SpriteRenderer lamp, Color color, float radius, float intensity)
        {
            lamp.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(intensity));
            Art.Fit(lamp, new Vector2(radius * 2f, radius * 2f));
        }

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            var t = go.transform;
            for (int i = 0; i < t.childCount; i++) SetLayerRecursive(t.GetChild(i).gameObject, layer);
        }
    }
}
