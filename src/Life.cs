/*
 * Animates a SpriteRenderer's color each frame: DecalPulse swings its alpha on a sine wave, and
 * LightFlicker scales its brightness with Perlin noise. Setup must run before the first Update,
 * which otherwise finds no renderer.
 */
using UnityEngine;

namespace SeltaVik
{
    public class DecalPulse : MonoBehaviour
    {
        private SpriteRenderer r;
        private Color color;
        private float phase;

        public void Setup(SpriteRenderer renderer, Color c, float offset)
        {
            r = renderer;
            color = c;
            phase = offset;
        }

        private void Update()
        {
            // Alpha runs from 0.18 to 0.58, with a period of about 4.8 seconds.
            float a = 0.38f + Mathf.Sin(Time.time * 1.3f + phase) * 0.2f;
            r.color = V.A(color, a);
        }
    }

    public class LightFlicker : MonoBehaviour
    {
        private SpriteRenderer r;
        private Color baseColor;
        private float amount;
        private float seed;

        public void Setup(Color color, float flicker)
        {
            r = GetComponent<SpriteRenderer>();
            baseColor = color;
            amount = flicker;
            seed = Random.value * 100f;
        }

        private void Update()
        {
            float t = Time.time + seed;
            // With amount 0.2 the brightness factor stays near 0.8 to 1.2, and the random seed
            // keeps lights out of step.
            float wave = 1f + (Mathf.PerlinNoise(t * 2.3f, seed) - 0.5f) * 2f * amount;
            r.color = new Color(baseColor.r * wave, baseColor.g * wave, baseColor.b * wave, 1f);
        }
    }
}
