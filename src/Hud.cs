/*
 * Builds and drives the in-game heads-up display on a Unity UI canvas. Create makes a full-screen
 * rect, attaches this component and runs Build once, which lays out every element and keeps the
 * pieces that change. The owner then calls Refresh each frame, which reads the game's hero, timers
 * and run state and rewrites fills, texts, colours and visibility. Toast, AnnounceLevel, Comms,
 * Streak and NoteUpgrade only store data or reset timers, and Refresh consumes them with unscaled
 * frame time. SetCompact swaps between desktop and top-left layouts, and PointerOverHudControl
 * separates clicks on HUD controls from clicks in the world.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    /// Dark fantasy status frame: two orbs, a slim XP strip, skill slots with cooldown
    /// sweeps, cooldown numbers and priority cues on the action bar.
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Set by Create before Build runs; Build's button callbacks and every Refresh read the
        /// mode, hero and run state through it.
        /// </summary>
        Game game;
        /// <summary>
        /// Key badges of the six action slots, indexed like KeyActs; Refresh rewrites them each
        /// frame from the current bindings.
        /// </summary>
        readonly Text[] keyLabels = new Text[6];
        /// <summary>
        /// Signature of the hero kind, selected core and equipped branches last used for the slot
        /// icons. RefreshBuildIcons reloads sprites only when the rebuilt signature differs, and a
        /// change of hero kind in Refresh clears it to force a reload.
        /// </summary>
        string iconKey = "";
        public RectTransform root;
        RectTransform menuRect;
        public Minimap minimap;
        Image face, lifeFill, resourceFill, lifeTrailFill, xpFill, bossFill, toastBack, bannerBack, vignette;
        Image lifeSurface, resourceSurface;
        Text lifeText, resourceText, levelText, xpText, potionText, goldText, toastText, bossName, bannerTitle, bannerLine;
        RectTransform surgeBar, surgeFill, surgeTime, surgeEdge;
        Text surgeLabel, surgeClock;
        Image surgeTimeImage;
        readonly System.Collections.Generic.List<GameObject> bossNotches = new System.Collections.Generic.List<GameObject>();
        GameObject levelBadge, overclockBadge;
        Image overclockArt;
        Text overclockRank;
        Text heroName, heroLine, statusText, deniedText, hintText, tooltipText;
        Text objectiveTitle, objectiveText, objectiveDistance;
        RectTransform bossBar, tooltip, comms, upgradeButton;
        RectTransform potionRect, actionBar;
        Image potionShade, portraitAccent;
        Text bossAffixes, coreLock, potionKey, coreKey;
        Image coreIcon, coreFrame;
        RectTransform coreRect, skillsButton;
        Text skillsLabel, inventoryLabel, optionsLabel;
        readonly Image[] icons = new Image[6];
        readonly Image[] shades = new Image[6], highlights = new Image[6], frames = new Image[6];
        readonly Text[] cooldownTexts = new Text[6], lockTexts = new Text[6];
        readonly RectTransform[] slotRects = new RectTransform[6];
        readonly System.Collections.Generic.List<RectTransform> buttons = new System.Collections.Generic.List<RectTransform>();
        /// <summary>
        /// Seconds of highlight glow left per slot, set to 0.45 when a skill turns ready and
        /// drained by frame time; the highlight alpha is this value times 1.6, so a fresh flash
        /// starts at 0.72.
        /// </summary>
        readonly float[] readyFlash = new float[6];
        /// <summary>
        /// Ready state from the previous Refresh, so a flash fires only on the frame a slot changes
        /// from not ready to ready.
        /// </summary>
        readonly bool[] wasReady = new bool[6];
        float lifeTrail = 1f; // delayed life level shown behind the fill after a hit
        BossBar targetBar;
        Image commsPortrait;
        Text commsSpeaker, commsText;
        /// <summary>
        /// Levels announced but not yet shown; Refresh empties it in one go during play and shows
        /// only the last one.
        /// </summary>
        readonly System.Collections.Generic.Queue<int> pendingLevels = new System.Collections.Generic.Queue<int>();
        /// <summary>
        /// Countdown timers in seconds, each drained by Refresh with unscaled frame time;
        /// bannerLength is overwritten whenever a banner starts.
        /// </summary>
        float toastTime, bannerTime, bannerLength = 5.5f, commsTime;
        /// <summary>
        /// Running total of unscaled seconds seen by Refresh, fed to the sine pulses of the
        /// vignette and the active ultimate and passed to the target frame.
        /// </summary>
        float pulse;
        /// <summary>
        /// Seconds of HUD time counted by Refresh; the control hint fades out between 87 and 90
        /// seconds of it and stays hidden afterwards.
        /// </summary>
        float hintAge;
        Image bannerCrest;
        CanvasGroup bannerGroup;
        Text bannerPerks;
        Text streakTitle, streakLine;
        float streakTime;
        /// <summary>
        /// Dialogue lines waiting to be shown, each with a speaker id, text and optional fixed
        /// duration; a duration of zero or less means UpdateComms derives the length from the text.
        /// </summary>
        readonly System.Collections.Generic.Queue<(string who, string text, float duration)> commsQueue =
            new System.Collections.Generic.Queue<(string, string, float)>();
        /// <summary>
        /// Hero kind the portrait, resource colour and caption were last set for; a differing kind
        /// in Refresh triggers that reset.
        /// </summary>
        string heroKind = "";
        GearAdvisor.Recommendation recommendation;
        Hero adviceHero;
        /// <summary>
        /// Seconds until the next gear check; starts at 3, returns to 3 when the hero changes, to 2
        /// after each check, and is pulled down to at most 0.25 by NoteUpgrade.
        /// </summary>
        float adviceCheck = 3f;

        /// <summary>
        /// Actions in slot order 0 to 5: basic attack, the four skills, then the ultimate. Each
        /// read returns a freshly built array.
        /// </summary>
        static Act[] KeyActs => new[] { Act.Attack, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate };

        public static Hud Create(Game g, Transform canvas)
        {
            var f = UI.Rect(canvas, "HUD");
            UI.Fill(f);
            var hud = f.gameObject.AddComponent<Hud>();
            // The game and root must be set before Build, which places every element under root
            // and hands game to the minimap and the button callbacks.
            hud.game = g; hud.root = f; hud.Build();
            return hud;
        }

        static Sprite plate;
        static Sprite Plate()
        {
            // The plate sprite is made once and kept in a static field, so every HUD instance
            // shares the same texture.
            if (plate != null) { return plate; }
            // Only the vertical gradient matters, so a narrow 8-column texture with clamped
            // wrapping is enough to stretch across the plate.
            var t = new Texture2D(8, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                float v = y / 63f;
                // Darkest at the bottom row and lightest near the top; the 1.6 power keeps the
                // lower part dark longer, e.g. halfway up (v about 0.5) the blend is only about
                // 0.33 of the way.
                var c = Color.Lerp(new Color(0.025f, 0.022f, 0.024f, 0.97f), new Color(0.11f, 0.095f, 0.085f, 0.96f), Mathf.Pow(v, 1.6f));
                // The top two rows (y 62 and 63) become a solid warm line that reads as a rim
                // along the plate's upper edge.
                if (y >= 62) { c = new Color(0.55f, 0.42f, 0.25f, 1f); }
                for (int x = 0; x < 8; x++) { t.SetPixel(x, y, c); }
            }
            // SetPixel changes only reach the texture the GPU draws after Apply.
            t.Apply();
            plate = Sprite.Create(t, new Rect(0, 0, 8, 64), new Vector2(0.5f, 0.5f));
            return plate;
        }
        static Sprite vignetteSprite;
        static Sprite Vignette()
        {
            // Built once and cached in a static field, like the plate sprite.
            if (vignetteSprite != null) { return vignetteSprite; }
            int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps each pixel centre to the range -1 to 1 on both axes, e.g. x 0 gives
                    // about -0.99 and x 127 about 0.99.
                    float dx = ((x + 0.5f) / n) * 2f - 1f, dy = ((y + 0.5f) / n) * 2f - 1f;
                    // Scaled radial distance: 0 at the centre, about 0.89 at the middle of an edge
                    // and about 1.26 in a corner; the alpha below is computed from it with 0.55
                    // and 1.15 as its bounds.
                    float d = Mathf.Sqrt(dx * dx * 0.8f + dy * dy * 0.8f);
                    // The pixels are white so the image colour set in Refresh decides both the red
                    // tint and the overall strength.
                    t.SetPixel(x, y, new Color(1, 1, 1, V.Smoothstep(0.55f, 1.15f, d)));
                }
            }
            t.Apply();
            vignetteSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            return vignetteSprite;
        }

        /// <summary>
        /// Diameter of each globe; Build places the two globes bottom-centred at x offsets of -318
        /// and 318.
        /// </summary>
        const float OrbSize = 124f;
        /// <summary>
        /// Caption under the resource globe, kept so Refresh can rename it to the current hero's
        /// resource.
        /// </summary>
        Text resourceCaption;
        /// Builds one art-framed globe. The liquid fill, meniscus and caption sit inside the
        /// metal ring while the numbers stay as sharp text instead of being painted into art.
        Image Orb(RectTransform parent, float x, Color color, out Text label, string caption,
                  out Image surface, out Image trail)
        {
            // The dark disc is the back of the globe and the parent of every layer after it, drawn
            // in creation order: trail, fill, surface, shine, ring, numbers and caption.
            var frame = UI.Image(parent, Art.Disc, new Color(0.04f, 0.015f, 0.02f, 0.97f), "Orb");
            UI.Place(frame.rectTransform, new Vector2(0.5f, 0f), new Vector2(x, 0f), new Vector2(OrbSize, OrbSize), new Vector2(0.5f, 0f));
            // Pale layer behind the fill; Refresh sets its fillAmount to the slowly draining life
            // value, so recent damage shows as a lighter band. Only the life globe keeps this
            // image.
            trail = UI.Image(frame.transform, Art.Disc, new Color(1f, 0.85f, 0.6f, 0.35f), "Trail");
            // Vertical fill from the default bottom origin, so a fillAmount of 0.4 shows the lower
            // 40% of the disc.
            UI.Fill(trail.rectTransform, 5f); trail.type = Image.Type.Filled; trail.fillMethod = Image.FillMethod.Vertical;
            var fill = UI.Image(frame.transform, Art.Orb, color, "Fill");
            UI.Fill(fill.rectTransform, 5f); fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Vertical;
            // Anchored at the bottom centre; PlaceSurface moves it up to the liquid level and
            // resizes it every frame.
            surface = UI.Image(frame.transform, Art.Glow, new Color(1f, 1f, 1f, 0.55f), "Surface");
            surface.rectTransform.anchorMin = surface.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            surface.rectTransform.sizeDelta = new Vector2(100f, 10f);
            // A small specular highlight above the liquid.
            UI.Place(UI.Image(frame.transform, Art.Glow, new Color(1f, 1f, 1f, 0.2f), "Shine").rectTransform,
                     new Vector2(0.5f, 0.5f), new Vector2(-18f, 24f), new Vector2(56f, 40f));
            // Metal ring around the globe.
            UI.Fill(UI.Image(frame.transform, Art.Chrome(3), Color.white, "Ring").rectTransform, -14f);
            // Current and maximum values as real text over the ring, rewritten every Refresh.
            label = UI.Text(frame.transform, "", 15, UI.Paper, TextAnchor.MiddleCenter);
            UI.Fill(label.rectTransform);
            UI.Outlined(label, new Color(0, 0, 0, 0.8f), 1.5f);
            var cap = UI.Text(frame.transform, caption, 10, UI.Muted, TextAnchor.LowerCenter, false,
                              caption == "LIFE" ? "LifeCaption" : "ResourceCaption");
            UI.Fill(cap.rectTransform, 10f); UI.Outlined(cap, new Color(0, 0, 0, 0.8f), 1);
            // Only the non-life caption is kept, because Refresh never changes the life caption.
            if (caption != "LIFE") { resourceCaption = cap; }
            return fill;
        }

        /// A square icon slot with a key badge; cooldown sweeps and lock states are drawn by Refresh.
        Image Slot(RectTransform bottom, float x, string key, out Image icon, string name)
        {
            // The slot frame is returned so callers can add their own overlays; the icon image
            // comes back through the out parameter.
            var frame = UI.Image(bottom, Art.Square, new Color(0.02f, 0.018f, 0.016f, 1f), name);
            // Bottom-centred on the action bar at the given x and 12 units up, 52 units square.
            UI.Place(frame.rectTransform, new Vector2(0.5f, 0f), new Vector2(x, 12f), new Vector2(52f, 52f), new Vector2(0.5f, 0f));
            icon = UI.Image(frame.transform, null, Color.white, "Icon");
            UI.Fill(icon.rectTransform, 4f); icon.preserveAspect = true;
            return frame;
        }

        /// Builds every HUD element once: action bar with globes, slots and portrait, the menu
        /// buttons, objective card, surge meter, comms panel, toast, boss bar, level banner and tooltip.
        void Build()
        {
            // Low-life vignette first so it sits beneath everything else.
            vignette = UI.Image(root, Vignette(), new Color(0.7f, 0, 0, 0), "LowLife");
            // Stretched over the whole HUD with zero alpha; Refresh raises the alpha as life
            // drops.
            UI.Fill(vignette.rectTransform);

            // Action bar container, anchored bottom-centre; SetCompact re-anchors this same rect
            // and Refresh scales it.
            var bottom = UI.Place(UI.Rect(root, "Bottom"), new Vector2(0.5f, 0f), new Vector2(0, 6), new Vector2(760, 176));
            actionBar = bottom;
            var surface = UI.Image(bottom, Plate(), Color.white, "Plate");
            UI.Place(surface.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(520f, 84f), new Vector2(0.5f, 0f));
            UI.Outlined(surface, V.A(UI.Gold, 0.55f), 1.5f);
            // Life globe 318 units left of centre; its trail image is kept for the damage trail.
            lifeFill = Orb(bottom, -318f, new Color(0.85f, 0.1f, 0.12f), out lifeText, "LIFE", out lifeSurface, out lifeTrailFill);

            // Resource globe 318 units right of centre, coloured and captioned per hero in
            // Refresh; its trail image is discarded.
            resourceFill = Orb(bottom, 318f, new Color(1f, 0.5f, 0.12f), out resourceText, "FOCUS", out resourceSurface, out _);

            // Thin XP rail along the bottom edge of the plate.
            var bar = UI.Bar(bottom, new Color(0.03f, 0.025f, 0.03f, .97f),
                             new Color(.3f, .6f, 1), out xpFill, "XP");
            UI.Place(bar.rectTransform, new Vector2(.5f, 0), new Vector2(0, 1),
                     new Vector2(452, 5), new Vector2(.5f, 0));
            UI.Outlined(bar, V.A(UI.Gold, 0.6f), 1f);
            // Nine ticks at 10% through 90%; i starts at 1 and stops before 10 so no tick lands on
            // the bar's ends.
            for (int i = 1; i < 10; i++)
            { // tick marks every 10%
                var t = UI.Image(bar.transform, Art.Square, new Color(0, 0, 0, 0.5f), "Tick");
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(i / 10f, .5f);
                t.rectTransform.sizeDelta = new Vector2(1.5f, 7);
            }
            xpText = UI.Text(bottom, "", 11, V.A(UI.Paper, .75f), TextAnchor.MiddleCenter, false, "Text");
            UI.Place(xpText.rectTransform, new Vector2(0.5f, 0f), new Vector2(-145, 69), new Vector2(160, 13), new Vector2(0.5f, 0f));
            UI.Outlined(xpText, new Color(0, 0, 0, .9f), 1f);

            // Potion slot at x 203, the rightmost slot. The slot's icon receives the potion art
            // here; the field is then reassigned to the cooldown overlay below, so from that point
            // potionShade means the overlay.
            var potion = Slot(bottom, 203f, "Q", out potionShade, "Potion");
            potionShade.sprite = Art.Item("potion");
            potionRect = potion.rectTransform;
            // The frame takes raycasts so the Button can be clicked; a click drinks a potion only
            // in play mode and only when a hero exists.
            potion.raycastTarget = true;
            var potionButton = potion.gameObject.AddComponent<Button>();
            potionButton.targetGraphic = potion;
            potionButton.onClick.AddListener(() =>
            {
                if (game.mode == GameMode.Play) { game.hero?.UsePotion(); }
            });
            potionShade = UI.Image(potion.transform, Art.Square, new Color(0, 0, 0, 0.72f), "Cooldown");
            // Radial cooldown overlay over the potion art; Refresh fills it completely when no
            // potions remain.
            UI.Fill(potionShade.rectTransform, 4f); potionShade.type = Image.Type.Filled; potionShade.fillMethod = Image.FillMethod.Radial360;
            UI.Fill(UI.Image(potion.transform, Art.Chrome(4), Color.white, "Frame").rectTransform, -6f);
            // Potion count, showing 5 until the first Refresh writes the real number.
            potionText = UI.Text(potion.transform, "5", 14, UI.Paper, TextAnchor.UpperRight);
            UI.Fill(potionText.rectTransform, 4f); UI.Outlined(potionText, new Color(0, 0, 0, .9f), 1f);
            potionKey = UI.Text(potion.transform, "Q", 11, UI.Gold, TextAnchor.LowerRight);
            UI.Fill(potionKey.rectTransform, 4f); UI.Outlined(potionKey, new Color(0, 0, 0, .9f), 1f);

            // Core slot at x 145, just left of the potion slot.
            var core = Slot(bottom, 145f, "RMB", out coreIcon, "Core");
            coreRect = core.rectTransform;
            coreFrame = UI.Image(core.transform, Art.Chrome(4), Color.white, "Frame");
            UI.Fill(coreFrame.rectTransform, -6f);
            coreLock = UI.Text(core.transform, "", 12, UI.Muted, TextAnchor.MiddleCenter);
            UI.Fill(coreLock.rectTransform); UI.Shadowed(coreLock, 1.5f, .9f);
            coreKey = UI.Text(core.transform, "RMB", 11, UI.Gold, TextAnchor.LowerRight, false, "Key");
            UI.Fill(coreKey.rectTransform, 4f); UI.Outlined(coreKey, new Color(0, 0, 0, .95f), 1f);
            // Default badge texts for slots 0 to 5, replaced each Refresh by the bound controls.
            string[] keys = { "LMB", "1", "2", "3", "4", "R" };
            for (int i = 0; i < 6; i++)
            {
                // Maps slot index to a column so the bar reads, left to right: skill 4, 3, 2, 1,
                // ultimate, attack. E.g. i 0 gives px 5 and x -203 + 5 * 58 = 87; i 4 gives px 0
                // and x -203; i 5 gives px 4 and x 29.
                int px = i == 5 ? 4 : i == 0 ? 5 : 4 - i;
                var s = Slot(bottom, -203f + px * 58f, keys[i], out icons[i], "Slot" + i);
                slotRects[i] = s.rectTransform;
                highlights[i] = UI.Image(s.transform, Art.SoftSquare, new Color(1, .7f, .3f, 0), "Highlight");
                UI.Fill(highlights[i].rectTransform, -8f);
                // Moved to the first child so the glow is drawn before the icon and overlays and
                // sits beneath them.
                highlights[i].transform.SetAsFirstSibling();
                shades[i] = UI.Image(s.transform, Art.Square, new Color(0, 0, 0, 0.72f), "Cooldown");
                UI.Fill(shades[i].rectTransform, 4f);
                // Radial sweep starting at the top (origin 2 of the 360 fill) and running
                // counter-clockwise; Refresh sets fillAmount to the remaining share of the
                // cooldown.
                shades[i].type = Image.Type.Filled; shades[i].fillMethod = Image.FillMethod.Radial360; shades[i].fillOrigin = 2;
                shades[i].fillClockwise = false;
                frames[i] = UI.Image(s.transform, Art.Chrome(4), Color.white, "Frame");
                UI.Fill(frames[i].rectTransform, -6f);
                // Large centred cooldown number; the smaller lock text below shares the same area.
                cooldownTexts[i] = UI.Text(s.transform, "", 20, UI.Paper, TextAnchor.MiddleCenter);
                UI.Fill(cooldownTexts[i].rectTransform); UI.Outlined(cooldownTexts[i], new Color(0, 0, 0, .9f), 1.5f);
                lockTexts[i] = UI.Text(s.transform, "", 12, UI.Muted, TextAnchor.MiddleCenter);
                UI.Fill(lockTexts[i].rectTransform); UI.Shadowed(lockTexts[i], 1.5f, .9f);
                var key = UI.Text(s.transform, keys[i], 11, UI.Gold, TextAnchor.LowerRight, false, "Key");
                keyLabels[i] = key;
                UI.Fill(key.rectTransform, 4f); UI.Outlined(key, new Color(0, 0, 0, .95f), 1f);
            }
            // Class status line left of the portrait, filled by StatusLine each frame.
            statusText = UI.Text(bottom, "", 12, V.Hex("e3b673"), TextAnchor.MiddleCenter, false, "Text");
            UI.Place(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(-174, 118), new Vector2(208, 34), new Vector2(0.5f, 0f));
            UI.Shadowed(statusText, 1.5f, .9f);
            // Line above the bar for refused actions; Refresh shows the hero's denied text only
            // while its timer is positive.
            deniedText = UI.Text(bottom, "", 17, new Color(1f, .55f, .45f), TextAnchor.MiddleCenter, false, "Text");
            UI.Place(deniedText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 201), new Vector2(600, 24), new Vector2(0.5f, 0f));
            UI.Shadowed(deniedText, 1.5f, .9f);
            // Circuit inlays and rivets on both sides of the portrait.
            for (int side = -1; side <= 1; side += 2)
            {
                UI.Place(UI.Image(bottom, Art.Square, V.A(V.Hex("647d82"), .8f), "CircuitInlay").rectTransform,
                         new Vector2(.5f, 0), new Vector2(side * 154, 81), new Vector2(176, 2));
                UI.Place(UI.Image(bottom, Art.Disc, UI.Brass, "Rivet").rectTransform,
                         new Vector2(.5f, 0), new Vector2(side * 248, 78), new Vector2(7, 7));
            }

            // ── portrait ─────────────────────────────────────────────────────────────────────
            portraitAccent = UI.Image(bottom, Art.Disc, V.Hex("718fa0"), "PortraitAccent");
            // Coloured disc behind the portrait frame, same place and size, tinted with the hero's
            // accent in Refresh.
            UI.Place(portraitAccent.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 73), new Vector2(94, 94), new Vector2(0.5f, 0f));
            var portraitFrame = UI.Image(bottom, Art.Chrome(3), Color.white, "PortraitFrame");
            UI.Place(portraitFrame.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 73), new Vector2(94, 94), new Vector2(0.5f, 0f));
            var portraitMask = UI.Image(portraitFrame.transform, Art.Disc, Color.white, "Mask");
            UI.Fill(portraitMask.rectTransform, 13f);
            // The disc mask clips the portrait to a circle; showMaskGraphic keeps the white disc
            // visible behind faces with transparent edges.
            portraitMask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            face = UI.Image(portraitMask.transform, null, Color.white, "Face");
            UI.Fill(face.rectTransform, -6f); face.preserveAspect = true;
            // Level badge at the frame's lower right; Refresh hides it while the overclock badge
            // is shown.
            var badge = UI.Image(portraitFrame.transform, Art.Disc, new Color(0.07f, 0.05f, 0.04f, .97f), "LevelBadge");
            UI.Place(badge.rectTransform, new Vector2(1f, 0f), new Vector2(-2f, 4f), new Vector2(28, 28), new Vector2(1f, 0f));
            UI.Outlined(badge, V.A(UI.Gold, .85f), 1.5f);
            levelText = UI.Text(badge.transform, "1", 16, UI.Gold, TextAnchor.MiddleCenter, true, "Text");
            UI.Fill(levelText.rectTransform);
            levelBadge = badge.gameObject;
            var overclockBody = UI.Image(portraitFrame.transform, OverclockBadgeArt.Body, Color.white, "OverclockBadge");
            UI.Place(overclockBody.rectTransform, new Vector2(1, 0f), new Vector2(24, -20), new Vector2(64, 67), new Vector2(1, 0f));
            overclockArt = UI.Image(overclockBody.transform, OverclockBadgeArt.Glow, Color.white, "Glow");
            UI.Fill(overclockArt.rectTransform);
            var overclockCaption = UI.Text(overclockBody.transform, "OVERCLOCK", 9, new Color(.91f, .93f, .95f), TextAnchor.MiddleCenter, true);
            UI.Place(overclockCaption.rectTransform, new Vector2(.5f, 1), new Vector2(0, -33), new Vector2(58, 11));
            overclockRank = UI.Text(overclockBody.transform, "0", 19, Color.white, TextAnchor.MiddleCenter, true, "Text");
            UI.Place(overclockRank.rectTransform, new Vector2(.5f, 0), new Vector2(0, 9), new Vector2(44, 21));
            // Best fit between 9 and 19 points keeps long rank numbers inside the 44-unit box.
            overclockRank.resizeTextForBestFit = true; overclockRank.resizeTextMinSize = 9; overclockRank.resizeTextMaxSize = 19;
            overclockBadge = overclockBody.gameObject;
            // Hidden until Refresh finds the hero eligible for the overclock track.
            overclockBadge.SetActive(false);
            heroName = UI.Text(bottom, "", 15, UI.Gold, TextAnchor.MiddleCenter, true, "HeroName");
            UI.Place(heroName.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 169), new Vector2(240, 22));
            UI.Outlined(heroName, new Color(0, 0, 0, .85f), 1.5f);
            heroLine = UI.Text(bottom, "", 12, V.A(UI.Paper, .85f), TextAnchor.MiddleCenter, false, "HeroLine");
            // Role and level line on the right of the portrait, mirroring the status line's
            // position on the left.
            UI.Place(heroLine.rectTransform, new Vector2(0.5f, 0f), new Vector2(174, 118), new Vector2(208, 34));
            UI.Shadowed(heroLine, 1.5f, .9f);

            // Menu column at the bottom right with four 28-unit buttons at y 96, 64, 32 and 0;
            // SetCompact hides it whole.
            var menu = menuRect = UI.Place(UI.Rect(root, "Menu"), new Vector2(1f, 0f), new Vector2(-12, 10), new Vector2(118, 152));
            // Shown only while a gear recommendation exists and the layout is not compact.
            upgradeButton = MenuButton(menu, "GEAR UPGRADE", 96f, ReviewUpgrade);
            skillsButton = MenuButton(menu, "Skills  K", 64f, () => game.ShowSkills());
            // Labels are kept so Refresh can rewrite them with the current key bindings and
            // unspent skill points.
            skillsLabel = skillsButton.GetComponentInChildren<Text>();
            UI.Outlined(upgradeButton.GetComponent<Image>(), new Color(1, .7f, .3f, .9f), 2f);
            inventoryLabel = MenuButton(menu, "Inventory  I", 32f, () => game.ShowInventory()).GetComponentInChildren<Text>();
            optionsLabel = MenuButton(menu, "Options  ESC", 0f, () => game.ShowPause()).GetComponentInChildren<Text>();
            // Gold total at the bottom right; SetCompact moves it under the top-left action bar.
            goldText = UI.Text(root, "0 Gold", 18, UI.Gold, TextAnchor.LowerRight, true, "Text");
            UI.Place(goldText.rectTransform, new Vector2(1, 0), new Vector2(-14, 138), new Vector2(240, 26));
            UI.Shadowed(goldText, 1.5f, .9f);
            hintText = UI.Text(root, "", 13, V.A(UI.Paper, .8f), TextAnchor.UpperCenter, false, "Text");
            UI.Place(hintText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -212), new Vector2(760, 40));
            UI.Shadowed(hintText, 1.5f, .9f);
            // Created after the action bar and before the objective card, so the panels made after
            // it draw on top of it.
            minimap = Minimap.Create(game, root);
            var card = UI.PanelBox(root, new Color(.03f, .028f, .035f, .88f), "Objective");
            card.raycastTarget = false;
            // Objective card near the top-right corner; it ignores raycasts so it never blocks
            // clicks.
            UI.Place(card.rectTransform, new Vector2(1, 1), new Vector2(-14, -326), new Vector2(266, 104));
            objectiveTitle = UI.Text(card.transform, "", 18, UI.Gold, TextAnchor.UpperLeft, true, "Text");
            UI.Place(objectiveTitle.rectTransform, new Vector2(0, 1), new Vector2(12, -8), new Vector2(242, 24));
            objectiveTitle.resizeTextForBestFit = true; objectiveTitle.resizeTextMinSize = 11; objectiveTitle.resizeTextMaxSize = 18;
            objectiveTitle.horizontalOverflow = HorizontalWrapMode.Wrap; objectiveTitle.verticalOverflow = VerticalWrapMode.Truncate;
            objectiveText = UI.Text(card.transform, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Place(objectiveText.rectTransform, new Vector2(0, 1), new Vector2(12, -34), new Vector2(242, 42));
            objectiveText.resizeTextForBestFit = true; objectiveText.resizeTextMinSize = 11; objectiveText.resizeTextMaxSize = 16;
            objectiveText.verticalOverflow = VerticalWrapMode.Truncate;
            objectiveDistance = UI.Text(card.transform, "", 12, UI.Muted, TextAnchor.LowerLeft, false, "Text");
            UI.Place(objectiveDistance.rectTransform, new Vector2(0, 0), new Vector2(12, 6), new Vector2(242, 18));
            var surgePanel = UI.PanelBox(root, new Color(.03f, .02f, .05f, .92f), "SurgeMeter");
            surgePanel.raycastTarget = false;
            // Run meter placed below the objective card and hidden until a run is active.
            surgeBar = UI.Place(surgePanel.rectTransform, new Vector2(1, 1), new Vector2(-14, -436), new Vector2(266, 40));
            var surgeKillImage = UI.Image(surgeBar, Art.Square, V.Hex("8f6bff"), "KillFill");
            surgeKillImage.raycastTarget = false;
            surgeFill = surgeKillImage.rectTransform;
            // Left-anchored kill lane with 3-unit insets; its right anchor starts at 0 and Refresh
            // moves anchorMax.x to the progress fraction.
            surgeFill.anchorMin = Vector2.zero; surgeFill.anchorMax = new Vector2(0, 1); surgeFill.offsetMin = new Vector2(3, 3); surgeFill.offsetMax = new Vector2(-3, -3);
            // upper lane = remaining time
            surgeTimeImage = UI.Image(surgeBar, Art.Square, V.A(V.Hex("ffd27a"), .55f), "TimeFill");
            surgeTimeImage.raycastTarget = false;
            surgeTime = surgeTimeImage.rectTransform;
            // The time lane covers the top third of the meter (y 0.66 to 1); Refresh shrinks its
            // right anchor with the remaining time.
            surgeTime.anchorMin = new Vector2(0, .66f); surgeTime.anchorMax = new Vector2(1, 1);
            surgeTime.offsetMin = new Vector2(3, 0); surgeTime.offsetMax = new Vector2(-3, -3);
            // bright edge marking the end of the time lane
            var surgeTimeEdge = UI.Image(surgeBar, Art.Square, V.Hex("fff1c9"), "TimeEdge");
            surgeTimeEdge.raycastTarget = false;
            surgeEdge = surgeTimeEdge.rectTransform;
            // A 2-unit marker whose anchor Refresh slides to the time fraction, nudged 1 unit left
            // so it sits on the lane's end.
            surgeEdge.anchorMin = surgeEdge.anchorMax = new Vector2(1, .5f);
            surgeEdge.sizeDelta = new Vector2(2, 34);
            surgeLabel = UI.Text(surgeBar, "", 13, UI.Paper, TextAnchor.MiddleLeft, true, "Text");
            // Label and clock share the lower 70% of the meter, the label left-aligned and the
            // clock right-aligned.
            surgeLabel.rectTransform.anchorMin = Vector2.zero; surgeLabel.rectTransform.anchorMax = new Vector2(1, .7f);
            surgeLabel.rectTransform.offsetMin = new Vector2(10, 2); surgeLabel.rectTransform.offsetMax = Vector2.zero;
            UI.Shadowed(surgeLabel, 1.5f, .9f);
            surgeClock = UI.Text(surgeBar, "", 14, UI.Gold, TextAnchor.MiddleRight, true, "Text");
            surgeClock.rectTransform.anchorMin = Vector2.zero; surgeClock.rectTransform.anchorMax = new Vector2(1, .7f);
            surgeClock.rectTransform.offsetMin = new Vector2(0, 2); surgeClock.rectTransform.offsetMax = new Vector2(-10, 0);
            UI.Shadowed(surgeClock, 1.5f, .9f);
            surgeBar.gameObject.SetActive(false);
            var radio = UI.PanelBox(root, new Color(.035f, .04f, .055f, .92f), "Comms");
            radio.raycastTarget = false;
            // Dialogue panel at the top left, hidden until UpdateComms shows a line; SetCompact
            // moves it 30 units lower.
            comms = UI.Place(radio.rectTransform, new Vector2(0, 1), new Vector2(12, -120), new Vector2(400, 110));
            var accent = UI.Image(comms, Art.Square, new Color(.45f, .8f, 1, .9f), "Accent");
            accent.rectTransform.anchorMin = new Vector2(0, 0); accent.rectTransform.anchorMax = new Vector2(0, 1);
            accent.rectTransform.sizeDelta = new Vector2(3, 0); accent.rectTransform.anchoredPosition = new Vector2(1.5f, 0);
            commsPortrait = UI.Image(comms, null, Color.white, "Portrait");
            // preserveAspect keeps portraits of any shape undistorted inside the 80 by 96 box.
            commsPortrait.preserveAspect = true;
            UI.Place(commsPortrait.rectTransform, new Vector2(0, .5f), new Vector2(12, 0), new Vector2(80, 96));
            commsSpeaker = UI.Text(comms, "", 15, UI.Paper, TextAnchor.UpperLeft, false, "Speaker");
            UI.Place(commsSpeaker.rectTransform, new Vector2(0, 1), new Vector2(104, -8), new Vector2(306, 20));
            commsText = UI.Text(comms, "", 16, V.A(UI.Paper, .92f), TextAnchor.UpperLeft, false, "Line");
            UI.Place(commsText.rectTransform, new Vector2(0, 1), new Vector2(104, -30), new Vector2(306, 84));
            comms.gameObject.SetActive(false);
            toastBack = UI.Image(root, Art.SoftSquare, new Color(0, 0, 0, .55f), "Toast");
            // Toast strip near the top centre, shown and faded by Refresh.
            UI.Place(toastBack.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -144), new Vector2(760, 36));
            toastText = UI.Text(toastBack.transform, "", 20, UI.Paper, TextAnchor.MiddleCenter, false, "Text");
            UI.Fill(toastText.rectTransform); UI.Shadowed(toastText, 1.5f, .9f);
            // Top-centre boss frame; Refresh hides it each frame, and the separate target frame
            // made below draws the current target.
            bossBar = UI.Place(UI.Rect(root, "BossBar"), new Vector2(0.5f, 1f), new Vector2(0, -26), new Vector2(540, 64));
            bossName = UI.Text(bossBar, "", 22, V.Hex("f3d6a3"), TextAnchor.UpperCenter, true);
            UI.Place(bossName.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(540, 28));
            UI.Outlined(bossName, new Color(0, 0, 0, .9f), 2f);
            var bossLifeBar = UI.Bar(bossBar, new Color(.08f, .02f, .02f, .94f), new Color(.78f, .1f, .08f), out bossFill, "Life");
            UI.Place(bossLifeBar.rectTransform, new Vector2(.5f, 0), new Vector2(0, 6), new Vector2(520, 18), new Vector2(.5f, 0));
            UI.Outlined(bossLifeBar, V.A(UI.Gold, .75f), 2f);
            // Phase notches at 65% and 30% along the boss life bar.
            foreach (var x in new[] { .65f, .3f })
            {
                var notch = UI.Image(bossLifeBar.transform, Art.Square, new Color(1, .85f, .5f, .8f), "Phase");
                notch.rectTransform.anchorMin = notch.rectTransform.anchorMax = new Vector2(x, .5f);
                notch.rectTransform.sizeDelta = new Vector2(2, 22);
                bossNotches.Add(notch.gameObject);
            }
            // Separate frame for the current target, refreshed with the game's target frame every
            // Refresh.
            targetBar = BossBar.Create(root);
            bossAffixes = UI.Text(bossBar, "", 15, V.Hex("e6c98f"), TextAnchor.UpperCenter, false, "Text");
            UI.Place(bossAffixes.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, -20), new Vector2(540, 20));
            UI.Shadowed(bossAffixes, 1.5f, .9f);
            // Level-up card; LayoutLevelBanner fills and sizes it per level, and Refresh sets its
            // position, visibility and fade.
            bannerBack = UI.Image(root, Art.Square, V.A(V.Hex("0b0c0e"), .96f), "LevelBanner");
            UI.Place(bannerBack.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -96), new Vector2(640, 130), new Vector2(0.5f, 1));
            UI.Outlined(bannerBack, V.Hex("77736b"), 1f);
            UI.Shadowed(bannerBack, 5f, .65f);
            bannerBack.raycastTarget = false;
            bannerGroup = bannerBack.gameObject.AddComponent<CanvasGroup>();
            // A CanvasGroup gives one alpha for the whole card and, with raycasts and interaction
            // off, lets clicks pass through it.
            bannerGroup.blocksRaycasts = bannerGroup.interactable = false;
            UI.Place(UI.Image(bannerBack.transform, Art.Square, V.Hex("ef9b52"), "Seam").rectTransform,
                     new Vector2(.5f, 0), new Vector2(0, 1), new Vector2(70, 2));
            // If the texture is missing, no crest is created and LayoutLevelBanner skips placing
            // it.
            var crestTexture = Resources.Load<Texture2D>("ui/title/deadcode_logo");
            if (crestTexture != null)
            { // crop the emblem out of the title logo
                // The crop rectangle scales with the texture's width relative to 1774, so a
                // smaller import crops the same region; e.g. width 887 gives sx 0.5 and a 460 by
                // 212.5 crop. Texture y counts up from the bottom, hence the height-minus term.
                float sx = crestTexture.width / 1774f;
                bannerCrest = UI.Image(bannerBack.transform,
                    Sprite.Create(crestTexture, new Rect(470 * sx, crestTexture.height - 449 * sx, 920 * sx, 425 * sx),
                        new Vector2(.5f, .5f)), Color.white, "Crest");
                bannerCrest.preserveAspect = true;
            }
            bannerTitle = UI.Text(bannerBack.transform, "", 28, V.Hex("e4dfd3"), TextAnchor.MiddleCenter, true, "Text");
            UI.Outlined(bannerTitle, V.Hex("08090b"), 2f);
            bannerLine = UI.Text(bannerBack.transform, "", 22, V.Hex("f2e8d6"), TextAnchor.UpperCenter, false, "Text");
            bannerLine.horizontalOverflow = HorizontalWrapMode.Wrap;
            bannerPerks = UI.Text(bannerBack.transform, "", 18, V.Hex("c5bfb5"), TextAnchor.UpperCenter, false, "Text");
            bannerPerks.horizontalOverflow = HorizontalWrapMode.Wrap;
            var tip = UI.PanelBox(root, new Color(.03f, .028f, .035f, .96f), "Tooltip");
            tip.raycastTarget = false;
            // Tooltip panel above the bar; UpdateTooltip fills it and moves it over the hovered
            // slot.
            tooltip = UI.Place(tip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 150), new Vector2(380, 120), new Vector2(0.5f, 0f));
            tooltipText = UI.Text(tooltip, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Fill(tooltipText.rectTransform, 12f);
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes a button at the right edge of the menu column at height y and records its rect so
        /// PointerOverHudControl can test it.
        /// </summary>
        RectTransform MenuButton(RectTransform parent, string label, float y, System.Action action)
        {
            var btn = UI.Button(parent, label, action, 13, "Button");
            var rt = UI.Place(btn.transform as RectTransform, new Vector2(1, 0), new Vector2(0, y), new Vector2(118, 28));
            buttons.Add(rt); return rt;
        }

        /// A brief message shown near the top of the screen.
        public void Toast(string message)
        { toastText.text = message; toastTime = 3.5f; }
        /// <summary>
        /// Levels are only queued here; Refresh shows them during play, keeping just the newest
        /// when several are waiting.
        /// </summary>
        public void AnnounceLevel(int level) { pendingLevels.Enqueue(level); }
        /// <summary>
        /// Builds the unlock sentence for a level by matching it against the skill, core and fixed
        /// milestone levels; matches are collected, so one level can list more than one unlock.
        /// </summary>
        static string LevelNotice(Hero hero, int level, bool compact)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 5; i++)
            {
                // Skill index 4 is the ultimate and gets a suffix saying so.
                if (level == GameData.SkillLevels[i])
                { parts.Add(hero.stats.skills[i] + (i == 4 ? " / ULTIMATE" : "")); }
            }
            for (int i = 0; i < 3; i++)
            {
                // Each of the three sustained levels unlocks the core option with the same index;
                // the long form also names the Core control.
                if (level == SkillTree.SustainedLevels[i])
                { parts.Add(Hero.CoreOption(hero.kind, i).name + (compact ? " (Core)" : " (Core / " + Controls.Label(Act.Core) + ")")); }
            }
            if (level == 6) { parts.Add("Passive specializations"); }
            if (level == 25) { parts.Add("Branch keystones"); }
            if (level == 30) { parts.Add("Branch mastery"); }
            // No milestone at this level: the text only mentions the point and attributes.
            if (parts.Count == 0)
            {
                return compact ? "New skill point and stronger attributes."
                    : "Stronger attributes. Invest your new point in the skill tree.";
            }
            // E.g. two matches a and b read "a / b" compact or "Unlocked: a + b" in full.
            return compact ? string.Join(" / ", parts.ToArray()) : "Unlocked: " + string.Join(" + ", parts.ToArray());
        }

        // Sizes and stacks the level-up card: title, unlock line and attribute gains.
        void LayoutLevelBanner(Hero hero, int level)
        {
            // Compact cards are 300 wide instead of 640, with smaller fonts and margins
            // throughout.
            float cardWidth = compact ? 300f : 640f;
            var growth = hero.stats.growth;
            bannerTitle.text = (compact ? "NOW LEVEL " : "YOU ARE NOW LEVEL ") + level;
            bannerLine.text = LevelNotice(hero, level, compact);
            // Growth indices 0 to 3 are printed as STR, DEX, INT and VIT.
            bannerPerks.text = string.Format(
                compact ? "+1 POINT | +{0} STR +{1} DEX +{2} INT +{3} VIT"
                        : "+1 SKILL POINT   |   +{0} STR  +{1} DEX  +{2} INT  +{3} VIT",
                growth[0], growth[1], growth[2], growth[3]);
            bannerTitle.fontSize = compact ? 20 : 28;
            bannerLine.fontSize = compact ? 18 : 22;
            bannerPerks.fontSize = compact ? 16 : 18;

            float titleHeight = compact ? 26f : 40f;
            float topPadding = compact ? 4f : 8f;
            if (bannerCrest != null)
            {
                UI.Place(bannerCrest.rectTransform, new Vector2(0, 1),
                    new Vector2(compact ? 10 : 16, -6), compact ? new Vector2(30, 26) : new Vector2(48, 40), new Vector2(0, 1));
            }
            // The title starts right of the crest.
            UI.Place(bannerTitle.rectTransform, new Vector2(0, 1),
                     new Vector2(compact ? 40 : 70, -topPadding), new Vector2(cardWidth - (compact ? 52 : 88), titleHeight), new Vector2(0, 1));
            // The unlock line's height is measured from its text at the card's inner width, so a
            // long unlock list wraps and pushes the attribute row down instead of overlapping it.
            float textWidth = cardWidth - (compact ? 24f : 40f);
            var lineSettings = bannerLine.GetGenerationSettings(new Vector2(textWidth, 0f));
            // The generator's preferred height is in pixels; dividing by pixelsPerUnit converts it
            // to the rect's units.
            float lineHeight = bannerLine.cachedTextGeneratorForLayout.GetPreferredHeight(bannerLine.text, lineSettings) / bannerLine.pixelsPerUnit;
            // E.g. full size: 8 + 40 + 4 = 52 units below the card's top.
            float lineY = topPadding + titleHeight + 4f;
            UI.Place(bannerLine.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -lineY),
                     new Vector2(textWidth, lineHeight), new Vector2(0.5f, 1));

            float perkWidth = cardWidth - (compact ? 20f : 32f);
            var perkSettings = bannerPerks.GetGenerationSettings(new Vector2(perkWidth, 0f));
            float perkHeight = bannerPerks.cachedTextGeneratorForLayout.GetPreferredHeight(bannerPerks.text, perkSettings) / bannerPerks.pixelsPerUnit;
            // Stacked 5 units under the measured line; with a 26-unit line the attribute row
            // starts at 52 + 26 + 5 = 83.
            float secondY = lineY + lineHeight + 5f;
            UI.Place(bannerPerks.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -secondY),
                     new Vector2(perkWidth, perkHeight), new Vector2(0.5f, 1));
            // The card ends 13 units (7 compact) below the attribute row, e.g. 83 + 22 + 13 = 118
            // for a 22-unit row.
            bannerBack.rectTransform.sizeDelta = new Vector2(cardWidth, secondY + perkHeight + (compact ? 7 : 13));
        }

        // Phone/tablet HUD: the action bar moves to the top-left, the menu hides and gold
        // and comms shift to make room.
        bool compact;
        public void SetCompact(bool on)
        {
            // Nothing happens when the state is unchanged or before Build has created the action
            // bar.
            if (on == compact || actionBar == null) { return; }
            compact = on;
            // Compact anchors and pivots the bar at the top left with a 6-unit margin; the desktop
            // branch restores the bottom-centre anchor and 6-unit lift.
            actionBar.anchorMin = actionBar.anchorMax = on ? new Vector2(0, 1) : new Vector2(0.5f, 0);
            actionBar.pivot = on ? new Vector2(0, 1) : new Vector2(0.5f, 0);
            actionBar.anchoredPosition = on ? new Vector2(6, -6) : new Vector2(0, 6);
            if (menuRect != null) { menuRect.gameObject.SetActive(!on); }
            // Gold moves just below the compact bar, and its alignment flips to match the new
            // corner.
            goldText.rectTransform.anchorMin = goldText.rectTransform.anchorMax = on ? new Vector2(0, 1) : new Vector2(1, 0);
            goldText.rectTransform.pivot = on ? new Vector2(0, 1) : new Vector2(1, 0);
            goldText.rectTransform.anchoredPosition = on ? new Vector2(16, -118) : new Vector2(-14, 138);
            goldText.alignment = on ? TextAnchor.UpperLeft : TextAnchor.LowerRight;
            // Comms drops 30 units in compact mode to clear the action bar.
            if (comms != null) { comms.anchoredPosition = on ? new Vector2(12, -150) : new Vector2(12, -120); }
        }
        /// <summary>
        /// Per-class tint for the overclock badge and XP bar; any other kind gets the gold.
        /// </summary>
        static Color ClassGlow(string kind)
        {
            switch (kind)
            {
                case "seltavik": return V.Hex("f06c32");
                case "angela": return V.Hex("64c9ff");
                case "codebreaker": return V.Hex("6dff8e");
                case "paladin": return V.Hex("ffc94a");
                case "lyra": return V.Hex("ce9eff");
                default: return UI.Gold;
            }
        }

        /// Drops queued dialogue and hides the current line.
        public void ClearComms()
        { commsQueue.Clear(); commsTime = 0f; }
        public void Comms(string who, string text, float duration = 0f)
        {
            // With more than 12 lines waiting, new lines are dropped, so at most 13 are ever
            // queued.
            if (commsQueue.Count > 12) { return; } // bound backlog during long scenes
            commsQueue.Enqueue((who, text, duration));
        }
        /// <summary>
        /// Maps a speaker id to its display caption; ids without a fixed caption use the hero
        /// profile name when one exists and the narrative catalog otherwise.
        /// </summary>
        static string Speaker(string who)
        {
            switch (who)
            {
                case "eli": return "ELI / ENGINEER";
                case "mara": return "MARA / ARTIST";
                case "seltavik": return "NIGHTFIRE";
                case "angela": return "LIGHTSTORM";
                case "lyra":
                case "guardian": return "GUARDIAN / LYRA";
                case "paladin": return "DARIUS / TECH PALADIN";
                case "codebreaker": return "CODEBREAKER / KAREN";
                case "sam": case "eric": case "deadcode": case "meridian": case "narrator":
                case "carnage": return NarrativeCatalog.Speaker(who);
                default:
                    return GameData.Profiles.ContainsKey(who)
                        ? GameData.Profile(who).name : NarrativeCatalog.Speaker(who);
            }
        }

        /// Dialogue portrait for the speaker.
        static Sprite SpeakerPortrait(string who)
        {
            // UpdateComms hides the portrait image whenever this returns no sprite.
            return NarrativeCatalog.Portrait(who);
        }
        /// A new item arrived: check for an upgrade soon.
        public void NoteUpgrade(Item item) { adviceCheck = Mathf.Min(adviceCheck, .25f); }
        void TickAdvice(Hero hero, float dt)
        {
            // A different hero discards the old recommendation and restarts the 3-second delay.
            if (hero != adviceHero) { adviceHero = hero; adviceCheck = 3f; recommendation = null; }
            // Outside play or while dead the button is hidden and the timer does not run.
            if (game.mode != GameMode.Play || hero.dead) { upgradeButton.gameObject.SetActive(false); return; }
            adviceCheck -= dt;
            // Checks every 2 seconds; a null result hides the button.
            if (adviceCheck <= 0f) { adviceCheck = 2f; recommendation = GearAdvisor.Best(hero); }
            upgradeButton.gameObject.SetActive(recommendation != null && !compact);
        }
        void ReviewUpgrade()
        {
            var r = recommendation;
            // Ignored outside play or when no recommendation is held.
            if (game.mode != GameMode.Play || r == null) { return; }
            // The recommended item may no longer be held since the last check; then the stale
            // recommendation is cleared instead of opening the inventory.
            if (game.hero.ItemById(r.uid) == null) { recommendation = null; return; }
            // Opens the inventory, then asks it to focus the recommended item and slot; if
            // Inventory is null only the panel opens.
            game.ShowInventory(); game.Inventory?.Focus(r.uid, r.slot);
        }

        /// Kill-streak callout: a large title and a line beneath it, fading after three seconds.
        public void Streak(string title, string line)
        {
            // The two texts are created on first use and reused for later callouts.
            if (streakTitle == null)
            {
                streakTitle = UI.Text(root, "", 38, V.Hex("ffcf6a"), TextAnchor.MiddleLeft, true, "StreakTitle");
                UI.Place(streakTitle.rectTransform, new Vector2(0, .5f), new Vector2(60, 150), new Vector2(620, 54));
                UI.Outlined(streakTitle, new Color(.25f, .05f, 0, .9f), 2.5f);
                streakLine = UI.Text(root, "", 19, UI.Paper, TextAnchor.MiddleLeft, false, "StreakLine");
                UI.Place(streakLine.rectTransform, new Vector2(0, .5f), new Vector2(62, 112), new Vector2(620, 26));
                UI.Shadowed(streakLine, 1.5f, .9f);
            }
            // Refresh fades both over the last 0.6 seconds and punches the title in during the
            // first 0.25.
            streakTitle.text = title; streakLine.text = line; streakTime = 3f;
        }

        public void Refresh()
        {
            var hero = game.hero;
            // The HUD shows only with a hero and in play, pause, death, inventory or skills mode;
            // otherwise the root is hidden and Refresh returns before any timer advances.
            bool show = hero != null && (game.mode == GameMode.Play || game.mode == GameMode.Pause ||
                game.mode == GameMode.Dead || game.mode == GameMode.Inventory || game.mode == GameMode.Skills);
            root.gameObject.SetActive(show);
            if (!show) { return; }
            // Desktop scale follows screen width: (width - 260) / 760 clamped to 0.5 to 1, e.g.
            // 1020 gives 1, 830 gives 0.75 and 500 gives 0.5; compact always uses 0.6.
            actionBar.localScale = Vector3.one * (compact ? .6f : Mathf.Clamp((root.rect.width - 260) / 760f, .5f, 1f));
            // Unscaled time keeps timers and animations running regardless of Time.timeScale.
            float dt = Time.unscaledDeltaTime;
            pulse += dt;

            // Per-hero visuals are reset only when the hero kind changes; clearing iconKey makes
            // RefreshBuildIcons reload every sprite.
            if (heroKind != hero.kind)
            {
                heroKind = hero.kind;
                face.sprite = Art.Portrait(hero.kind);
                iconKey = "";
                resourceFill.color = ResourceColor(hero.kind);
                resourceCaption.text = hero.stats.resource;
                heroName.color = V.Lighten(hero.stats.accent, .25f);
                portraitAccent.color = V.A(hero.stats.accent, .8f);
            }
            RefreshBuildIcons(hero);

            // maxHp is floored at 1 so a zero maximum cannot divide by zero.
            float life = hero.hp / Mathf.Max(1, hero.maxHp);
            lifeFill.fillAmount = life;
            // The trail jumps up with healing but drains at 0.35 per second after a hit, e.g. life
            // falling from 1.0 to 0.5 leaves a trail that catches up after about 1.4 seconds.
            lifeTrail = life > lifeTrail ? life : Mathf.MoveTowards(lifeTrail, life, dt * .35f); // damage trail drains slowly
            lifeTrailFill.fillAmount = lifeTrail;
            lifeText.text = Mathf.CeilToInt(hero.hp) + " / " + Mathf.CeilToInt(hero.maxHp);
            // The resource is read on a fixed 0 to 100 scale.
            float res = hero.resource / 100f;
            resourceFill.fillAmount = res;
            resourceText.text = Mathf.FloorToInt(hero.resource) + " / 100";
            PlaceSurface(lifeSurface, life);
            PlaceSurface(resourceSurface, res);
            // low-life wound vignette, pulsing below 35% life.
            float danger = life < .35f && !hero.dead ? (.35f - life) / .35f : 0f;
            vignette.color = new Color(.7f, 0, 0, danger * (.45f + Mathf.Sin(pulse * 6f) * .15f));
            levelText.text = hero.level.ToString();
            heroName.text = hero.stats.name;
            int need = GameData.XpNeeded(hero.level);
            // Eligibility switches the badge, hero line and XP bar between the level track and the
            // overclock track.
            bool overclocked = EndgameAccount.Eligible(hero);
            levelBadge.SetActive(!overclocked);
            overclockBadge.SetActive(overclocked);
            if (overclocked)
            { // endgame: the overclock badge replaces the level badge and the XP bar tracks overclock XP
                var glow = ClassGlow(hero.kind);
                overclockArt.color = glow;
                overclockRank.text = EndgameAccount.Rank.ToString();
                overclockRank.color = Color.Lerp(glow, Color.white, .38f);
                heroLine.text = hero.stats.role + "  /  OVERCLOCK " + EndgameAccount.Rank;
                xpFill.fillAmount = Mathf.Clamp01(EndgameAccount.Xp / (float)EndgameAccount.Needed());
                xpFill.color = glow;
                xpText.text = "OVERCLOCK " + EndgameAccount.Rank + " / " + EndgameAccount.Xp + " XP";
            }
            else
            {
                heroLine.text = hero.stats.role + "  /  LEVEL " + hero.level;
                // At max level the bar stays full instead of dividing by the next requirement.
                xpFill.fillAmount = hero.level >= GameData.MaxLevel ? 1f : hero.xp / (float)need;
                xpFill.color = new Color(.3f, .6f, 1f);
                xpText.text = hero.level >= GameData.MaxLevel ? "LEVEL 30 / MAX LEVEL" : "XP " + hero.xp + " / " + need;
            }
            potionText.text = hero.potions.ToString();
            // No potions left shows a full shade; otherwise the potion cooldown value is clamped
            // to 0 to 1.
            potionShade.fillAmount = hero.potions == 0 ? 1f : Mathf.Clamp01(hero.PotionCooldown);
            goldText.text = hero.gold + " Gold";
            statusText.text = StatusLine(hero);
            // Archetype transform clocks: countdowns, not the action's cost gauge.
            float transformTime = hero.InMech ? hero.mechTime : hero.InProtocol ? hero.protocolTime : 0f;
            // Each slot shows its cooldown sweep; locked slots are grey and unaffordable ones blue.
            for (int i = 0; i < 6; i++)
            {
                // Slot 0 is the basic attack (skill -1); slots 1 to 5 are skills 0 to 4, with 4
                // the ultimate.
                int skill = i - 1;
                // The attack slot is never locked.
                bool locked = skill >= 0 && !Hero.SkillUnlocked(hero.level, skill);
                float cd = skill >= 0 ? hero.cooldowns[skill] : hero.attackTimer;
                // The attack's full cycle is its rate; a skill's full cooldown is its base
                // cooldown times the hero's cooldown factor.
                float total = skill >= 0 ? hero.stats.cooldowns[skill] * hero.cooldownFactor : hero.stats.rate;
                // Too little resource marks a skill unaffordable, except the ultimate while a mech
                // or protocol form is active.
                bool broke = skill >= 0 && hero.resource < hero.stats.costs[skill] &&
                             (skill != 4 || (!hero.InMech && !hero.InProtocol));
                // A remaining cooldown of 0.05 seconds or less counts as finished.
                bool ready = !locked && cd <= .05f && !broke;
                // Only skill slots flash; the attack slot never does.
                if (ready && !wasReady[i] && skill >= 0) { readyFlash[i] = .45f; }
                wasReady[i] = ready;
                readyFlash[i] = Mathf.Max(0, readyFlash[i] - dt);
                // Locked slots are fully shaded and the attack slot never is; skills show
                // remaining over total, e.g. 3 s left of 6 gives 0.5. The 0.01 floor guards
                // against a zero total.
                shades[i].fillAmount = locked ? 1f : skill >= 0 ? Mathf.Clamp01(cd / Mathf.Max(.01f, total)) : 0f;
                // Whole seconds rounded up from 1 s, one decimal below that, e.g. 2.3 shows 3 and
                // 0.42 shows 0.4; nothing at 0.05 or less.
                cooldownTexts[i].text = (!locked && skill >= 0 && cd > .05f)
                    ? (cd >= 1f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0")) : "";
                // Runs after the cooldown writes, so the transform timer wins; the sine keeps the
                // highlight oscillating between 0 and 0.4 while the form lasts.
                if (skill == 4 && transformTime > 0f)
                { // the active transform's remaining time replaces the ultimate's cooldown
                    shades[i].fillAmount = 0f;
                    cooldownTexts[i].text = Mathf.CeilToInt(transformTime).ToString();
                    readyFlash[i] = .2f + .2f * Mathf.Sin(pulse * 6f); // active
                }
                // SkillLevels is indexed only when locked, which implies skill is at least 0.
                lockTexts[i].text = locked ? "LV " + GameData.SkillLevels[skill] : "";
                // Locked grey takes priority over unaffordable blue.
                icons[i].color = locked ? new Color(.3f, .3f, .3f) : broke ? new Color(.5f, .5f, .9f) : Color.white;
                frames[i].color = ready ? Color.white : new Color(.6f, .55f, .5f);
                bool buffered = skill >= 0 && hero.BufferedSkill == skill;
                // A buffered skill holds a steady 0.6 glow; otherwise the glow comes from the
                // ready flash.
                highlights[i].color = new Color(1f, .75f, .35f, buffered ? .6f : readyFlash[i] * 1.6f);
            }
            deniedText.text = hero.deniedTime > 0f ? hero.deniedText : "";
            hintAge += dt;
            // Hidden while the level banner shows; otherwise 0.8 alpha until 87 seconds of HUD
            // time, then fading to 0 at 90, e.g. 88.5 gives 0.4.
            hintText.color = V.A(UI.Paper, bannerTime > 0f ? 0f : .8f * Mathf.Clamp01((90f - hintAge) / 3f));
            // On a gamepad the potion badge shows an arrow instead of a bound key.
            potionKey.text = Controls.UsingPad ? "↑" : Controls.Label(Act.Potion);
            coreKey.text = Controls.Label(Act.Core);
            inventoryLabel.text = "Inventory  " + Controls.Label(Act.Inventory);
            optionsLabel.text = "Options  " + Controls.Label(Act.Pause);
            for (int i = 0; i < keyLabels.Length; i++)
            {
                if (keyLabels[i] != null) { keyLabels[i].text = Controls.Label(KeyActs[i]); }
            }
            // Control hint for the active input scheme; keyboard text follows the current bindings.
            hintText.text = TouchHud.Instance != null && TouchHud.Instance.Active
                ? "Joystick move  •  FIRE attack  •  CORE skill  •  USE interact\n1–4 skills  •  R ultimate  •  BAG inventory  •  II pause"
                : Controls.UsingPad
                    ? "LS move  •  RS aim  •  A attack / loot  •  X Core\nLT RB B Y skills  •  RT ultimate  •  LB interact  •  D-pad right skills"
                    : PcBindings.SchemeName + "  •  " +
                      (Prefs.clickToMove ? PcBindings.BindingText(Act.Attack) + " move / attack / use"
                                         : PcBindings.BindingText(Act.MoveUp) + "/" + PcBindings.BindingText(Act.MoveLeft) +
                                           "/" + PcBindings.BindingText(Act.MoveDown) + "/" + PcBindings.BindingText(Act.MoveRight) + " move  •  " +
                                           PcBindings.BindingText(Act.Attack) + " attack") + "  •  " + PcBindings.BindingText(Act.Core) + " Core\n" +
                      PcBindings.BindingText(Act.SkillTree) + " skills  •  " + PcBindings.BindingText(Act.Interact) +
                      " interact  •  " + PcBindings.BindingText(Act.Potion) + " potion";

            TickAdvice(hero, dt);

            // The toast shows only while its timer runs and its text is non-empty, fading over its
            // last 0.4 seconds.
            toastTime = Mathf.Max(0f, toastTime - dt);
            toastBack.gameObject.SetActive(toastTime > 0f && toastText.text.Length > 0);
            toastText.color = V.A(toastText.color, Mathf.Clamp01(toastTime / .4f));
            UpdateComms(dt);

            var target = game.TargetFrame();
            targetBar.Refresh(target, dt, pulse);
            bossBar.gameObject.SetActive(false);

            // Level banners start and count down only in play.
            if (game.mode == GameMode.Play)
            {
                // A new banner waits until the current one has finished.
                if (bannerTime <= 0 && pendingLevels.Count > 0)
                {
                    // Several levels may arrive at once; show only the newest.
                    int level = pendingLevels.Dequeue();
                    while (pendingLevels.Count > 0) { level = pendingLevels.Dequeue(); }
                    // Starting a banner sets the stored length to 2.5 seconds compact or 3 seconds
                    // on desktop.
                    bannerLength = compact ? 2.5f : 3f;
                    bannerTime = bannerLength;
                    LayoutLevelBanner(hero, level);
                }
                // The banner only counts down during play, so it survives pause and inventory.
                bannerTime = Mathf.Max(0, bannerTime - dt);
            }
            // Visible only in play, so it hides during pause or inventory while keeping its
            // remaining time.
            bannerBack.gameObject.SetActive(bannerTime > 0f && game.mode == GameMode.Play);
            bannerBack.rectTransform.anchoredPosition = new Vector2(0, -196);
            // Fades out over the last 0.6 seconds.
            bannerGroup.alpha = Mathf.Min(1f, bannerTime / .6f);
            if (streakTitle != null)
            {
                streakTime = Mathf.Max(0f, streakTime - dt);
                float a = Mathf.Clamp01(streakTime / .6f);
                streakTitle.color = V.A(streakTitle.color, a);
                streakLine.color = V.A(streakLine.color, a);
                // Title scale is 1.35 with 3 s left, shrinking linearly to 1 by 2.75 s, e.g. 2.875
                // s gives 1.175.
                streakTitle.rectTransform.localScale = Vector3.one * (1f + Mathf.Clamp01((streakTime - 2.75f) / .25f) * .35f); // punch-in
            }

            // Deadnet run meter
            var net = game.deadnet;
            // The meter shows only during a run whose boss is not yet beaten.
            surgeBar.gameObject.SetActive(net != null && !net.bossDefeated);
            if (net != null && !net.bossDefeated)
            {
                var o = net.objective;
                // A destroy task is any incomplete objective that is not the surge, while outside
                // the core.
                bool destroyTask = o != null && o.kind != "surge" && !o.complete && !net.inCore;
                // Kill lane: full in the core, objective progress for a destroy task (e.g. 3 of 8
                // gives 0.375), otherwise surge out of 100. The objective target is floored at 1.
                float killFill = net.inCore ? 1f : (destroyTask ? Mathf.Clamp01(o.progress / (float)Mathf.Max(1, o.target)) : Mathf.Clamp01(net.surge / 100f));
                // Time lane is remaining seconds over the clear_seconds rule value, e.g. 450 left
                // of 900 gives 0.5.
                float timeFill = Mathf.Clamp01(net.remaining / J.F(EndgameData.Obj("deadnet_rules"), "clear_seconds", 900f));
                bool wardenActive = net.inCore;
                surgeFill.anchorMax = new Vector2(killFill, 1);
                // One colour in the core, a pulsing colour once the lane is full, and the steady
                // base colour otherwise.
                surgeFill.GetComponent<Image>().color = wardenActive ? V.A(V.Hex("d4434b"), .85f)
                    : killFill >= 1f ? V.A(V.Hex("c9b6ff"), .75f + Mathf.Sin(Time.unscaledTime * 10f) * .25f) : V.Hex("8f6bff");
                // The last 60 seconds switch the time lane and clock to pulsing warning colours.
                bool timerPanic = net.remaining <= 60f;
                surgeTime.anchorMax = new Vector2(timeFill, 1);
                surgeTimeImage.color = V.A(timerPanic ? V.Hex("ff5a4e") : V.Hex("ffd27a"), timerPanic ? .6f + Mathf.Sin(Time.unscaledTime * 8f) * .2f : .55f);
                surgeEdge.anchorMin = surgeEdge.anchorMax = new Vector2(timeFill, .5f);
                surgeEdge.anchoredPosition = new Vector2(-1, 0);
                // E.g. a destroy task at 0.375 reads its title followed by 37%.
                surgeLabel.text = wardenActive ? "THE CORE  •  BOSS" : destroyTask
                    ? o.title + "  " + Mathf.FloorToInt(killFill * 100) + "%"
                    : (killFill >= 1f ? "SURGE COMPLETE" : "SURGE  " + Mathf.FloorToInt(killFill * 100) + "%");
                surgeClock.text = Game.FormatClock(net.remaining);
                surgeClock.color = timerPanic ? V.Hex("ff7a6e") : UI.Gold;
            }

            objectiveTitle.text = game.ObjectiveTitle();
            objectiveText.text = Controls.PromptText(game.objective);
            // World distance divided by 48 and rounded, e.g. 480 units reads 10 m.
            float distance = Vector2.Distance(hero.Position, game.ObjectivePosition()) / 48f;
            objectiveDistance.text = Mathf.RoundToInt(distance) + " m  /  " + game.ProgressText();
            UpdateTooltip(hero);
            minimap.Refresh();
        }

        void RefreshBuildIcons(Hero hero)
        {
            var tree = hero.tree;
            // The signature joins hero kind, selected core and the equipped branch of slots 0 to 4
            // (-1 without a tree), so any change to one of them reloads the icons.
            string key = hero.kind + hero.CoreSelected;
            for (int i = 0; i < 5; i++) { key += "," + (tree != null ? tree.EquippedBranch(i) : -1); }
            if (key != iconKey)
            {
                iconKey = key;
                icons[0].sprite = Art.Ability(hero.kind, 0);
                for (int i = 1; i < 6; i++)
                {
                    int slot = i - 1;
                    // Skill slot index maps to a tree row; a negative row or branch falls back to
                    // the base icon.
                    int row = SkillTree.RowForSlot(slot);
                    int branch = tree != null ? tree.EquippedBranch(slot) : -1;
                    // An equipped branch shows its own art; otherwise the base skill icon.
                    icons[i].sprite = branch >= 0 && row >= 0
                        ? Art.Ability(hero.kind, 6 + branch * 7 + row) : Art.Ability(hero.kind, i);
                }
                coreIcon.sprite = Art.CoreIcon(hero.kind, hero.CoreSelected);
            }
            // Core colours and lock text update every frame because resource and unlock state can
            // change at any time.
            bool unlocked = hero.CoreUnlocked;
            var current = hero.CoreConfigured(hero.CoreSelected);
            bool blocked = hero.resource < current.cost;
            coreIcon.color = !unlocked ? new Color(.3f, .3f, .3f) : blocked ? new Color(.5f, .5f, .9f) : Color.white;
            coreFrame.color = unlocked && !blocked ? Color.white : new Color(.6f, .55f, .5f);
            // A locked core shows the first sustained level.
            coreLock.text = unlocked ? "" : "LV " + SkillTree.SustainedLevels[0];

            // The Skills button lights up while skill points are unspent.
            int points = tree != null ? tree.Points() : 0;
            // E.g. three unspent points append "(3)" after the key and brighten the label.
            skillsLabel.text = "Skills  " + Controls.Label(Act.SkillTree) + (points > 0 ? "  (" + points + ")" : "");
            skillsLabel.color = points > 0 ? new Color(1f, .8f, .45f) : UI.Gold;
        }

        /// <summary>
        /// Kinds not listed get the default colour.
        /// </summary>
        static Color ResourceColor(string kind)
        {
            switch (kind)
            {
                case "angela": return new Color(.55f, .32f, 1f);
                case "lyra": return new Color(.25f, .78f, 1f);
                case "paladin": return new Color(1f, .74f, .3f);
                case "codebreaker": return new Color(.35f, .95f, .5f);
                default: return new Color(1f, .5f, .12f);
            }
        }

        /// <summary>
        /// Form branches show their timers rounded up to whole seconds; kinds not listed get the
        /// last line.
        /// </summary>
        static string StatusLine(Hero hero)
        {
            switch (hero.kind)
            {
                case "angela":
                    return "SPELLWEAVE  " + hero.momentum + " / 4   •   next fourth spell +25%";
                case "lyra":
                    return hero.InMech
                        ? "MECH ONLINE  " + Mathf.CeilToInt(hero.mechTime) + "s   •   R: Overdrive Barrage"
                        : hero.wardTime > 0f
                            ? "DEFENSE FIELD  " + Mathf.CeilToInt(hero.wardTime) + "s   •   35% less damage"
                            : "BATTERY   •   bolts and drone hits recharge";
                case "paladin":
                    return hero.InProtocol
                        ? "DARIUS PROTOCOL  " + Mathf.CeilToInt(hero.protocolTime) + "s   •   R: Judgment"
                        : hero.wardTime > 0f
                            ? "PROTECTIVE FIELD  " + Mathf.CeilToInt(hero.wardTime) + "s   •   40% less damage"
                            : "CONVICTION   •   hammer hits and blocks restore it";
                case "codebreaker":
                    return hero.Guarding
                        ? "BACKDOOR GUARD   •   take a frontal hit to counter"
                        : "SYNC   •   " + hero.CbCombo + " HIT COMBO   •   PARRY TO COUNTER";
                default: return "HUNTER'S OPENING   •   3 arrows mark, a skill cashes in";
            }
        }

        /// Name of the class's basic attack.
        static string PrimaryName(string kind)
        {
            // Used as the attack slot's tooltip title.
            switch (kind)
            {
                case "angela": return "Arcane Bolt"; case "lyra": return "Plasma Bolt";
                case "paladin": return "Hammer Strike"; case "codebreaker": return "Baton Combo";
                default: return "Fire Arrow";
            }
        }

        // Moves the liquid's surface highlight to the fill level and sizes it to the globe's
        // width at that height.
        static void PlaceSurface(Image surface, float fill)
        {
            // Worked through: fill 0.5 puts the surface at 5 + 57 = 62 with width 2 * 0.5 * 114 =
            // 114, drawn at 108.3; fill 0.9 gives y 107.6 and width 68.4, drawn at about 65.
            const float radius = 114f;
            surface.rectTransform.anchoredPosition = new Vector2(0, 5 + radius * fill);
            // Offset of the level from the globe's middle in fill units; the half-chord is then
            // sqrt(0.25 - dy squared).
            float dy = fill - .5f; // chord of the circle at this height
            float width = 2f * Mathf.Sqrt(Mathf.Max(0f, .25f - dy * dy)) * radius;
            surface.rectTransform.sizeDelta = new Vector2(width * .95f, 10);
            surface.enabled = fill > .02f && fill < .98f; // hidden when empty or full
        }

        void UpdateComms(float dt)
        {
            // The timer keeps running down while idle, so it is already at or below zero and the
            // next queued line shows at once.
            commsTime -= dt;
            if (commsTime <= 0 && commsQueue.Count > 0)
            {
                var line = commsQueue.Dequeue();
                commsSpeaker.text = Speaker(line.who);
                commsText.text = line.text;
                commsPortrait.sprite = SpeakerPortrait(line.who);
                commsPortrait.enabled = commsPortrait.sprite != null;
                // Without a fixed duration: 2.5 s plus 0.045 s per character, clamped to 3.5 to 8
                // s; 10 characters give 3.5, 100 give 7, 200 give 8.
                commsTime = line.duration > 0 ? line.duration : Mathf.Clamp(2.5f + line.text.Length * .045f, 3.5f, 8f);
            }
            comms.gameObject.SetActive(commsTime > 0);
            if (commsTime > 0)
            {
                // Panel, text and speaker fade together over the last 0.4 seconds.
                float a = Mathf.Clamp01(commsTime / .4f);
                comms.GetComponent<Image>().color = new Color(.035f, .04f, .055f, .92f * a);
                commsText.color = V.A(UI.Paper, .92f * a);
                commsSpeaker.color = V.A(UI.Paper, a);
            }
        }

        void UpdateTooltip(Hero hero)
        {
            // -1 means nothing hovered, 0 to 5 the action slots, 6 the core.
            int shown = -1;
            // Gamepad play never shows hover tooltips.
            if (!Controls.UsingPad)
            {
                var m = Controls.MouseScreen();
                for (int i = 0; i < 6; i++)
                {
                    // Later matches win, and the core is tested last.
                    if (RectTransformUtility.RectangleContainsScreenPoint(slotRects[i], m, null)) { shown = i; }
                }
                if (RectTransformUtility.RectangleContainsScreenPoint(coreRect, m, null)) { shown = 6; }
            }
            // Shown only in play mode.
            tooltip.gameObject.SetActive(shown >= 0 && game.mode == GameMode.Play);
            if (shown < 0) { return; }
            if (shown == 6)
            {
                var core = hero.CoreConfigured(hero.CoreSelected);
                tooltipText.text = "<size=20><color=#e0b46b>" + core.name + "</color></size>  <color=#a59c8b>CORE</color>\n" +
                    core.copy + "\n<color=#a59c8b>Cost " + Mathf.RoundToInt(core.cost) + " " + hero.stats.resource.ToLowerInvariant() +
                    "  /  " + Controls.Label(Act.Core) +
                    (hero.CoreUnlocked ? "" : "\n<color=#c98f6a>Unlocks at level " + SkillTree.SustainedLevels[0] + "</color>") + "</color>";
                // Placed at the core slot's x with a fixed height of 150.
                tooltip.anchoredPosition = new Vector2(coreRect.anchoredPosition.x, 150f);
                return;
            }
            int skill = shown - 1;
            // An equipped branch supplies its own name and description.
            int row = SkillTree.RowForSlot(skill);
            // Slot 0 has skill -1 and never gets branch text.
            int tipBranch = hero.tree != null && skill >= 0 ? hero.tree.EquippedBranch(skill) : -1;
            bool showsLeaf = tipBranch >= 0 && row >= 0;
            // Title: the attack name for slot 0, the branch title when one is equipped, the
            // ultimate title for kinds that have one, else the base skill name.
            string title = shown == 0 ? PrimaryName(hero.kind)
                : showsLeaf ? hero.tree.Title(tipBranch, row)
                : skill == 4 && HeroUltimate.Names.ContainsKey(hero.kind) ? HeroUltimate.Title(hero) : hero.stats.skills[shown - 1];
            string copy = showsLeaf ? hero.tree.Description(tipBranch, row)
                : hero.stats.skillCopy[shown];
            // Cooldown uses the same factor as the slot sweep, e.g. base 8 s with factor 0.75
            // reads 6s.
            string foot = shown == 0
                ? (hero.kind == "paladin" ? "Free. Hits restore 5 conviction, the third strike 12."
                   : "Free. Restores " + hero.stats.onHit + " " + hero.stats.resource.ToLowerInvariant() + " on hit.")
                : "Cost " + hero.stats.costs[shown - 1] + " " + hero.stats.resource.ToLowerInvariant() +
                  "  /  Cooldown " + (hero.stats.cooldowns[shown - 1] * hero.cooldownFactor).ToString("0.#") + "s" +
                  (Hero.SkillUnlocked(hero.level, shown - 1) ? "" : "\n<color=#c98f6a>Unlocks at level " + GameData.SkillLevels[shown - 1] + "</color>");
            tooltipText.text = "<size=20><color=#e0b46b>" + title + "</color></size>\n" + copy + "\n<color=#a59c8b>" + foot + "</color>";
            // Scaling the slot's x and the 218 height by the bar's scale keeps the tooltip over
            // the slot at any size, e.g. scale 0.8 gives y 180.4.
            tooltip.anchoredPosition = new Vector2(slotRects[shown].anchoredPosition.x * actionBar.localScale.x,
                218f * actionBar.localScale.y + 6f); // fixed gap above the action bar
        }

        /// True while a toast is showing.
        public bool GuideBlocked => toastTime > 0f;
        /// <summary>
        /// Zeroing the timer lets the next Refresh hide the toast.
        /// </summary>
        public void ClearToast() { toastTime = 0f; }
        /// True when the mouse is over a clickable HUD control, so a click there is not taken
        /// as a move or attack in the world.
        public bool PointerOverHudControl()
        {
            // Pad play or a hidden HUD never blocks world clicks.
            if (Controls.UsingPad || !root.gameObject.activeInHierarchy) { return false; }
            Vector2 m = Controls.MouseScreen();
            if (RectTransformUtility.RectangleContainsScreenPoint(potionRect, m, null)) { return true; }
            foreach (var r in slotRects)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(r, m, null)) { return true; }
            }
            if (coreRect != null && RectTransformUtility.RectangleContainsScreenPoint(coreRect, m, null))
            { return true; }
            foreach (var r in buttons)
            {
                // Menu buttons count only while active, so the hidden compact menu and an inactive
                // upgrade button let clicks through.
                if (r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, m, null))
                { return true; }
            }
            return false;
        }
    }
}
