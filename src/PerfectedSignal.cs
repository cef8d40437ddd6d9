/*
 * Plays a short red beacon at a world point: a tall vertical beam, a pulsing ring at its base and
 * four diamonds climbing the beam, with a sound cue. Play builds every piece, and Update animates
 * and fades them, destroying the object after 2.4 s.
 */
using UnityEngine;

namespace SeltaVik
{
    public class PerfectedSignal : MonoBehaviour
    {
        private const float Life = 2.4f;
        private float age;
        private SpriteRenderer glow, core, ring;
        private readonly SpriteRenderer[] diamonds = new SpriteRenderer[4];

        public static void Play(Game game, Transform parent, Vector2 at)
        {
            var go = new GameObject("PerfectedSignal");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            PerfectedSignal signal = go.AddComponent<PerfectedSignal>();
            // Sorting starts 400 above the depth for this y; the core sits one higher and the
            // diamonds two higher.
            int depth = Depth.Of(at.y) + 400;
            signal.glow = Art.Renderer(go.transform, "Glow", Art.Square, Art.AdditiveMat, depth);
            signal.glow.transform.localPosition = new Vector3(0, 210);
            // The beam is 420 tall and centred at 210, so it rises from the point to 420 units
            // above it.
            Art.Fit(signal.glow, new Vector2(30, 420));
            signal.core = Art.Renderer(go.transform, "Core", Art.Square, Art.AdditiveMat, depth + 1);
            signal.core.transform.localPosition = new Vector3(0, 210);
            Art.Fit(signal.core, new Vector2(4, 420));
            signal.ring = Art.Renderer(go.transform, "Ring", Art.Ring, Art.AdditiveMat, depth);
            for (int index = 0; index < 4; index++)
            {
                signal.diamonds[index] = Art.Renderer(go.transform, "Diamond", Art.Square,
                    Art.AdditiveMat, depth + 2);
                signal.diamonds[index].transform.localRotation = Quaternion.Euler(0, 0, 45);
            }
            Lights.SetLayerRecursive(go, 9);
            game.sound.Play("perfected");
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            // Fade stays at 1 until the final 0.67 s, then falls linearly to 0; for example, it is
            // 0.75 at age 1.9.
            float fade = Mathf.Min(1, (Life - age) * 1.5f);
            Color red = new Color(1, .09f, .2f, fade);
            glow.color = V.A(red, .18f * fade);
            core.color = red;
            float radius = 35 + Mathf.Sin(age * 5) * 5;
            Art.Fit(ring, new Vector2(radius * 2, radius * 2));
            ring.color = red;
            for (int index = 0; index < 4; index++)
            {
                // Diamonds sit 72 apart and each climbs at 40 units/s, wrapping every 1.8 s, so
                // the column scrolls continuously from 70 up to 358.
                float height = 70 + index * 72 + Mathf.Repeat(age * 40, 72);
                diamonds[index].transform.localPosition = new Vector3(0, height);
                Art.Fit(diamonds[index], new Vector2(12, 12));
                diamonds[index].color = red;
            }
        }
    }
}
