/*
 * Draws a brief zigzag bolt from one point toward another that shoots out, fades, and destroys
 * itself after 0.22 s of play time. Create configures a seven-point line and draws it at once, so
 * it shows before the first Update. Update ages the bolt only while the game is in Play mode, so a
 * pause freezes it.
 */
using UnityEngine;

namespace SeltaVik
{
    public class StaffCastArc : MonoBehaviour
    {
        private Game game;
        private LineRenderer line;
        private Vector2 from, to;
        private float age;

        public static void Create(Game game, Transform parent, Vector2 from, Vector2 to)
        {
            var go = new GameObject("StaffCastArc");
            go.transform.SetParent(parent, false);
            var arc = go.AddComponent<StaffCastArc>();
            arc.game = game; arc.from = from; arc.to = to;
            arc.line = go.AddComponent<LineRenderer>();
            arc.line.sharedMaterial = Art.GlowMat;
            arc.line.useWorldSpace = true;
            arc.line.positionCount = 7;
            arc.line.startWidth = 4f;
            arc.line.endWidth = 1f;
            arc.line.sortingOrder = 26012;
            Lights.SetLayerRecursive(go, 9);
            arc.Draw();
        }

        void Update()
        {
            if (game == null) { Destroy(gameObject); return; }
            if (game.mode != GameMode.Play) return;
            age += Time.deltaTime;
            float lifetime = 0.22f;
            if (age >= lifetime) { Destroy(gameObject); return; }
            Draw();
        }

        void Draw()
        {
            const int points = 7;
            // The head reaches the target at 0.075 s; before then the zigzag is squeezed between
            // from and the head.
            float progress = Mathf.Clamp01(age / 0.075f);
            Vector2 head = Vector2.Lerp(from, to, progress);
            Vector2 normal = V.Orthogonal((to - from).normalized);
            for (int index = 0; index < points; index++)
            {
                float t = index / (float)(points - 1);
                Vector2 center = Vector2.Lerp(from, head, t);
                // Endpoints stay on the straight line; odd points swing 6 units to one side and
                // even interior points 6 units to the other.
                float offset = index == 0 || index == points - 1 ? 0 : (index % 2 == 0 ? -6f : 6f);
                Vector2 point = center + normal * offset;
                line.SetPosition(index, new Vector3(point.x, point.y, 0));
            }
            // Alpha falls linearly to 0 over the same 0.22 s lifetime that Update uses.
            float remaining = 1f - age / 0.22f;
            line.startColor = V.A(V.Hex("b7f6ff"), remaining);
            line.endColor = V.A(V.Hex("55c9ff"), remaining);
        }
    }
}
