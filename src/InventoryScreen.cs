/*
 * Builds and runs an inventory overlay with a paper doll of equipment slots, a ten-column backpack
 * grid, a ten-column stash grid, a stats readout, a carried-item ghost, a gamepad cursor and a
 * tooltip. Every slot and grid cell is recorded once in `targets`, and hover detection, gamepad
 * navigation and click handling all work through indices into that list. Create must be called
 * first because it runs Build. After that, Update acts only while the game is in Inventory mode:
 * it reads mouse or gamepad input, resolves the hovered target to an item, and calls hero methods
 * to move, equip, transfer or discard. Any change sets `dirty`, and the next Update destroys and
 * redraws every item view through Rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace SeltaVik
{
    /// <summary>Character sheet, equipment, backpack and storage share one inventory UI.</summary>
    public class InventoryScreen : MonoBehaviour
    {
        /// <summary>
        /// Canvas offsets from the doll's centre for each equipment slot. The keys are also the
        /// slot names looked up in hero.equipped and passed to hero.Equip.
        /// </summary>
        static readonly Dictionary<string, Vector2> SlotLayout = new Dictionary<string, Vector2>
        {
            { "head", new Vector2(0, 150) }, { "amulet", new Vector2(90, 150) },
            { "weapon", new Vector2(-110, 40) }, { "body", new Vector2(0, 40) }, { "offhand", new Vector2(110, 40) },
            { "hands", new Vector2(-110, -80) }, { "belt", new Vector2(0, -80) }, { "feet", new Vector2(110, -80) },
            { "ring_left", new Vector2(-70, -180) }, { "ring_right", new Vector2(70, -180) }
        };

        /// <summary>
        /// Must have an entry for every SlotLayout key, because Build indexes it directly and a
        /// missing key would throw.
        /// </summary>
        static readonly Dictionary<string, Vector2> SlotSize = new Dictionary<string, Vector2>
        {
            { "head", new Vector2(80, 80) }, { "amulet", new Vector2(50, 50) }, { "weapon", new Vector2(84, 130) },
            { "body", new Vector2(84, 120) }, { "offhand", new Vector2(84, 120) }, { "hands", new Vector2(80, 80) },
            { "belt", new Vector2(84, 46) }, { "feet", new Vector2(80, 80) }, { "ring_left", new Vector2(50, 50) },
            { "ring_right", new Vector2(50, 50) }
        };

        /// <summary>
        /// Pitch of one grid cell in canvas units. Cells are drawn 40 wide at an offset of 1, which
        /// leaves a 2-unit gutter between them.
        /// </summary>
        const float Cell = 42;

        /// <summary>
        /// Slot key to slot image. Rebuild uses these to parent equipped item views.
        /// </summary>
        readonly Dictionary<string, RectTransform> slotRects = new Dictionary<string, RectTransform>();
        /// <summary>
        /// Every view made by ItemView. Rebuild destroys them all before drawing again.
        /// </summary>
        readonly List<GameObject> itemViews = new List<GameObject>();
        /// <summary>
        /// Equip slots carry area "equip", a slot key and a zero cell. Grid cells carry "backpack"
        /// or "stash", a (column,row) pair and an empty slot. Build adds the slots first, then
        /// backpack cells row by row, then stash cells.
        /// </summary>
        readonly List<(RectTransform rect, string area, Vector2Int cell, string slot)> targets = new List<(RectTransform, string, Vector2Int, string)>();
        Game game; Hero hero;
        RectTransform root, backpackGrid, stashGrid, held, tooltip, cursor;
        Text tooltipText, statsText, heldHint;
        /// <summary>
        /// The item stays listed in its backpack, stash or slot while carried. Only a successful
        /// Equip or MoveItem in Click, or a mouse click outside every target, clears this.
        /// </summary>
        Item heldItem;                    // picked up, carried by cursor
        /// <summary>
        /// Uid whose view ItemView outlines thickly. Only Focus sets it.
        /// </summary>
        string focusUid = "";
        /// <summary>
        /// Index into targets. It starts at 0, which is the first slot added.
        /// </summary>
        int cursorIndex;   // gamepad grid cursor
        /// <summary>
        /// Seconds until a held direction may step the cursor again.
        /// </summary>
        float navCooldown;

        /// <summary>
        /// Makes a full-screen rect under the canvas, attaches the component and builds all static
        /// UI once. Later code converts coordinates against root.parent, so the canvas passed here
        /// must have a RectTransform. The hero is captured here and not read from the game again.
        /// </summary>
        public static InventoryScreen Create(Game g, Transform canvas)
        {
            var root = UI.Rect(canvas, "Inventory");
            UI.Fill(root);
            var screen = root.gameObject.AddComponent<InventoryScreen>();
            screen.game = g; screen.hero = g.hero; screen.root = root;
            screen.Build();
            return screen;
        }

        void Build()
        {
            // Added first so every later element draws above the dim layer.
            UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, 0.62f), "Dim", true).rectTransform);
            var left = UI.PanelBox(root, null, "Character");
            UI.Place(left.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-370, 10), new Vector2(420, 760));
            UI.Place(UI.Text(left.transform, hero.stats.name.ToUpperInvariant() + "  /  " + hero.stats.role, 24, UI.Gold, TextAnchor.MiddleCenter, true).rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -16), new Vector2(400, 34));
            var doll = UI.Place(UI.Rect(left.transform, "Doll"), new Vector2(0.5f, 1), new Vector2(0, -58), new Vector2(380, 420));
            // A faint portrait sits behind the slot boxes.
            var body = UI.Image(doll, Art.Portrait(hero.kind), new Color(1, 1, 1, 0.16f), "Silhouette", false);
            body.preserveAspect = true; UI.Place(body.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -10), new Vector2(240, 240));
            // Each slot gets an outlined box at its layout offset and a label made from its key,
            // so "ring_left" reads "RING LEFT". It is registered in both slotRects and targets.
            foreach (var kv in SlotLayout)
            {
                var slotImg = UI.Image(doll, Art.Square, new Color(0.06f, 0.05f, 0.05f, 0.95f), "Slot_" + kv.Key, true);
                UI.Place(slotImg.rectTransform, new Vector2(0.5f, 0.5f), kv.Value, SlotSize[kv.Key]);
                UI.Outlined(slotImg, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, 0.4f), 1.5f);
                var label = UI.Text(slotImg.transform, kv.Key.Replace("_", " ").ToUpperInvariant(), 11, new Color(UI.Muted.r, UI.Muted.g, UI.Muted.b, 0.6f), TextAnchor.LowerCenter, false);
                UI.Fill(label.rectTransform, 3);
                slotRects[kv.Key] = slotImg.rectTransform;
                targets.Add((slotImg.rectTransform, "equip", Vector2Int.zero, kv.Key));
            }
            // Left empty here; Rebuild fills it.
            statsText = UI.Text(left.transform, "", 16, UI.Paper, TextAnchor.UpperLeft, false);
            UI.Place(statsText.rectTransform, new Vector2(0, 0), new Vector2(26, 20), new Vector2(370, 250));

            // Storage
            var right = UI.PanelBox(root, null, "Storage");
            UI.Place(right.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(250, 10), new Vector2(470, 760));
            UI.Place(UI.Text(right.transform, "BACKPACK", 20, UI.Gold, TextAnchor.MiddleLeft, true).rectTransform, new Vector2(0, 1), new Vector2(26, -14), new Vector2(300, 28));
            // The backpack's 4 rows span 168 units down from -48, ending at -216. The stash label
            // sits at -232 and its 10 rows run from -266 to -686, inside the 760-high panel.
            backpackGrid = BuildGrid(right.transform, "backpack", 4, -48);
            UI.Place(UI.Text(right.transform, "PERSONAL STASH", 20, UI.Gold, TextAnchor.MiddleLeft, true).rectTransform, new Vector2(0, 1), new Vector2(26, -232), new Vector2(300, 28));
            stashGrid = BuildGrid(right.transform, "stash", 10, -266);

            // Hints
            heldHint = UI.Text(root, "", 15, UI.Muted, TextAnchor.MiddleCenter, false);
            UI.Place(heldHint.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 18), new Vector2(1300, 22));
            // Update rewrites this text every frame while it still starts with one of the two
            // default prefixes. A message set by Focus is therefore left alone.
            heldHint.text = Controls.UsingPad
                ? "D-pad move  •  A pick up / place  •  X equip / unequip  •  Y transfer  •  B / Start close"
                : "Left-click pick up / place  •  Right-click equip / unequip  •  Shift-click transfer  •  X drop  •  I / Esc close";

            // Carried item + tooltip, drawn above everything else
            held = UI.Rect(root, "Held"); held.pivot = new Vector2(0.5f, 0.5f); held.gameObject.SetActive(false);
            // Highlight drawn over the gamepad's current target. Update shows it only in pad mode.
            cursor = UI.Image(root, Art.Square, new Color(1, 0.75f, 0.3f, 0.25f), "Cursor", false).rectTransform;
            UI.Outlined(cursor.GetComponent<Image>(), new Color(1, 0.75f, 0.3f, 0.9f), 2f);
            cursor.gameObject.SetActive(false);
            // Top-left pivot lets ShowTooltip position the tooltip's corner next to the pointer.
            var tipImg = UI.PanelBox(root, new Color(0.025f, 0.022f, 0.028f, 0.97f), "Tooltip");
            tipImg.raycastTarget = false;
            tooltip = tipImg.rectTransform;
            tooltip.anchorMax = tooltip.anchorMin = new Vector2(0.5f, 0.5f);
            tooltip.pivot = new Vector2(0, 1);
            tooltipText = UI.Text(tooltip, "", 16, UI.Paper, TextAnchor.UpperLeft, false);
            UI.Fill(tooltipText.rectTransform, 12);
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// The grid is always ten columns wide (420 = 10 × 42) and anchored top-centre at `top`.
        /// Each cell is registered with its (column,row). For example, column 3, row 2 sits at
        /// (127,-85).
        /// </summary>
        RectTransform BuildGrid(Transform parent, string area, int rows, float top)
        {
            var grid = UI.Place(UI.Rect(parent, area), new Vector2(0.5f, 1), new Vector2(0, top),
                new Vector2(420, Cell * rows), new Vector2(0.5f, 1));
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < 10; c++)
                {
                    var cell = UI.Image(grid, Art.Square, new Color(0.13f, 0.115f, 0.1f, 0.95f), "Cell", true);
                    UI.Outlined(cell, new Color(UI.Gold.r, UI.Gold.g, UI.Gold.b, 0.14f), 1f);
                    cell.rectTransform.anchorMin = cell.rectTransform.anchorMax = new Vector2(0, 1);
                    cell.rectTransform.pivot = new Vector2(0, 1);
                    cell.rectTransform.anchoredPosition = new Vector2(c * Cell + 1, -r * Cell - 1);
                    cell.rectTransform.sizeDelta = new Vector2(40, 40);
                    targets.Add((cell.rectTransform, area, new Vector2Int(c, r), ""));
                }
            }
            return grid;
        }

        /// <summary>
        /// Draws a rarity-tinted box with an icon, an optional comparison marker and tier numerals.
        /// If Art.Item(kind) returns null, the icon falls back to a lookup by drop name. Every view
        /// is recorded for Rebuild to destroy.
        /// </summary>
        GameObject ItemView(Transform parent, Item item, Vector2 size)
        {
            var img = UI.Image(parent, Art.Square, V.A(V.Darken(ItemCatalog.Colors[item.rarity], 0.72f), 0.92f), "Item", false);
            UI.Outlined(img, V.A(ItemCatalog.Colors[item.rarity], 0.85f), 1.5f);
            img.rectTransform.sizeDelta = size;
            var icon = UI.Image(img.transform, Art.Item(item.kind) ?? Art.Item(ItemCatalog.DropName(item.kind)),
                ItemCatalog.Compatible(item, hero.kind) ? Color.white : new Color(0.6f, 0.3f, 0.3f), "Icon", false);   // wrong-class gear reads red
            icon.preserveAspect = true;
            UI.Fill(icon.rectTransform, 4);
            // When the marker is non-empty it is drawn top-right: green for "+", gold for anything
            // else.
            string marker = GearCompare.Marker(hero, item);
            if (marker.Length > 0)
            {
                var mark = UI.Text(img.transform, marker, 17, marker == "+" ? V.Hex("7fe08a", 1f) : V.Hex("f0d49b", 1f),
                    TextAnchor.UpperRight, true, "Marker");
                UI.Fill(mark.rectTransform, 2);
                UI.Outlined(mark, new Color(0, 0, 0, 0.9f), 1.5f);
            }
            // Tier is clamped to 0..3, so tier 5 shows "III" and tier 0 draws nothing.
            if (item.tier > 0)
            {
                var pip = UI.Text(img.transform, new[] { "", "I", "II", "III" }[Mathf.Clamp(item.tier, 0, 3)],
                    13, V.Hex("ffcf6a", 1f), TextAnchor.LowerLeft, true, "Tier");
                UI.Fill(pip.rectTransform, 3);
                UI.Outlined(pip, new Color(0, 0, 0, 0.9f), 1.5f);
            }
            if (item.uid == focusUid)
            {
                UI.Outlined(img, V.Hex("ffcf6a", 1f), 3);
            }
            itemViews.Add(img.gameObject);
            return img.gameObject;
        }

        /// <summary>
        /// Acts only on an item currently in the backpack and ignores anything else. It moves the
        /// gamepad cursor to the backpack cell equal to item.at, the item's top-left cell. It also
        /// swaps in a suggestion hint, which Update will not overwrite. `slot` must be non-null
        /// because Replace is called on it.
        /// </summary>
        public void Focus(string uid, string slot)
        {
            var item = hero.ItemById(uid);
            if (item == null || hero.Source(uid) != "backpack")
            {
                return;
            }
            focusUid = uid;
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i].area == "backpack" && targets[i].cell == item.at)
                {
                    cursorIndex = i;
                }
            }
            heldHint.text = $"<color=#ffcf6a>Suggested upgrade for {slot.Replace("_", " ")}. Compare stats and perks before equipping.</color>";
            // The focus outline appears on the next Update's rebuild.
            dirty = true;
        }

        /// <summary>
        /// Starts true so the first Update draws everything.
        /// </summary>
        bool dirty = true;   // draw lazily
        /// <summary>
        /// Redraws all item views from the hero's current backpack, stash and equipped items, plus
        /// the carried ghost. It then restacks the overlays and rewrites the stats. A carried item
        /// is drawn both in its home cell and under the pointer.
        /// </summary>
        void Rebuild()
        {
            dirty = false;
            foreach (var v in itemViews) if (v != null) Destroy(v);
            itemViews.Clear();
            foreach (var item in hero.backpack) PlaceInGrid(backpackGrid, item);
            foreach (var item in hero.stash) PlaceInGrid(stashGrid, item);
            foreach (var kv in hero.equipped)
            {
                // Equipped keys without a slot box are skipped silently.
                if (!slotRects.TryGetValue(kv.Key, out var slot)) continue;
                // The view is 6 units smaller than its slot and centred in it.
                var view = (RectTransform)ItemView(slot, kv.Value, slot.sizeDelta - new Vector2(6, 6)).transform;
                view.anchoredPosition = Vector2.zero;
            }

            if (heldItem != null)
            {
                // The ghost is drawn at full footprint size (w·h cells) with 75% alpha.
                var view = ItemView(held, heldItem, new Vector2(heldItem.w, heldItem.h) * Cell);
                ((RectTransform)view.transform).anchoredPosition = Vector2.zero;
                view.GetComponent<Image>().color = V.A(view.GetComponent<Image>().color, 0.75f);
            }
            held.gameObject.SetActive(heldItem != null);
            // The overlays are restacked in this order so the tooltip ends up on top of
            // everything.
            held.SetAsLastSibling();
            cursor.SetAsLastSibling();
            tooltip.SetAsLastSibling();

            var attrs = hero.attributes;
            var perks = new Dictionary<string, Perk>();
            // Only a strictly higher value replaces an entry, so when two perks tie, the first one
            // seen is kept.
            foreach (var item in hero.equipped.Values)     // highest rank per perk
            {
                var perk = ItemCatalog.PerkOf(item, hero.kind);
                if (perk != null && (!perks.TryGetValue(perk.id, out var cur) || perk.value > cur.value)) perks[perk.id] = perk;
            }
            string perkLines = "";
            // Value 2 is coloured purple; any other value is orange.
            foreach (var p in perks.Values) perkLines += $"\n<color={(p.value == 2 ? "#cc73ff" : "#ff9234")}>{p.name}</color>";
            // attributes must contain all four keys or the indexer throws. For example, a
            // cooldownFactor of 0.85 shows "-15%", and a crit of 0.07 shows "7%".
            statsText.text = $"<color=#e0b46b>LEVEL {hero.level}</color>   {hero.xp} / {GameData.XpNeeded(hero.level)} XP\n" +
                $"Life  {Mathf.CeilToInt(hero.maxHp)}     Armor  {hero.armor:0.0}\n" +
                $"{(hero.stats.usesAttack ? "Attack power" : "Spell power")}  {hero.Power():0}     Critical  {Mathf.RoundToInt(hero.crit * 100)}%\n" +
                $"Cooldowns  -{Mathf.RoundToInt((1 - hero.cooldownFactor) * 100)}%\n" +
                $"STR {attrs["strength"]}   DEX {attrs["dexterity"]}   INT {attrs["intelligence"]}   VIT {attrs["vitality"]}\n" +
                $"Gold  {hero.gold}     Potions  {hero.potions}/{hero.maxPotions}" + (perkLines.Length > 0 ? "\n<color=#a59c8b>Perks:</color>" + perkLines : "");
        }

        /// <summary>
        /// A 2×3 item at (3,1) is drawn 80×122 at (128,-44), inset 2 units inside its cells.
        /// </summary>
        void PlaceInGrid(RectTransform grid, Item item)
        {
            var view = (RectTransform)ItemView(grid, item, new Vector2(item.w * Cell - 4, item.h * Cell - 4)).transform;
            view.anchorMin = view.anchorMax = new Vector2(0, 1);
            view.pivot = new Vector2(0, 1);
            view.anchoredPosition = new Vector2(item.at.x * Cell + 2, -item.at.y * Cell - 2);
        }

        /// <summary>
        /// For grid areas, returns the first item whose w×h footprint covers the cell, so any cell
        /// of a multi-cell item finds it. Any area other than "equip" or "backpack" is searched as
        /// the stash.
        /// </summary>
        Item ItemAt(string area, Vector2Int cell, string slot)
        {
            if (area == "equip")
            {
                return hero.equipped.TryGetValue(slot, out var it) ? it : null;
            }

            foreach (var it in area == "backpack" ? hero.backpack : hero.stash)
            {
                if (cell.x >= it.at.x && cell.x < it.at.x + it.w && cell.y >= it.at.y && cell.y < it.at.y + it.h) return it;
            }
            return null;
        }

        /// <summary>
        /// In pad mode this is simply cursorIndex. With a mouse it is the first target containing
        /// the pointer, tested with a null camera, or -1 if none does.
        /// </summary>
        int Hovered()
        {
            if (Controls.UsingPad) return cursorIndex;
            var mp = Controls.MouseScreen();
            for (int i = 0; i < targets.Count; i++)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(targets[i].rect, mp, null)) return i;
            }
            return -1;
        }

        void Update()
        {
            if (game.mode != GameMode.Inventory) return;
            // Refreshed each frame so the hint follows the active device and current key labels.
            if (heldHint.text.StartsWith("Left-click") || heldHint.text.StartsWith("D-pad"))
            {
                heldHint.text = Controls.UsingPad
                    ? "D-pad move  •  A pick up / place  •  X equip / unequip  •  Y transfer  •  B / Start close"
                    : "Left-click pick up / place  •  Right-click equip / unequip  •  Shift-click transfer  •  X drop  •  " + Controls.Label(Act.Inventory) + " / " + Controls.Label(Act.Pause) + " close";
            }
            if (dirty) Rebuild();
            Navigate();

            int idx = Hovered();
            var mouse = Mouse.current;
            // With a mouse, transfer is shift plus left click, so pick is also true. The else-if
            // order below makes transfer win.
            bool pick = Controls.UsingPad ? (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame) : (mouse != null && mouse.leftButton.wasPressedThisFrame);
            bool equip = Controls.UsingPad ? (Gamepad.current != null && Gamepad.current.buttonWest.wasPressedThisFrame) : (mouse != null && mouse.rightButton.wasPressedThisFrame);
            bool transfer = Controls.UsingPad ? (Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame) : (pick && Controls.ShiftHeld());
            bool drop = !Controls.UsingPad && Keyboard.current != null && Keyboard.current.xKey.wasPressedThisFrame;

            // At most one action runs per frame, in this priority: transfer, equip, drop, pick.
            // Transfer on an equip slot unequips instead.
            if (idx >= 0)
            {
                var t = targets[idx];
                var item = ItemAt(t.area, t.cell, t.slot);
                if (transfer && item != null && t.area != "equip")
                {
                    hero.QuickTransfer(item.uid); dirty = true;
                }
                else if (transfer && item != null)
                {
                    hero.Unequip(item.uid); dirty = true;
                }
                else if (equip && item != null)
                {
                    if (t.area == "equip") hero.Unequip(item.uid); else hero.Equip(item.uid); dirty = true;
                }
                else if (drop && item != null)
                {
                    hero.Discard(item.uid); dirty = true;
                }
                else if (pick)
                {
                    Click(t, item);
                }
                // `item` was looked up before the action ran, so after a change the tooltip
                // catches up on the next frame.
                ShowTooltip(idx, item);
            }
            else
            {
                tooltip.gameObject.SetActive(false);
                // With a mouse, clicking outside every target drops the carried reference. Nothing
                // is moved.
                if (pick && heldItem != null && !Controls.UsingPad)
                {
                    heldItem = null; dirty = true;
                }
            }
            if (heldItem != null)
            {
                // In pad mode the ghost follows the target's position; with a mouse it follows the
                // pointer. The offset places the ghost just below-right of that point: (3,-3) for
                // a 1×1 item, or (24,-45) for a 2×3 item, since the ghost's pivot is its centre.
                var cur = Controls.UsingPad && idx >= 0
                    ? (Vector2)targets[idx].rect.position + new Vector2(20, -20)
                    : Controls.MouseScreen();
                held.anchoredPosition = UI.ScreenToCanvas((RectTransform)root.parent, cur) + new Vector2(heldItem.w * Cell * 0.5f - 18, -heldItem.h * Cell * 0.5f + 18);
            }
            cursor.gameObject.SetActive(Controls.UsingPad && idx >= 0);
            if (Controls.UsingPad && idx >= 0)
            {
                var t = targets[idx].rect;
                // The cursor is centred on the target with a 3-unit margin on each side.
                cursor.position = t.TransformPoint(t.rect.center);
                cursor.sizeDelta = t.rect.size + new Vector2(6, 6);
            }
        }

        /// <summary>
        /// With nothing carried, it picks up whatever is there. On a slot, a failed Equip keeps the
        /// item carried and plays the denied sound. On a grid, if MoveItem fails and a different
        /// item occupies the cell, the carried reference switches to that item. Both items stay
        /// where they are.
        /// </summary>
        void Click((RectTransform rect, string area, Vector2Int cell, string slot) t, Item item)
        {
            if (heldItem == null)
            {
                if (item != null) { heldItem = item; game.sound.Play("click"); dirty = true; }
                return;
            }

            if (t.area == "equip")
            {
                if (hero.Equip(heldItem.uid, t.slot)) heldItem = null;
                else game.sound.Play("denied");
                dirty = true; return;
            }

            if (hero.MoveItem(heldItem.uid, t.area, t.cell)) { heldItem = null; game.sound.Play("click"); }
            else if (item != null && item != heldItem) heldItem = item;     // swap with what is there
            else game.sound.Play("denied");
            dirty = true;
        }

        /// <summary>
        /// Moves the cursor to the best target in the pushed direction. The stick overrides the
        /// d-pad once it passes 0.5. Letting go resets the cooldown so the next press steps at
        /// once, while holding repeats every 0.14 s of unscaled time, which still works when time
        /// is paused.
        /// </summary>
        void Navigate()
        {
            if (!Controls.UsingPad || Gamepad.current == null) return;
            navCooldown -= Time.unscaledDeltaTime;
            var gp = Gamepad.current;
            Vector2 move = gp.dpad.ReadValue();
            var stick = gp.leftStick.ReadValue();
            if (stick.magnitude > 0.5f) move = stick;
            if (move.magnitude < 0.5f) { navCooldown = 0; return; }
            if (navCooldown > 0) return;
            navCooldown = 0.14f;
            // The clamp keeps the index inside the list before it is read.
            cursorIndex = Mathf.Clamp(cursorIndex, 0, targets.Count - 1);
            var from = (Vector2)targets[cursorIndex].rect.TransformPoint(targets[cursorIndex].rect.rect.center);
            move = move.normalized;
            int best = cursorIndex; float bestScore = float.MaxValue;
            for (int i = 0; i < targets.Count; i++)
            {
                if (i == cursorIndex) continue;
                var to = (Vector2)targets[i].rect.TransformPoint(targets[i].rect.rect.center) - from;
                float along = Vector2.Dot(to, move);
                // Candidates must lie at least 4 units ahead.
                if (along < 4f) continue;
                float across = Mathf.Abs(Vector2.Dot(to, new Vector2(-move.y, move.x)));
                // Sideways offset counts 2.5 times as much as distance ahead. Moving right, a
                // target 50 ahead and 0 across scores 50, beating one 40 ahead and 20 across at
                // 90. If no target qualifies, the cursor stays where it is.
                float score = along + across * 2.5f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            cursorIndex = best;
        }

        void ShowTooltip(int hover, Item item)
        {
            if (item == null) { tooltip.gameObject.SetActive(false); return; }
            tooltip.gameObject.SetActive(true);
            string hex = ColorUtility.ToHtmlStringRGB(ItemCatalog.Colors[item.rarity]);
            string txt = $"<size=21><color=#{hex}>{item.name}</color></size>\n" +
                $"<color=#a59c8b>{ItemCatalog.RarityNames[item.rarity]} {item.slot.ToUpperInvariant()}  •  Item level {item.itemLevel}</color>\n";
            // The calibration line appears only for items that are neither tiered nor
            // forge-eligible. For example, a calibration of 3 reads +6%.
            if (item.tier > 0 || GearTiers.Eligible(item))
            {
                txt += $"<color=#ffcf6a>{GearTiers.TierName(item.tier)}" +
                    (item.tier > 0 ? $"  (+{Mathf.RoundToInt(GearTiers.Bonus(item.tier) * 100)}% base stats)" : "  (forge upgradable)") + "</color>\n";
            }
            else if (item.legacyCalibration > 0)
            {
                txt += $"<color=#a59c8b>Legacy calibration +{item.legacyCalibration * 2}% (included)</color>\n";
            }
            // Fractions are shown as percents, so an EffPower of 0.125 reads "+12.5% power".
            if (item.power > 0) txt += $"+{item.EffPower * 100:0.#}% power\n";
            if (item.health > 0) txt += $"+{item.EffHealth} life\n";
            if (item.armor > 0) txt += $"+{item.EffArmor:0.##} armor\n";
            if (item.haste > 0) txt += $"-{item.EffHaste * 100:0.#}% cooldowns, faster attacks\n";
            foreach (var kv in ItemCatalog.Attributes(item)) txt += $"+{kv.Value} {kv.Key}\n";
            var perk = ItemCatalog.PerkOf(item, hero.kind);
            if (perk != null) txt += $"<color=#ff9234>{perk.name}</color>\n{string.Join("\n", perk.lines)}\n";
            if (!string.IsNullOrEmpty(item.setId))
            {
                // The first set line is the header, with the worn count out of 5. Each later line
                // lights up when its first character is a digit and worn is at least that digit,
                // so a line starting "3" is active from three pieces worn. Only a single leading
                // digit is read.
                int worn = EndgameLoot.Counts(hero.equipped.Values, hero.kind).TryGetValue(item.setId, out var count) ? count : 0;
                var setLines = EndgameLoot.Lines(item);
                txt += $"<color=#cc73ff>{setLines[0]}  ({worn}/5)</color>\n";
                for (int i = 1; i < setLines.Count; i++)
                {
                    bool active = setLines[i].Length > 0 && char.IsDigit(setLines[i][0]) && worn >= setLines[i][0] - '0';
                    txt += (active ? "<color=#e8d2ff>" : "<color=#7d7489>") + setLines[i] + "</color>\n";
                }
            }

            string req = ItemCatalog.Requirement(item);
            // The requirement is shown in red when the hero cannot use the item.
            txt += (ItemCatalog.Compatible(item, hero.kind) ? "<color=#a59c8b>" : "<color=#ff6a5a>") + req + "</color>";
            var t = targets[hover];
            // Comparisons appear only for usable items that are not already in a slot. A ring is
            // also compared against ring_left if that slot is occupied, otherwise against
            // ring_right.
            if (t.area != "equip" && ItemCatalog.Compatible(item, hero.kind))
            {
                txt += "\n\n<size=13>" + GearCompare.RichSummary(hero, item) + "</size>";
                if (item.slot == "ring")
                {
                    txt += "\n<size=13><color=#a59c8b>OTHER RING SLOT</color>\n" + GearCompare.RichSummary(hero, item, hero.equipped.ContainsKey("ring_left") ? "ring_left" : "ring_right") + "</size>";
                }
            }
            tooltipText.text = txt;
            // Height follows the text's preferred height plus padding.
            tooltip.sizeDelta = new Vector2(360, tooltipText.preferredHeight + 26);
            var at = UI.ScreenToCanvas((RectTransform)root.parent, Controls.UsingPad ? (Vector2)t.rect.position : Controls.MouseScreen());
            var canvasSize = ((RectTransform)root.parent).rect.size;
            // The clamps keep the 360-wide tooltip 10 units inside the right edge and its bottom
            // 10 units above the canvas bottom. On a 1920×1080 canvas, px is at most 590, so the
            // right edge reaches 950 of 960.
            float px = Mathf.Min(at.x + 24, canvasSize.x * 0.5f - 370);
            float py = Mathf.Max(at.y - 10, -canvasSize.y * 0.5f + tooltip.sizeDelta.y + 10);
            tooltip.anchoredPosition = new Vector2(px, py);
        }
    }
}
