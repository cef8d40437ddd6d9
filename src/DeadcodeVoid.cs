/*
 * Stages a boss scene change. Begin attaches the effect under the world and builds an invisible
 * abyss backdrop, transparent void tiles over floor cells and a full-screen black overlay. While
 * in play mode, Update drives a timeline: a blackout peaks near 3 s, the boss sound plays at 2.7
 * s, and at 3 s world floor, shell and dressing renderers are hidden and the tiles shown. From 3
 * to 6 s the abyss, tiles and world tint fade in. Destroying the component restores what it
 * changed, and it destroys itself once the boss or world reads as null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>Boss effect: after a blackout, the floor around the boss is replaced by the void until it is destroyed.</summary>
    public class DeadcodeVoid : MonoBehaviour
    {
        /// <summary>
        /// elapsed advances only in play mode. activated and collapsed make the 3 s swap and the
        /// 2.7 s sound run once.
        /// </summary>
        Game game; Foe boss; float elapsed; bool activated, collapsed;
        SpriteRenderer background; readonly List<SpriteRenderer> tiles = new List<SpriteRenderer>();
        /// <summary>
        /// Only renderers this effect turned off are recorded, so OnDestroy re-enables those alone.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>(); Image blackout; GameObject veil;
        public static void Begin(Game game, Foe boss)
        { var go = new GameObject("DeadcodeVoid"); go.transform.SetParent(game.world.transform, false); var effect = go.AddComponent<DeadcodeVoid>(); effect.game = game; effect.boss = boss; effect.Build(); }

        void Build()
        {
            var abyss = Resources.Load<Texture2D>("environments/deadcode_void/abyss");
            // The abyss is optional and starts fully transparent.
            if (abyss != null)
            { background = Art.Renderer(transform, "Abyss", Sprite.Create(abyss, new Rect(0, 0, abyss.width, abyss.height), .5f * Vector2.one, 1f), Art.SpriteMat, -32200); background.transform.localScale = Vector3.one * 2.4f; background.color = new Color(.52f, .57f, .67f, 0); }
            var floorTex = Resources.Load<Texture2D>("environments/deadcode_void/floor");
            var cells = game.world.FloorCentres(new RectInt(93, 34, 24, 26));
            // When the fixed rectangle holds no floor cells, a 26 by 26 block centred on the
            // boss's cell is used instead.
            if (cells.Count == 0) { var a = Iso.Cell(boss.Position); cells = game.world.FloorCentres(new RectInt(a.x - 13, a.y - 13, 26, 26)); }
            if (floorTex != null)
            {
                var floorSprite = Sprite.Create(floorTex, new Rect(0, 0, floorTex.width, floorTex.height), .5f * Vector2.one, 1f);
                foreach (var point in cells)
                {
                    var tile = Art.Renderer(transform, "VoidTile", floorSprite, Art.SpriteMat, -31998);
                    // Tiles stay disabled and transparent until activation.
                    tile.transform.position = point; Art.Fit(tile, new Vector2(96, 54)); tile.color = new Color(.27f, .32f, .4f, 0); tile.enabled = false; tiles.Add(tile);
                }
            }
            var canvas = UI.Canvas("VoidVeil", 4); veil = canvas.gameObject;
            // raycastTarget is off so the overlay never swallows UI clicks.
            blackout = UI.Image(canvas.transform, Art.Square, new Color(0, 0, 0, 0), "Blackout", false); UI.Fill(blackout.rectTransform); blackout.raycastTarget = false;
        }

        void Update()
        {
            if (boss == null || game.world == null) { Destroy(gameObject); return; }
            if (game.mode != GameMode.Play) return;
            // Alpha multiplies a rise over 2.4 to 2.9 s by a fall over 3.2 to 4.2 s; at 2.65 s
            // that is 0.5 times 1, so half black.
            elapsed += Time.deltaTime; blackout.color = new Color(0, 0, 0, Mathf.Clamp01((elapsed - 2.4f) / .5f) * Mathf.Clamp01((4.2f - elapsed)));
            if (elapsed >= 2.7f && !collapsed) { collapsed = true; game.sound.Play("boss"); }
            if (elapsed < 3f) return;
            if (!activated)
            {
                activated = true;
                foreach (var r in game.world.GetComponentsInChildren<Renderer>())
                {
                    string n = r.gameObject.name;
                    // Only renderers enabled at that moment are hidden, so ones already off stay
                    // off after OnDestroy.
                    if ((n.EndsWith("Floor") || n.EndsWith("Shell") || (r.transform.parent != null && r.transform.parent.name == "Dressing")) && r.enabled)
                    { r.enabled = false; hidden.Add(r); }
                }
                foreach (var tile in tiles) tile.enabled = true;
                game.Toast("THE DEADCODE VOID / LOCAL REALITY REPLACED");
            }
            // fade goes from 0 at 3 s to 1 at 6 s, fading in the abyss, tiles and tint together.
            float fade = Mathf.Clamp01((elapsed - 3) / 3);
            // The backdrop sits 480 above the boss and moves by 12% of the camera's offset from
            // him, giving parallax every frame.
            if (background != null) { background.color = V.A(background.color, fade); var camera = (Vector2)game.cam.transform.position; background.transform.position = boss.Position + new Vector2(0, 480) + (camera - boss.Position) * .12f; }
            // Fades stop after 6.2 s, when fade has held at 1 since 6 s.
            if (elapsed < 6.2f) { foreach (var tile in tiles) tile.color = V.A(tile.color, fade); game.world.SetVoidTint(new Color(.25f, .4f, .5f, Mathf.Lerp(1, .28f, fade)), new Color(Mathf.Lerp(1, .22f, fade), Mathf.Lerp(1, .37f, fade), Mathf.Lerp(1, .5f, fade))); }
        }

        void OnDestroy() { foreach (var r in hidden) if (r != null) r.enabled = true; if (veil != null) Destroy(veil); if (game != null && game.world != null) game.world.SetVoidTint(Color.white, Color.white); }
    }
}
