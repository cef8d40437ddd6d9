/*
 * Builds a circular minimap under a parent UI rect and keeps it current whenever Refresh is
 * called. Create stores the game and lays out the panel, legend, masked disc, markers and title.
 * Refresh rebuilds the texture when the world instance changes and repaints only when the explored
 * revision moves. It then slides the map so the hero sits at the disc centre, clamps the objective
 * and portal markers inside the disc, and draws enemy dots from a pool that grows on demand.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace SeltaVik {
  // The player's map of the level: every tile they have explored, drawn in its isometric diamond
  // frame and clipped to a disc centred on the hero, with enemies, the objective and the portal marked.
  public class Minimap : MonoBehaviour {
    const float Scale = 1 / 12f;  // Map pixels per world unit.
    /// <summary>
    /// Converts map pixels to UI units; both the content size and Local apply it, so changing it
    /// scales the map and markers together.
    /// </summary>
    const float Zoom = 1.7f;
    /// <summary>
    /// Half the disc diameter in UI units; enemies farther than Radius - 4 from the hero get no
    /// dot.
    /// </summary>
    const float Radius = 98f;

    Game game;
    RectTransform viewport, content;
    RawImage map;
    Texture2D texture;
    Color32[] pixels;
    /// <summary>
    /// The world the texture and painted flags are sized for; Refresh rebuilds when game.world is a
    /// different instance.
    /// </summary>
    World builtFor;
    /// <summary>
    /// One flag per tile, indexed x + z * width, so each tile is stamped at most once per build.
    /// </summary>
    bool[] painted;
    int revision = -1;
    Text title;
    Image player, objective, portal;
    readonly List<Image> dots = new List<Image>();

    public static Minimap Create(Game g, RectTransform parent) {
      RectTransform rt = UI.Place(UI.Rect(parent, "Minimap"), new Vector2(1, 1), new Vector2(-24, -34),
        new Vector2(240, 240));
      Minimap m = rt.gameObject.AddComponent<Minimap>();
      m.game = g;
      m.Build(rt);
      return m;
    }

    void Build(RectTransform rt) {
      Image panel = UI.PanelBox(rt, new Color(.025f, .025f, .035f, .9f), "Panel");
      panel.raycastTarget = false;
      UI.Place(panel.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -12), new Vector2(262, 296));
      UI.Place(UI.Text(rt, "<color=#ffc74d>\u25C6</color> You    <color=#f24a3d>\u25C6</color> Enemy    <color=#73e6ff>\u25C6</color> Objective    <color=#b38cff>\u25C6</color> Portal", 11, UI.Muted, TextAnchor.MiddleCenter, false, "Legend").rectTransform,
        new Vector2(.5f, 0), new Vector2(0, -38), new Vector2(260, 16));

      // A disc that masks the map drawn behind it.
      Image disc = UI.Image(rt, Art.Disc, new Color(.02f, .02f, .03f, .88f), "Back");
      UI.Place(disc.rectTransform, new Vector2(.5f, .5f), Vector2.zero, Vector2.one * Radius * 2);
      // Keeps the dark disc visible as background while clipping the map image to its round shape.
      disc.gameObject.AddComponent<Mask>().showMaskGraphic = true;
      viewport = disc.rectTransform;

      GameObject map = new GameObject("Map", typeof(RectTransform));
      this.map = map.AddComponent<RawImage>();
      map.transform.SetParent(viewport, false);
      this.map.raycastTarget = false;
      content = this.map.rectTransform;
      // Centre anchors make anchoredPosition relative to the disc centre, which Refresh relies on
      // to put the hero in the middle.
      content.anchorMin = content.anchorMax = new Vector2(.5f, .5f);
      content.pivot = Vector2.zero; // World (0, 0) is the first pixel.

      objective = UI.Image(viewport, Art.Square, new Color(.45f, .9f, 1f), "Objective");
      objective.rectTransform.sizeDelta = new Vector2(11, 11);
      UI.Outlined(objective);
      portal = UI.Image(viewport, Art.Disc, new Color(.7f, .55f, 1f), "Portal");
      portal.rectTransform.sizeDelta = new Vector2(12, 12);
      player = UI.Image(viewport, Art.Chevron, new Color(1f, .78f, .3f), "Player");
      player.rectTransform.sizeDelta = new Vector2(18, 18);
      // Added after the viewport, so the ring draws over the clipped map edge.
      UI.Place(UI.Image(rt, Art.Chrome(5), Color.white, "Ring").rectTransform, new Vector2(.5f, .5f), Vector2.zero, Vector2.one * 236);

      title = UI.Text(rt, "", 15, UI.Gold, TextAnchor.MiddleCenter, true);
      UI.Place(title.rectTransform, new Vector2(.5f, 0), new Vector2(0, -18), new Vector2(260, 20));
      UI.Shadowed(title);
    }

    void Rebuild(World world) {
      builtFor = world;
      // For a 40 by 40 world this gives 80 * 48 / 12 + 4 = 324 pixels wide and 80 * 24 / 12 + 4 =
      // 164 high; the 4 spare pixels are the 2-pixel margins MapPixel adds.
      int w = Mathf.CeilToInt((world.width + world.depth) * 48 * Scale) + 4;
      int h = Mathf.CeilToInt((world.width + world.depth) * 24 * Scale) + 4;
      // Textures are native Unity objects, so the old one is destroyed explicitly.
      if (texture) Destroy(texture);
      texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
      texture.filterMode = FilterMode.Bilinear;
      texture.wrapMode = TextureWrapMode.Clamp;
      pixels = new Color32[w * h];
      painted = new bool[world.width * world.depth];
      // Uploads the zeroed buffer, which is fully transparent, so unexplored ground shows nothing.
      texture.SetPixels32(pixels);
      texture.Apply();
      map.texture = texture;
      // Forces the next Refresh to repaint into the fresh texture unless the world's revision is
      // itself -1.
      revision = -1;
      content.sizeDelta = new Vector2(w, h) * Zoom;
    }

    Vector2 MapPixel(Vector2 worldPos) {
      // The depth * 48 shift moves the leftmost tile to the margin; with depth 40, world x -1920
      // maps to pixel 2. The y coordinate is counted from two rows below the top.
      return new Vector2((worldPos.x + builtFor.depth * 48) * Scale + 2,
        texture.height - 2 + worldPos.y * Scale);
    }

    // Repaints newly observed ground into the texture. Each open tile is stamped as a small
    // diamond, in the wall colour where it borders solid ground.
    void Paint() {
      World world = builtFor;
      Color32 ground = new Color32(92, 88, 84, 225), wall = new Color32(150, 128, 96, 235);
      bool changed = false;
      for (int z = 0; z < world.depth; z++) for (int x = 0; x < world.width; x++) {
        int i = x + z * world.width;
        // Solid tiles are never painted; only explored open ground appears.
        if (painted[i] || !world.IsExplored(x, z) || world.IsSolid(x, z)) continue;
        painted[i] = true;
        changed = true;
        Vector2 centre = MapPixel(Iso.World(x, z));
        Color32 colour = world.IsSolid(x + 1, z) || world.IsSolid(x - 1, z) || world.IsSolid(x, z + 1)
          || world.IsSolid(x, z - 1) ? wall : ground;
        // Row half-widths 0, 2, 4, 2, 0 give a 9-by-5 diamond of 21 pixels, twice as wide as tall.
        for (int row = -2; row <= 2; row++) {
          int half = 4 - Mathf.Abs(row) * 2;
          for (int column = -half; column <= half; column++) {
            int px = Mathf.RoundToInt(centre.x) + column, py = Mathf.RoundToInt(centre.y) + row;
            // Clips stamps that overhang the texture edge.
            if (px >= 0 && py >= 0 && px < texture.width && py < texture.height) pixels[py * texture.width + px] = colour;
          }
        }
      }
      // Skips the costly upload when no new tile was stamped.
      if (!changed) return;
      texture.SetPixels32(pixels);
      texture.Apply();
    }

    Vector2 Local(Vector2 worldPos, Vector2 center) { return (MapPixel(worldPos) - MapPixel(center)) * Zoom; }

    public void Refresh() {
      World world = game.world;
      Hero hero = game.hero;
      if (world == null || hero == null) return;
      if (world != builtFor) Rebuild(world);
      // Painting runs only when exploration has advanced since the last paint.
      if (revision != world.exploredRevision) { revision = world.exploredRevision; Paint(); }

      // Mode priority is Deadnet, then Slam, then Haven, otherwise the current stage name.
      title.text = game.InDeadnet ? "THE DEADNET / " + J.S(EndgameData.Named("biomes", game.deadnet.layout.biome), "name", "").ToUpperInvariant()
        : game.InSlam ? "SERVER SLAM / ROUND " + game.slam.round
        : game.InHaven ? game.HavenTitle.ToUpperInvariant() : GameData.StageNames[game.stage].ToUpperInvariant();

      Vector2 center = hero.Position;
      // Shifting content by the hero's negated pixel puts that pixel at the disc centre, where the
      // player marker stays at zero.
      content.anchoredPosition = -MapPixel(center) * Zoom;
      player.rectTransform.anchoredPosition = Vector2.zero;
      // V.Angle's result is scaled by Rad2Deg, so it is taken as radians.
      player.rectTransform.localRotation = Quaternion.Euler(0, 0, V.Angle(new Vector2(hero.facing.x, hero.facing.y)) * Mathf.Rad2Deg);

      Vector2 target = Local(game.ObjectivePosition(), center);
      // Clamped to the disc rim, for example an offset of (120, 0) becomes (88, 0), so the
      // objective always shows a direction.
      if (target.magnitude > 88) target = target.normalized * 88;
      objective.rectTransform.anchoredPosition = target;
      objective.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
      objective.rectTransform.localScale = Vector3.one * (1 + Mathf.Sin(Time.unscaledTime * 5) * .15f);
      // The objective marker is hidden at difficulty 2 and above.
      objective.enabled = Prefs.difficulty < 2;

      Pickup gate = game.PortalPickup();
      portal.enabled = gate != null;
      if (gate != null) {
        Vector2 local = Local(gate.Position, center);
        if (local.magnitude > 90) local = local.normalized * 90;
        portal.rectTransform.anchoredPosition = local;
      }

      int used = 0;
      foreach (Foe foe in game.Enemies()) {
        Vector2 local = Local(foe.Position, center);
        if (local.magnitude > Radius - 4) continue;
        while (used >= dots.Count) dots.Add(UI.Image(viewport, Art.Disc, Color.red, "Enemy"));
        Image dot = dots[used++];
        dot.gameObject.SetActive(true);
        dot.color = foe.boss ? new Color(1f, .55f, .15f) : new Color(.95f, .2f, .18f);
        dot.rectTransform.sizeDelta = Vector2.one * (foe.boss ? 11 : 6);
        dot.rectTransform.anchoredPosition = local;
      }
      // Surplus pooled dots are hidden rather than destroyed.
      for (int i = used; i < dots.Count; i++) dots[i].gameObject.SetActive(false);
      // Keeps the chevron drawn above any dots created after it.
      player.transform.SetAsLastSibling();
    }
  }
}
