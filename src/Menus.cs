/*
 * Builds every menu and modal screen as children of one root transform under the canvas. Create
 * attaches the component and makes that root, and it must run before any screen is shown. Each
 * Show method first calls Clear, which ends any keybind capture and empties the root, then
 * rebuilds the screen from the current Prefs and game state. Buttons that change a setting usually
 * call the same Show method again, so labels reflect the new values. Only the controls page needs
 * per-frame work: PollControlsPage must be called every frame by the owner, and it handles cancel,
 * delayed navigation and key capture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace SeltaVik {
// Menus and modal screens.
public class Menus : MonoBehaviour {
    /// <summary>
    /// Owning game, used to switch game.mode and as the target of most navigation callbacks.
    /// </summary>
    Game game;
    /// <summary>
    /// Parent of every screen's objects; Open and Clear both work only from its children.
    /// </summary>
    RectTransform root;
    /// <summary>
    /// Index of the Deadnet target set: 0 means any set, and n means sets[n-1]. It is cycled by the
    /// TARGET button and kept between rebuilds.
    /// </summary>
    int endgameSet;
    /// <summary>
    /// True while the controls page is built; PollControlsPage does nothing and returns false when
    /// it is off.
    /// </summary>
    bool controlsOpen;
    /// <summary>
    /// Remembered so rebuilds and SAVE &amp; BACK return to the settings variant the page was
    /// opened from.
    /// </summary>
    bool controlsFromPause;
    /// <summary>
    /// Non-null only while waiting for a key or mouse press; it switches PollControlsPage into
    /// capture mode.
    /// </summary>
    Act? bindingAction;
    bool bindingAlternate;
    /// <summary>
    /// Zero-based page of the active scheme's action list, eight actions per page.
    /// </summary>
    int controlsPage;
    /// <summary>
    /// Notice text on the currently built card; BeginBinding and failed captures rewrite it in
    /// place without a rebuild.
    /// </summary>
    Text bindingNotice;
    Text capturePrompt;
    /// <summary>
    /// Set to the frame of BeginBinding plus one; capture ignores presses until a later frame, so
    /// the click that opened capture is not itself bound. Example: BeginBinding at frame 100 gives
    /// 101, and capture starts reading input at frame 102.
    /// </summary>
    int captureFrame;
    /// <summary>
    /// Frame from which UI navigation events are re-enabled on the controls page, two frames after
    /// it is built.
    /// </summary>
    int navigationFrame;
    GameObject captureBlocker;
    /// <summary>
    /// Scheme button selected for gamepad users once navigation resumes and nothing else is
    /// selected.
    /// </summary>
    Button controlsFocus;
    /// <summary>
    /// Resets all capture state and turns navigation events back on. Clear calls it, so leaving the
    /// controls page by any route also ends capture.
    /// </summary>
    void CloseControlsPage() {
        if (captureBlocker != null) Destroy(captureBlocker);
        controlsOpen = false;
        bindingAction = null;
        PcBindings.Capturing = false;
        if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = true;
    }
    /// <summary>
    /// Switches the movement scheme, drops any pending pointer intent on the hero (skipped when
    /// there is no hero), saves, and rebuilds at page 0 instead of keeping the current page.
    /// </summary>
    void ChooseScheme(bool pointClick) {
        Prefs.clickToMove = pointClick;
        game.hero?.ClearPointerIntent();
        Prefs.Save(false);
        controlsNotice = "Editing " + PcBindings.SchemeName + ". The other scheme keeps its own keybinds.";
        ShowControls(controlsFromPause, 0);
    }
    /// <summary>
    /// Builds the keybind page for the active scheme. The page is clamped to the last valid index,
    /// (Length-1)/8; for example, 17 actions allow pages 0 to 2, and an empty list clamps to 0.
    /// Every change on the page rebuilds it through this method, which also resets capture through
    /// Clear.
    /// </summary>
    public void ShowControls(bool fromPause = false, int page = 0) {
        Clear();
        controlsOpen = true; controlsFromPause = fromPause;
        Act[] actions = PcBindings.ActiveActions;
        controlsPage = Mathf.Clamp(page, 0, (actions.Length - 1) / 8);
        // Opened from pause, game.mode is left unchanged so closing returns to the paused game.
        if (!fromPause) game.mode = GameMode.Settings;
        UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .7f), "Dim", true).rectTransform, 0);
        Image card = Card(new Vector2(880, 810), Vector2.zero);
        Title(card.transform, "PC CONTROLS", -34, 34);
        // Local helper for the three column headers, which all sit on the same row.
        void Label(string name, float x, float width) => UI.Place(UI.Text(card.transform, name, 14, UI.Gold, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(x, -204), new Vector2(width, 26));

        // The "● " prefix marks whichever scheme is active.
        Button scheme = UI.Button(card.transform, (!Prefs.clickToMove ? "● " : "") + "WASD / KEYBOARD", () => ChooseScheme(false), 18, "Button");
        UI.Place(scheme.transform, new Vector2(.5f, 1), new Vector2(-202, -96), new Vector2(384, 42));
        controlsFocus = scheme;
        Button pointClick = UI.Button(card.transform, (Prefs.clickToMove ? "● " : "") + "POINT & CLICK", () => ChooseScheme(true), 18, "Button");
        UI.Place(pointClick.transform, new Vector2(.5f, 1), new Vector2(202, -96), new Vector2(384, 42));
        Button cursors = UI.Button(card.transform, "Hero cursor: " + (Prefs.heroCursors ? "ON" : "OFF"), () => {
            Prefs.heroCursors = !Prefs.heroCursors; Prefs.Save(false); ShowControls(controlsFromPause, controlsPage);
        }, 16, "Button");
        UI.Place(cursors.transform, new Vector2(.5f, 1), new Vector2(-202, -148), new Vector2(384, 38));
        Button size = UI.Button(card.transform, "Cursor size: " + Prefs.cursorSize + " px", () => {
            // Cycles the cursor size: below 48 becomes 48, 48 to 63 becomes 64, and 64 or more
            // wraps to 32. For example 32→48→64→32, and an odd value such as 40 goes to 48.
            Prefs.cursorSize = Prefs.cursorSize < 48 ? 48 : Prefs.cursorSize < 64 ? 64 : 32;
            Prefs.Save(false); ShowControls(controlsFromPause, controlsPage);
        }, 16, "Button");
        UI.Place(size.transform, new Vector2(.5f, 1), new Vector2(202, -148), new Vector2(384, 38));
        UI.Place(UI.Text(card.transform, PcBindings.MovementHelp, 13, UI.Paper, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -172), new Vector2(790, 30));

        Label(PcBindings.SchemeName, 44, 350);
        Label("PRIMARY", 410, 174);
        Label("ALTERNATE", 612, 174);
        // Draws only this page's slice. Rows use i % 8 so every page starts at the top; for
        // example, i = 9 is row 1 at y = -282.
        for (int i = controlsPage * 8; i < Mathf.Min(actions.Length, (controlsPage + 1) * 8); i++) {
            Act action = actions[i]; float y = -236 - i % 8 * 46;
            UI.Place(UI.Text(card.transform, PcBindings.ActionName(action), 17, UI.Paper, TextAnchor.MiddleLeft).rectTransform, new Vector2(0, 1), new Vector2(44, y - 5), new Vector2(346, 30));
            // alt 0 is the primary column at x 410 and alt 1 the alternate at x 612. Each has a
            // binding button and a clear button to its right.
            for (int alt = 0; alt < 2; alt++) {
                bool alternate = alt == 1; float x = 410 + alt * 202;
                // action and alternate are declared inside the loops, so each button's closure
                // keeps its own row and column.
                Button b = UI.Button(card.transform, PcBindings.Label(action, alternate), () => BeginBinding(action, alternate), 15, "Button");
                UI.Place(b.transform, new Vector2(0, 1), new Vector2(x, y), new Vector2(148, 36));
                // Clearing sets the binding to an empty string. The result message lands in
                // controlsNotice and the page is saved and rebuilt whatever TrySet returns.
                Button c = UI.Button(card.transform, "×", () => { PcBindings.TrySet(action, alternate, "", out controlsNotice); Prefs.Save(false); ShowControls(controlsFromPause, controlsPage); }, 17, "Button");
                UI.Place(c.transform, new Vector2(0, 1), new Vector2(x + 154, y), new Vector2(32, 36));
            }
        }
        // Ceiling division for the page count; for example, 17 actions give (17+7)/8 = 3 pages.
        int pages = (actions.Length + 7) / 8;
        // PREVIOUS is disabled on the first page and NEXT on the last, so the page passed back to
        // this method stays in range.
        Button prevPage = UI.Button(card.transform, "‹ PREVIOUS", () => ShowControls(controlsFromPause, controlsPage - 1), 15, "Button"); UI.Place(prevPage.transform, new Vector2(.5f, 1), new Vector2(-270, -622), new Vector2(220, 36)); prevPage.interactable = controlsPage > 0;
        Button nextPage = UI.Button(card.transform, "NEXT ›", () => ShowControls(controlsFromPause, controlsPage + 1), 15, "Button"); UI.Place(nextPage.transform, new Vector2(.5f, 1), new Vector2(270, -622), new Vector2(220, 36)); nextPage.interactable = controlsPage + 1 < pages;
        UI.Place(UI.Text(card.transform, (controlsPage + 1) + " / " + pages, 15, UI.Muted, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 1), new Vector2(0, -622), new Vector2(140, 36));
        bindingNotice = UI.Text(card.transform, controlsNotice, 14, UI.Paper, TextAnchor.UpperCenter);
        UI.Place(bindingNotice.rectTransform, new Vector2(.5f, 1), new Vector2(0, -668), new Vector2(790, 48));
        Button reset = UI.Button(card.transform, "RESET THIS SCHEME", () => {
            PcBindings.ResetActive(); Prefs.Save(false); controlsNotice = "Default keybinds restored for " + PcBindings.SchemeName + "."; ShowControls(controlsFromPause, controlsPage);
        }, 17);
        UI.Place(reset.transform, new Vector2(.5f, 0), new Vector2(-202, 24), new Vector2(384, 44));
        Button done = UI.Button(card.transform, "SAVE & BACK", () => { Prefs.Save(false); ShowSettings(controlsFromPause); }, 18);
        UI.Place(done.transform, new Vector2(.5f, 0), new Vector2(202, 24), new Vector2(384, 44));
        // Clears the selection and blocks navigation events; PollControlsPage turns them back on
        // once navigationFrame is reached.
        if (EventSystem.current != null) { EventSystem.current.SetSelectedGameObject(null); EventSystem.current.sendNavigationEvents = false; }
        navigationFrame = Time.frameCount + 2;
    }
    /// <summary>
    /// Starts capture for one action slot. It lays a full-screen blocker with a prompt over the
    /// card and records the slot and the start frame. It also stops navigation events, so the
    /// pressed key only binds and does not move the selection. Because the blocker is a child of
    /// root, the next Clear removes it.
    /// </summary>
    void BeginBinding(Act action, bool alternate) {
        Image blocker = UI.Image(root, Art.Square, new Color(0, 0, 0, .65f), "CaptureBlocker", true);
        UI.Fill(blocker.rectTransform);
        captureBlocker = blocker.gameObject;
        capturePrompt = UI.Text(blocker.transform, "PRESS A KEY OR MOUSE BUTTON\nEsc cancels", 28, UI.Gold, TextAnchor.MiddleCenter);
        UI.Fill(capturePrompt.rectTransform);
        bindingAction = action; bindingAlternate = alternate; captureFrame = Time.frameCount + 1; PcBindings.Capturing = true;
        if (EventSystem.current != null) { EventSystem.current.SetSelectedGameObject(null); EventSystem.current.sendNavigationEvents = false; }
        bindingNotice.text = "Binding " + PcBindings.ActionName(action) + ". Press a keyboard key or mouse button; Esc cancels.";
    }
    // Avoids Unity's obsolete keyboard event API while binding keyboard and mouse controls.
    public bool PollControlsPage() {
        if (!controlsOpen) return false;
        Keyboard keyboard = Keyboard.current;
        if ((keyboard?.escapeKey.wasPressedThisFrame ?? false) || (Gamepad.current?.buttonEast.wasPressedThisFrame ?? false)) {
            if (bindingAction.HasValue) { controlsNotice = "Binding cancelled."; ShowControls(controlsFromPause, controlsPage); }
            else ShowSettings(controlsFromPause);
            return true;
        }
        if (!bindingAction.HasValue) {
            if (Time.frameCount >= navigationFrame && EventSystem.current != null) {
                EventSystem.current.sendNavigationEvents = true;
                // Gamepad users get the scheme button selected if the selection was cleared when
                // the page was built.
                if (Controls.UsingPad && EventSystem.current.currentSelectedGameObject == null && controlsFocus) EventSystem.current.SetSelectedGameObject(controlsFocus.gameObject);
            }
            return true;
        }
        // Ignores input up to and including captureFrame.
        if (Time.frameCount <= captureFrame) return true;
        string captured = null;
        if (keyboard != null) {
            // Keys are scanned in allKeys order and the first pressed one wins, stored as "Key:"
            // plus its key code.
            foreach (KeyControl control in keyboard.allKeys) if (control.wasPressedThisFrame) { captured = "Key:" + control.keyCode; break; }
        }
        Mouse mouse = Mouse.current;
        // Mouse buttons are read only when no key was pressed this frame and Controls.TouchRecent
        // is false. Their priority is left, right, middle, forward, then back.
        if (captured == null && mouse != null && !Controls.TouchRecent) {
            if (mouse.leftButton.wasPressedThisFrame) captured = "Mouse:Left";
            else if (mouse.rightButton.wasPressedThisFrame) captured = "Mouse:Right";
            else if (mouse.middleButton.wasPressedThisFrame) captured = "Mouse:Middle";
            else if (mouse.forwardButton.wasPressedThisFrame) captured = "Mouse:Forward";
            else if (mouse.backButton.wasPressedThisFrame) captured = "Mouse:Back";
        }
        if (captured != null) {
            // TrySet writes its message to controlsNotice in both outcomes. On success, the
            // rebuild clears the blocker and ends capture.
            if (PcBindings.TrySet(bindingAction.Value, bindingAlternate, captured, out controlsNotice)) { Prefs.Save(false); ShowControls(controlsFromPause, controlsPage); }
            else { bindingNotice.text = controlsNotice + " Press another key, or Esc to cancel."; capturePrompt.text = controlsNotice + "\nPress another key, or Esc to cancel."; }
        }
        return true;
    }
    /// <summary>
    /// Any child under root counts as an open menu, which is why Clear detaches children
    /// immediately.
    /// </summary>
    public bool Open => root.childCount > 0;
    /// <summary>
    /// Adds the component to the canvas object and creates the full-size root; game and root stay
    /// unset until this runs.
    /// </summary>
    public static Menus Create(Game g, Canvas canvas) {
        var m = canvas.gameObject.AddComponent<Menus>(); m.game = g;
        m.root = UI.Rect(canvas.transform, "Menu"); UI.Fill(m.root);
        return m;
    }
    /// <summary>
    /// Destroy takes effect at the end of the frame, so DetachChildren empties root right away.
    /// That lets Open read false and a new screen be built in the same frame without the old
    /// children still counted. Capture is ended first, so the blocker goes as well.
    /// </summary>
    public void Clear() { CloseControlsPage(); for (int i = root.childCount - 1; i >= 0; i--) Destroy(root.GetChild(i).gameObject); root.DetachChildren(); }
    /// <summary>
    /// Skips null or destroyed selectables. Clearing the selection first makes the EventSystem
    /// treat s as a new selection.
    /// </summary>
    void Focus(Selectable s) { if (!s || EventSystem.current == null) return; EventSystem.current.SetSelectedGameObject(null); EventSystem.current.SetSelectedGameObject(s.gameObject); }
    /// <summary>
    /// Draws the art enveloping the parent at the sprite's aspect ratio, if the sprite loads. A
    /// dark shade always goes on top with alpha equal to shade, so a missing sprite leaves only the
    /// shade.
    /// </summary>
    void Backdrop(float shade = .62f, string art = "ui/title/deadcode_heroes_final") {
        Sprite bg = Art.Plain(art);
        if (bg) {
            Image image = UI.Image(root, bg, new Color(.3f,.28f,.28f), "Backdrop", true);
            UI.Fill(image.rectTransform);
            AspectRatioFitter fit = image.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent; fit.aspectRatio = bg.rect.width / bg.rect.height;
        }
        UI.Fill(UI.Image(root, Art.Square, new Color(.015f,.02f,.035f,shade), "Shade", true).rectTransform);
    }
    /// <summary>
    /// Generic paused dialog with up to eight option buttons per page. Paging rebuilds the whole
    /// panel with the same arguments. pages is at least 1, so empty options clamp to page 0 and
    /// draw no buttons; first stays null and Focus then does nothing. Example: 19 options give 3
    /// pages, and page 2 shows options 16 to 18.
    /// </summary>
    public void ShowPanel(string title, string body, List<(string, Action)> options, string portrait = null, int page = 0) {
        game.mode = GameMode.Pause; Clear();
        UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .55f), "Dim", true).rectTransform);
        Image card = Card(new Vector2(920, 780), Vector2.zero);
        float textInset = 40f;
        Sprite face = string.IsNullOrEmpty(portrait) ? null : NarrativeCatalog.Portrait(portrait);
        if (face) {
            Image avatar = UI.Image(card.transform, face, Color.white, "Portrait", false);
            avatar.preserveAspect = true;
            UI.Place(avatar.rectTransform, new Vector2(0, 1), new Vector2(34, -34), new Vector2(116, 116), new Vector2(0, 1));
            // A portrait shifts title and body right from an inset of 40 to 172, and their width
            // shrinks to 880 minus the inset.
            UI.Outlined(avatar, UI.Gold.A(.7f), 1.5f); textInset = 172f;
        }
        Text t = UI.Text(card.transform, title, 26, UI.Gold, TextAnchor.UpperLeft, true); UI.Place(t.rectTransform, new Vector2(0, 1), new Vector2(textInset, -34), new Vector2(880 - textInset, 36), new Vector2(0, 1)); UI.Shadowed(t);
        Text b = UI.Text(card.transform, body, 17, UI.Paper, TextAnchor.UpperLeft); UI.Place(b.rectTransform, new Vector2(0, 1), new Vector2(textInset, -78), new Vector2(880 - textInset, 200), new Vector2(0, 1)); b.horizontalOverflow=HorizontalWrapMode.Wrap; b.verticalOverflow=VerticalWrapMode.Truncate;
        const int pageSize = 8; int pages = Mathf.Max(1, (options.Count + pageSize - 1) / pageSize); page = Mathf.Clamp(page, 0, pages - 1);
        Button first = null; float y = -292;
        // o is declared per iteration, so each button invokes its own option's action.
        for (int i = page * pageSize; i < Mathf.Min(options.Count, (page + 1) * pageSize); i++) { var o = options[i]; Button btn = UI.Button(card.transform, o.Item1, () => o.Item2(), 16); UI.Place(btn.transform, new Vector2(.5f, 1), new Vector2(0, y), new Vector2(820, 46)); if (!first) first = btn; y -= 52f; }
        if (pages > 1) {
            int current = page;
            if (page > 0) { Button previous = UI.Button(card.transform, "PREVIOUS", () => ShowPanel(title, body, options, portrait, current - 1), 15, "Button"); UI.Place(previous.transform, new Vector2(.5f, 0), new Vector2(-220, 30), new Vector2(260, 40)); }
            if (page < pages - 1) { Button next = UI.Button(card.transform, "NEXT PAGE", () => ShowPanel(title, body, options, portrait, current + 1), 15, "Button"); UI.Place(next.transform, new Vector2(.5f, 0), new Vector2(220, 30), new Vector2(260, 40)); }
            UI.Place(UI.Text(card.transform, (page + 1) + " / " + pages, 14, UI.Muted, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 0), new Vector2(0, 30), new Vector2(120, 30));
        }
        Focus(first);
    }
    /// <summary>
    /// Every card is a child of root, so Clear removes it with the rest of the screen.
    /// </summary>
    Image Card(Vector2 size, Vector2 position) { var i = UI.PanelBox(root, new Color(.035f, .03f, .035f, .95f), "Card"); UI.Place(i.rectTransform, new Vector2(.5f,.5f), position, size); return i; }
    /// <summary>
    /// Box height follows the font size, size + 16.
    /// </summary>
    Text Title(Transform parent, string text, float y, int size = 34) { var t = UI.Text(parent, text, size, UI.Gold, TextAnchor.MiddleCenter, true); UI.Place(t.rectTransform, new Vector2(.5f,1), new Vector2(0,y), new Vector2(800,size+16)); UI.Shadowed(t); return t; }
    Text Copy(Transform parent, string text, float y, int size=18, Color? color=null, float width=640) { var t=UI.Text(parent,text,size,color??UI.Paper,TextAnchor.UpperCenter); UI.Place(t.rectTransform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(width,80)); UI.Shadowed(t,1.5f); return t; }
    Button Choice(Transform parent, string label, float y, Action onClick, float width=380) { Button b=UI.Button(parent,label,onClick,22); UI.Place(b.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(width,54)); return b; }
    /// <summary>
    /// Title screen; game.mode is not changed here. CONTINUE only exists when Prefs.hasRun. It
    /// reads the saved class and stage to label the checkpoint and pushes the other buttons down by
    /// 92.
    /// </summary>
    public void ShowTitle() {
        Clear(); Backdrop(.45f);
        Sprite logo = Art.Plain("ui/title/deadcode_logo");
        // Logo width follows the sprite's aspect ratio at a fixed height of 250; for example, a
        // 1000×500 sprite is drawn 500 wide.
        if (logo) { Image img=UI.Image(root,logo,Color.white,"Logo"); float h=250; float w=h*logo.rect.width/logo.rect.height; UI.Place(img.rectTransform,new Vector2(.5f,1),new Vector2(0,-30),new Vector2(w,h)); }
        Text title=UI.Text(root,"SELTAVIK",26,UI.Gold,TextAnchor.MiddleCenter,true); UI.Place(title.rectTransform,new Vector2(.5f,1),new Vector2(0,-290),new Vector2(800,40)); UI.Shadowed(title);
        float y=-350; Button primary=null;
        if (Prefs.hasRun) { string hero = GameData.Classes[Prefs.chosenClass].name; primary=Choice(root,"CONTINUE",y,game.ContinueGame); Text saved=UI.Text(root,hero+"  /  "+GameData.StageNames[Prefs.stage]+"  /  Checkpoint saved",15,UI.Muted,TextAnchor.MiddleCenter); UI.Place(saved.rectTransform,new Vector2(.5f,1),new Vector2(0,y-58),new Vector2(600,20)); UI.Shadowed(saved,1.5f); y-=92; }
        // Focus goes to CONTINUE when it exists, otherwise to NEW GAME.
        Button newGame=Choice(root,"NEW GAME",y,ShowSelect); primary=primary??newGame; Choice(root,"SETTINGS",y-66,()=>ShowSettings(false)); Choice(root,"QUIT",y-132,Application.Quit);
        Text credit=UI.Text(root,"Deadcode: Burn the System  •  Unity edition",13,UI.Muted,TextAnchor.LowerCenter); UI.Place(credit.rectTransform,new Vector2(.5f,0),new Vector2(0,14),new Vector2(600,20));
        Focus(primary);
    }
    /// <summary>
    /// Hero select with five fixed class ids in a row. The middle card (i = 2) sits at x 0 and the
    /// others are spaced 388 × scale apart.
    /// </summary>
    public void ShowSelect() {
        game.mode = GameMode.Select; Clear(); Backdrop(.72f);
        Title(root,"CHOOSE YOUR HERO",-40,40);
        Button first=null; int i=0;
        string[] ids={"seltavik","angela","lyra","paladin","codebreaker"};
        // Forces a layout pass so root.rect.width holds the current canvas width before scale is
        // derived from it.
        Canvas.ForceUpdateCanvases();
        // Shrinks the row only when the canvas is too narrow. For example, width 1000 gives
        // (1000-40)/1928 ≈ 0.50, and anything at 1968 or wider stays at 1.
        float width=root.rect.width; float scale=Mathf.Min(1f,(width-40f)/1928f);
        foreach (var id in ids) {
            // The codebreaker card is locked unless either campaign-complete flag is set.
            HeroClass h=GameData.Classes[id]; Image card=Card(new Vector2(372,640),new Vector2((i-2)*388*scale,-30)); bool locked = id=="codebreaker" && !Prefs.fullCampaignCompleted && !Prefs.campaignComplete; card.rectTransform.localScale = Vector3.one * scale;
            Image port=UI.Image(card.transform,Art.Portrait(id),Color.white,"Portrait",false); port.preserveAspect=true; UI.Place(port.rectTransform,new Vector2(.5f,1),new Vector2(0,-20),new Vector2(190,190));
            Text name=UI.Text(card.transform,h.name.ToUpperInvariant(),34,UI.Gold,TextAnchor.MiddleCenter,true); UI.Place(name.rectTransform,new Vector2(.5f,1),new Vector2(0,-226),new Vector2(350,44));
            Text sub=UI.Text(card.transform,h.role+"\n"+h.tag,14,h.accent,TextAnchor.UpperCenter); UI.Place(sub.rectTransform,new Vector2(.5f,1),new Vector2(0,-262),new Vector2(350,38));
            Text blurb=UI.Text(card.transform,h.description,15,UI.Paper,TextAnchor.UpperCenter); UI.Place(blurb.rectTransform,new Vector2(.5f,1),new Vector2(0,-306),new Vector2(350,56));
            // Shows Attack or Spell depending on usesAttack. Crit is a fraction turned into a
            // rounded percent, so 0.15 shows as 15%.
            string stats="Life "+h.health+"   •   "+(h.usesAttack?"Attack "+h.attack:"Spell "+h.spell)+"   •   Speed "+h.speed+"\nArmor "+h.armor+"   •   Critical "+Mathf.RoundToInt(h.crit*100)+"%   •   "+Title(h.resource);
            Text stat=UI.Text(card.transform,stats,15,UI.Muted,TextAnchor.UpperCenter); UI.Place(stat.rectTransform,new Vector2(.5f,1),new Vector2(0,-368),new Vector2(350,44));
            string sk="";
            // Joins skills 0 to 4 with separators, coloring only the fifth with rich text.
            for (int s=0;s<5;s++) sk=sk+(s==4?"<color=#ffb35c>":"") + h.skills[s] + (s==4?"</color>":"") + (s<4?"  •  ":"");
            Text skills=UI.Text(card.transform,sk,15,UI.Paper,TextAnchor.UpperCenter); UI.Place(skills.rectTransform,new Vector2(.5f,1),new Vector2(0,-420),new Vector2(340,56));
            for (int s=0;s<6;s++) { Image icon=UI.Image(card.transform,Art.Ability(id,s),Color.white,"Icon",false); icon.preserveAspect=true; UI.Place(icon.rectTransform,new Vector2(.5f,1),new Vector2(-145+s*58,-484),new Vector2(50,50)); }
            Button pick=UI.Button(card.transform,locked?"FINISH THE CAMPAIGN":"PLAY "+h.name.ToUpperInvariant(),()=>{if(!locked) game.NewGame(id);},locked?18:22);
            // The shade is appended last, then moved to index childCount-2, just below the pick
            // button. It darkens everything on the card except that button.
            if (locked) { pick.interactable=false; Image shade=UI.Image(card.transform,Art.Square,new Color(0,0,0,.55f),"Locked"); UI.Fill(shade.rectTransform); shade.transform.SetSiblingIndex(card.transform.childCount-2); }
            UI.Place(pick.transform,new Vector2(.5f,0),new Vector2(0,24),new Vector2(320,56));
            // first starts as the first card's button and is replaced by the card matching the
            // last chosen class, so focus lands on that hero.
            if (!first || id==Prefs.chosenClass) first=pick;
            i++;
        }
        Button backSheet=Choice(root,"BACK",-830,game.ShowMenu,240); UI.Place(backSheet.transform,new Vector2(.5f,0),new Vector2(0,20),new Vector2(240,48)); Focus(first);
    }
    /// <summary>
    /// Capitalizes the first character and lowercases the rest; "MANA" becomes "Mana".
    /// </summary>
    static string Title(string s) => s.Substring(0,1)+s.Substring(1).ToLowerInvariant();
    /// <summary>
    /// Set by ShowStageCard to the same callback ENTER invokes, so outside code can continue
    /// without the button.
    /// </summary>
    public Action PendingContinue { get; private set; }
    /// <summary>
    /// Chapter intro; stage indexes StageArt, StageNames and BossNames, and is shown one-based. An
    /// empty art path falls back to the title art. Stage 0 has a fixed objective line, and later
    /// stages name their boss.
    /// </summary>
    public void ShowStageCard(int stage, string chapterTitle, Action onContinue) {
        Clear(); PendingContinue=onContinue;
        string bg = GameData.StageArt[stage];
        Backdrop(.55f, string.IsNullOrEmpty(bg) ? "ui/title/deadcode_heroes_final" : bg);
        Text n=UI.Text(root,"CHAPTER "+(stage+1),22,UI.Muted,TextAnchor.MiddleCenter,true); UI.Place(n.rectTransform,new Vector2(.5f,.5f),new Vector2(0,150),new Vector2(800,30)); UI.Shadowed(n);
        Text t=UI.Text(root,GameData.StageNames[stage].ToUpperInvariant(),58,UI.Gold,TextAnchor.MiddleCenter,true); UI.Place(t.rectTransform,new Vector2(.5f,.5f),new Vector2(0,90),new Vector2(1200,80)); UI.Shadowed(t,3);
        Text s=UI.Text(root,chapterTitle,26,UI.Paper,TextAnchor.MiddleCenter); UI.Place(s.rectTransform,new Vector2(.5f,.5f),new Vector2(0,30),new Vector2(1000,40)); UI.Shadowed(s,2);
        string o = stage==0 ? "The convention is deserted. Everyone inside was changed by Reality Bleed. Clear the halls and break the Ashen Warden." : "Boss: "+GameData.BossNames[stage]+". Follow the orange objective marker and clear each marked arena.";
        Text obj=UI.Text(root,o,18,UI.Muted,TextAnchor.MiddleCenter); UI.Place(obj.rectTransform,new Vector2(.5f,.5f),new Vector2(0,-20),new Vector2(900,50)); UI.Shadowed(obj,1.5f);
        Button go=UI.Button(root,"ENTER",() => onContinue(),24); UI.Place(go.transform,new Vector2(.5f,.5f),new Vector2(0,-110),new Vector2(320,58));
        Focus(go);
    }
    /// <summary>
    /// Pause menu; game.mode is not changed here. Deadnet and Server Slam count as side modes,
    /// which relabel three buttons and make the endgame button leave the run instead of opening
    /// ShowEndgame.
    /// </summary>
    public void ShowPause() {
        Clear(); UI.Fill(UI.Image(root,Art.Square,new Color(0,0,0,.45f),"Dim",true).rectTransform);
        Image card=Card(new Vector2(520,784),Vector2.zero);
        bool sideMode = game.InDeadnet || game.InSlam;
        Title(card.transform,game.InDeadnet?"THE DEADNET":game.InSlam?"SERVER SLAM":(game.InHaven?game.HavenTitle.ToUpperInvariant():"THE FLAME WAITS"),-50,34);
        // Both travel branches call HavenTransit; only the label depends on being in the haven.
        Button play=Choice(card.transform,"RESUME",-120,game.Resume); Button inv=Choice(card.transform,"INVENTORY",-186,game.ShowInventory); Button skills=Choice(card.transform,"SKILL TREE",-252,game.ShowSkills); Button endgame=Choice(card.transform,sideMode?"ABANDON RUN":"ENDGAME / DEADNET",-318,()=> { if(game.InDeadnet) game.LeaveDeadnet(); else if(game.InSlam) game.FinishSlam(false); else ShowEndgame(); }); Button travel=game.InHaven?Choice(card.transform,"SAFEHOUSE TRANSIT",-384,game.HavenTransit):Choice(card.transform,"TRAVEL TO SAFEHOUSE",-384,game.HavenTransit); Button archive=Choice(card.transform,"STORY ARCHIVE",-450,()=>ShowArchive("")); Button settings=Choice(card.transform,"SETTINGS",-516,()=>ShowSettings(true)); Button restart=Choice(card.transform,sideMode?"RETURN TO CHECKPOINT":"RESTART ENCOUNTER",-582,game.RestartEncounter); Button menu=Choice(card.transform,"MAIN MENU",-648,game.ShowMenu);
        Focus(play);
    }
    /// <summary>
    /// Story archive. selected is a lore id to show, or "" for the character roster and recent
    /// transcript. Picking a record rebuilds the archive with that id.
    /// </summary>
    public void ShowArchive(string selected = "") {
        game.mode=GameMode.Pause; Clear();
        UI.Fill(UI.Image(root,Art.Square,new Color(0,0,0,.70f),"Dim",true).rectTransform);
        Image card=Card(new Vector2(1180,820),Vector2.zero);
        // The chapter shown is game.stage clamped into the chapter list's range.
        var chapters=J.Arr(NarrativeCatalog.Data("chapters")); var chapter=J.Obj(chapters[Mathf.Clamp(game.stage,0,chapters.Count-1)]);
        Title(card.transform,"STORY / ARCHIVE",-42,34);
        Text chapterText=UI.Text(card.transform,J.S(chapter,"title","")+"\n<color=#a59c8b>"+J.S(chapter,"theme","")+"</color>",20,UI.Paper,TextAnchor.UpperLeft,true);
        UI.Place(chapterText.rectTransform,new Vector2(0,1),new Vector2(40,-90),new Vector2(700,60),new Vector2(0,1));
        var lore=NarrativeCatalog.Obj("lore"); var recovered=NarrativeCatalog.List("lore");
        Text recordsHeader=UI.Text(card.transform,"RECOVERED RECORDS",18,UI.Gold,TextAnchor.UpperLeft,true); UI.Place(recordsHeader.rectTransform,new Vector2(0,1),new Vector2(40,-170),new Vector2(360,28),new Vector2(0,1));
        Button first=null; float y=-206;
        // Lists recovered ids that exist in lore and skips unknown ones without using space. It
        // stops once y passes -560: starting at -206 with a step of 44, that allows at most nine
        // buttons.
        foreach(object record in recovered){ string id=record.ToString(); if(lore.ContainsKey(id)){ var entry=J.Obj(lore,id); Button b=UI.Button(card.transform,J.S(entry,"title",""),()=>ShowArchive(id),15); UI.Place(b.transform,new Vector2(0,1),new Vector2(40,y),new Vector2(360,38),new Vector2(0,1)); if(!first) first=b; y-=44; if(y<-560)break; } }
        // The hint appears only when nothing at all is recovered; unknown ids alone leave the
        // column blank.
        if(recovered.Count==0) { Text none=UI.Text(card.transform,"Recover records from terminals marked ARCHIVE.",15,UI.Muted,TextAnchor.UpperLeft); UI.Place(none.rectTransform,new Vector2(0,1),new Vector2(40,-206),new Vector2(360,60),new Vector2(0,1)); }
        var files=new List<string>(); var bosses=NarrativeCatalog.Obj("minibosses");
        // An enemy file falls back to its raw id when the miniboss entry has no name.
        foreach(var item in NarrativeCatalog.List("enemy_files")) files.Add("ENEMY FILE / "+J.S(J.Obj(bosses,item.ToString()),"name",item.ToString()));
        Text progress=UI.Text(card.transform,"OBJECTIVES COMPLETED / "+NarrativeCatalog.List("completed").Count+"\n"+string.Join("\n",files),15,UI.Muted,TextAnchor.UpperLeft);
        UI.Place(progress.rectTransform,new Vector2(0,0),new Vector2(40,110),new Vector2(360,150),new Vector2(0,0));
        string body;
        if(selected.Length>0 && lore.ContainsKey(selected)){var e=J.Obj(lore,selected);body="<size=24><color=#e0b46b>"+J.S(e,"title","")+"</color></size>\n\n"+J.S(e,"text","");}
        else {
            body="<size=20><color=#e0b46b>CHARACTERS</color></size>\n"+
                "NightFire / Adrian Cole: acts fast when people are in danger. The Bleed made his arrows burn.\n"+
                "Lightstorm / Angela: imagination became lightning. She is learning what else it can become.\n"+
                "Darius / Owen Hale: armor, a hammer, and a promise to get people home.\n"+
                "Lyra: drones, a blaster, and a talent for finding the rigged part of a system.\n"+(Prefs.fullCampaignCompleted?"Codebreaker / Karen: built Atlas's physical interface. She keeps the evidence of her part in it while helping recover the people it hurt.\n":"Chaos, the Sovereign: Atlas's armored ruler. His containment orders keep people trapped while Deadcode rewrites them.\n")+"\n<size=20><color=#e0b46b>FIELD TRANSCRIPT</color></size>\n";
            // Shows at most the last nine transcript lines; for example, with 15 entries it prints
            // indexes 6 to 14.
            var history=NarrativeCatalog.List("history"); for(int i=Mathf.Max(0,history.Count-9);i<history.Count;i++){var h=J.Obj(history[i]); body+="<color=#c9a46a>"+NarrativeCatalog.Speaker(J.S(h,"who",""))+":</color> "+J.S(h,"text","")+"\n";}
        }
        Text content=UI.Text(card.transform,body,17,UI.Paper,TextAnchor.UpperLeft); UI.Place(content.rectTransform,new Vector2(0,1),new Vector2(440,-170),new Vector2(700,560),new Vector2(0,1)); content.verticalOverflow=VerticalWrapMode.Truncate;
        // Inside a record, the button returns to the archive list; otherwise it resumes the game.
        Button back=Choice(card.transform,selected.Length>0?"BACK TO ARCHIVE":"RETURN TO GAME",-760,selected.Length>0?()=>ShowArchive(""):game.Resume,320);
        Button replay=UI.Button(card.transform,game.chosen=="lyra"?"TEAM CHANNEL / REPLAY PROLOGUE":"GUARDIAN'S CHANNEL / REPLAY PROLOGUE",()=>game.ShowStory("prologue",()=>ShowArchive("")),15); UI.Place(replay.transform,new Vector2(.5f,1),new Vector2(-330,-760),new Vector2(330,46));
        Button comms=UI.Button(card.transform,"FIELD COMMS: "+(Prefs.guardianComms?"ON":"OFF"),()=>{Prefs.guardianComms=!Prefs.guardianComms;Prefs.Save(false);ShowArchive(selected);},15); UI.Place(comms.transform,new Vector2(.5f,1),new Vector2(330,-760),new Vector2(260,46));
        Focus(first??back);
    }
    /// <summary>
    /// Settings screen. The row and toggle helpers share the local y and move it down after each
    /// control, so call order sets the layout. Opened from pause it dims the game; otherwise it
    /// shows the backdrop and sets Settings mode.
    /// </summary>
    public void ShowSettings(bool fromPause) {
        if (!fromPause) game.mode = GameMode.Settings;
        Clear();
        if (fromPause) UI.Fill(UI.Image(root,Art.Square,new Color(0,0,0,.55f),"Dim",true).rectTransform);
        else Backdrop(.7f);
        var card=Card(new Vector2(640,870),Vector2.zero); Title(card.transform,"SETTINGS",-46,34);
        float y=-110;
        Action<string,float,Action<float>> row = (label,value,set)=>{
            Text t=UI.Text(card.transform,label,18,UI.Gold,TextAnchor.MiddleLeft); UI.Place(t.rectTransform,new Vector2(0,1),new Vector2(40,y),new Vector2(240,30));
            Slider s=UI.Slider(card.transform,value,set); UI.Place(s.transform,new Vector2(0,1),new Vector2(290,y-2),new Vector2(300,28));
            y-=48;
        };
        row("MASTER VOLUME",Prefs.master,v=>{Prefs.master=v;Prefs.Save(true);});
        row("MUSIC VOLUME",Prefs.music,v=>{Prefs.music=v;Prefs.Save(false);});
        row("EFFECTS VOLUME",Prefs.sfx,v=>{Prefs.sfx=v;Prefs.Save(false);});
        Func<string,Func<bool>,Action<bool>,Button> toggle = (label,get,set)=>{
            // b is declared before the assignment so the click handler can relabel its own button
            // without rebuilding the screen.
            Button b=null; b=UI.Button(card.transform,label+": "+(get()?"ON":"OFF"),()=>{set(!get());Prefs.Save(true);UI.SetLabel(b,label+": "+(get()?"ON":"OFF"));},18);
            UI.Place(b.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(560,40)); y-=47; return b;
        };
        Button full=toggle("Fullscreen",()=>Prefs.fullscreen,v=>{Prefs.fullscreen=v;});
        toggle("Damage numbers",()=>Prefs.numbers,v=>{Prefs.numbers=v;});
        toggle("Controller rumble",()=>Prefs.rumble,v=>{Prefs.rumble=v;});
        toggle("Cinematic lighting & bloom",()=>Prefs.cinematic,v=>{Prefs.cinematic=v;});
        Button controls=UI.Button(card.transform,"CONTROLS / KEYBINDS — "+PcBindings.SchemeName,()=>ShowControls(fromPause), 17); UI.Place(controls.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(560,40)); y-=47;
        Button touch=null;
        // Cycles through the TouchModes entries, wrapping to 0 after the last.
        touch=UI.Button(card.transform,"Touch controls: "+Prefs.TouchModes[Prefs.touchControls],()=>{Prefs.touchControls=(Prefs.touchControls+1)%Prefs.TouchModes.Length;Prefs.Save(false);UI.SetLabel(touch,"Touch controls: "+Prefs.TouchModes[Prefs.touchControls]);},18); UI.Place(touch.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(560,40)); y-=47;
        toggle("Optional team field comms",()=>Prefs.guardianComms,v=>{Prefs.guardianComms=v;});
        // Difficulty is locked only when opened from pause during an encounter, a Deadnet run or a
        // Server Slam. The button stays clickable, but its handler returns at once.
        bool locked=fromPause && (game.encounterActive||game.InDeadnet||game.InSlam);
        // Cycles difficulty modulo 3, then relabels in place.
        Button difficulty=null; difficulty=UI.Button(card.transform,"Difficulty: "+Prefs.Difficulties[Prefs.difficulty]+(locked?"  (locked during combat)":""),()=>{if(locked) return;Prefs.difficulty=(Prefs.difficulty+1)%3;Prefs.Save(false);UI.SetLabel(difficulty,"Difficulty: "+Prefs.Difficulties[Prefs.difficulty]);},18); UI.Place(difficulty.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(560,44));
        UI.Place(UI.Text(card.transform,"Story: 25% less damage taken.  Nightmare: 50% more damage taken and no waypoints.",14,UI.Muted,TextAnchor.UpperCenter).rectTransform,new Vector2(.5f,1),new Vector2(0,y-50),new Vector2(560,24));
        Button combatSettings=UI.Button(card.transform,"COMBAT FEEDBACK / AIM",()=>ShowCombatSettings(fromPause),18); UI.Place(combatSettings.transform,new Vector2(.5f,0),new Vector2(0,86),new Vector2(560,46));
        // Saves, then returns to pause or the main menu depending on where settings were opened.
        Button done=UI.Button(card.transform,"SAVE & BACK",()=>{Prefs.Save(true);if(fromPause)ShowPause();else game.ShowMenu();},20); UI.Place(done.transform,new Vector2(.5f,0),new Vector2(0,26),new Vector2(560,50));
        Focus(full);
    }
    /// <summary>
    /// Same layout helpers as ShowSettings with taller steps. BACK saves and returns to
    /// ShowSettings with the same fromPause.
    /// </summary>
    public void ShowCombatSettings(bool fromPause) {
        Clear();
        if (fromPause) UI.Fill(UI.Image(root, Art.Square, new Color(0,0,0,.55f), "Dim", true).rectTransform);
        else Backdrop(.7f);
        var card = Card(new Vector2(640,640), Vector2.zero); Title(card.transform, "COMBAT FEEDBACK", -46,34);
        float y = -110;
        Action<string,float,Action<float>> row = (label,value,set)=>{
            Text t=UI.Text(card.transform,label,18,UI.Gold,TextAnchor.MiddleLeft); UI.Place(t.rectTransform,new Vector2(0,1),new Vector2(40,y),new Vector2(240,30));
            Slider s=UI.Slider(card.transform,value,set); UI.Place(s.transform,new Vector2(0,1),new Vector2(290,y-2),new Vector2(300,28)); y-=52;
        };
        row("LOCAL IMPACT PAUSE",Prefs.hitstop,v=>{Prefs.hitstop=v;Prefs.Save(false);});
        row("HEAVY IMPACT SHAKE",Prefs.impactShake,v=>{Prefs.impactShake=v;Prefs.Save(false);});
        Func<string,Func<bool>,Action<bool>,Button> toggle = (label,get,set)=>{
            Button b=null; b=UI.Button(card.transform,label+": "+(get()?"ON":"OFF"),()=>{set(!get());Prefs.Save(true);UI.SetLabel(b,label+": "+(get()?"ON":"OFF"));},18);
            UI.Place(b.transform,new Vector2(.5f,1),new Vector2(0,y),new Vector2(560,42)); y-=50; return b;
        };
        Button hitFlash = toggle("Hit flashes",()=>Prefs.screenFlash,v=>{Prefs.screenFlash=v;});
        toggle("Dash afterimages",()=>Prefs.motionEffects,v=>{Prefs.motionEffects=v;});
        toggle("Controller aim assistance",()=>Prefs.aimAssist,v=>{Prefs.aimAssist=v;});
        UI.Place(UI.Text(card.transform,"The camera only shakes briefly on heavy hits, shattering kills and boss slams. Set the slider to zero for a steady camera.",15,UI.Muted,TextAnchor.UpperCenter).rectTransform,new Vector2(.5f,1),new Vector2(0,y-6),new Vector2(560,60));
        Button done=UI.Button(card.transform,"BACK",()=>{Prefs.Save(true);ShowSettings(fromPause);},20); UI.Place(done.transform,new Vector2(.5f,0),new Vector2(0,26),new Vector2(560,50));
        Focus(hitFlash);
    }
    /// <summary>
    /// Death screen; in the Deadnet it shows the remaining clock in place of the generic restore
    /// message.
    /// </summary>
    public void ShowDeath() {
        Clear(); UI.Fill(UI.Image(root,Art.Square,new Color(.06f,.01f,.015f,.82f),"Dim",true).rectTransform);
        Text t=UI.Text(root,"EVEN EMBERS CAN RISE",48,UI.Gold,TextAnchor.MiddleCenter,true); UI.Place(t.rectTransform,new Vector2(.5f,.5f),new Vector2(0,110),new Vector2(1000,70)); UI.Shadowed(t,3);
        UI.Place(UI.Text(root,game.InDeadnet?"Death penalty applied • "+Game.FormatClock(game.deadnet.remaining)+" remaining. Objective and boss progress are kept; return to the nearest cleared room.":"Return to the current encounter with your flame restored.",20,UI.Paper,TextAnchor.MiddleCenter).rectTransform,new Vector2(.5f,.5f),new Vector2(0,50),new Vector2(900,30));
        Button retry=UI.Button(root,"TRY AGAIN",game.RestartEncounter,24); UI.Place(retry.transform,new Vector2(.5f,.5f),new Vector2(0,-30),new Vector2(340,56));
        UI.Place(UI.Button(root,"MAIN MENU",game.ShowMenu,20).transform,new Vector2(.5f,.5f),new Vector2(0,-100),new Vector2(340,48));
        Focus(retry);
    }
    /// <summary>
    /// Outlives rebuilds, so a message set before ShowControls appears on the next built page.
    /// </summary>
    string controlsNotice = "Click a binding, then press a key or mouse button. Esc cancels. Conflicts are reported.";
    /// <summary>
    /// Chosen Deadnet depth, kept between rebuilds and clamped to 1 to MaxDepth on each
    /// ShowEndgame.
    /// </summary>
    int endgameDepth = 1;
    /// <summary>
    /// Endgame hub for an eligible hero; otherwise it shows the unlock requirement and a BACK to
    /// pause. Every stat, depth and target button rebuilds this screen after changing state.
    /// </summary>
    public void ShowEndgame() {
        game.mode = GameMode.Pause; Clear();
        UI.Fill(UI.Image(root, Art.Square, new Color(0,0,0,.72f), "Dim", true).rectTransform);
        Image card = Card(new Vector2(1180, 820), Vector2.zero);
        Title(card.transform, "ENDGAME / BREAK THE LIMIT", -42, 34);
        Hero hero = game.hero; var account = EndgameAccount.Data();
        if (hero == null || !EndgameAccount.Eligible(hero)) {
            Copy(card.transform, "Complete all six chapters and reach level 30 to unlock Overclock and the Deadnet.\nYour progress and equipment stay with your hero.", -140, 20);
            Focus(Choice(card.transform,"BACK",-700,ShowPause)); return;
        }
        Copy(card.transform,"OVERCLOCK "+EndgameAccount.Rank+"  •  "+EndgameAccount.Materials+" materials  •  Highest depth "+J.I(account,"completed_depth")+"  •  Prestige "+J.I(account,"prestige"),-92,18,UI.Gold,1000);
        for (int c=0;c<4;c++) {
            // Four columns at x -435, -145, 145 and 435. Free points are the category's points
            // minus what this hero kind has spent there.
            float x=-435+c*290; int free = EndgameAccount.CategoryPoints(c) - EndgameAccount.Spent(hero.kind,c);
            UI.Place(UI.Text(card.transform,EndgameAccount.Categories[c].ToUpperInvariant()+"  ("+free+" free)",17,UI.Gold,TextAnchor.MiddleCenter,true).rectTransform,new Vector2(.5f,1),new Vector2(x,-140),new Vector2(280,28));
            float y=-180;
            foreach(var stat in EndgameAccount.Stats) if(stat.category==c) {
                int rank = EndgameAccount.RankOf(hero.kind,stat.id);
                UI.Place(UI.Button(card.transform,stat.name+"  "+rank+(stat.max>0?"/"+stat.max:""),()=>{
                    // Holding the ForceAttack action buys 10 ranks instead of 1. Success
                    // recalculates equipment and saves; failure toasts the reason. Either way the
                    // screen is rebuilt.
                    if(EndgameAccount.Buy(hero.kind,stat.id,Controls.Held(Act.ForceAttack) ? 10 : 1)){hero.RecalculateEquipment();Prefs.Save(false);} else game.Toast(EndgameAccount.Reason(hero.kind,stat.id));ShowEndgame();
                },15).transform,new Vector2(.5f,1),new Vector2(x,y),new Vector2(270,40));
                y-=46;
            }
        }
        Copy(card.transform,"Click a stat for +1 (Shift: +10). Two stats per category. Respec is free.",-372,15,UI.Muted,900);
        UI.Place(UI.Button(card.transform,"RESPEC OVERCLOCK",()=>{EndgameAccount.Respec(hero.kind);hero.RecalculateEquipment();Prefs.Save(false);ShowEndgame();},16).transform,new Vector2(.5f,1),new Vector2(0,-410),new Vector2(260,40));
        Copy(card.transform,"THE DEADNET  •  Clear the objective and the overclocked boss in 15 minutes. Deaths cost 30 / 60 / 90 seconds. Risk routes add bonus gear (Legendary or better) to the boss chest. With a target set chosen, clears at depth 25+ guarantee one Mythic piece of it.",-470,16,UI.Paper,1000);
        endgameDepth = Mathf.Clamp(endgameDepth,1,EndgameAccount.MaxDepth);
        // endgameSet 0, or an index past this class's set count, means any set. The same test
        // yields an empty targetId below.
        var sets=EndgameLoot.SetsFor(hero.kind); string chosen=endgameSet==0||endgameSet>sets.Count?"Any class set":J.S(sets[endgameSet-1],"name","");
        // The step is 10 with ForceAttack held, clamped at 1; for example, depth 5 minus 10 gives
        // 1.
        UI.Place(UI.Button(card.transform,"-",()=>{endgameDepth=Mathf.Max(1,endgameDepth-(Controls.Held(Act.ForceAttack) ? 10 : 1));ShowEndgame();},24).transform,new Vector2(.5f,1),new Vector2(-250,-545),new Vector2(56,48));
        UI.Place(UI.Text(card.transform,"DEPTH "+endgameDepth+" / "+EndgameAccount.MaxDepth,22,UI.Gold,TextAnchor.MiddleCenter,true).rectTransform,new Vector2(.5f,1),new Vector2(-130,-545),new Vector2(180,48));
        UI.Place(UI.Button(card.transform,"+",()=>{endgameDepth=Mathf.Min(EndgameAccount.MaxDepth,endgameDepth+(Controls.Held(Act.ForceAttack) ? 10 : 1));ShowEndgame();},24).transform,new Vector2(.5f,1),new Vector2(-10,-545),new Vector2(56,48));
        // Cycles 0 through sets.Count; with 3 sets the order is 0, 1, 2, 3, 0.
        UI.Place(UI.Button(card.transform,"TARGET: "+chosen,()=>{endgameSet=(endgameSet+1)%(sets.Count+1);ShowEndgame();},16).transform,new Vector2(.5f,1),new Vector2(220,-545),new Vector2(330,48));
        string targetId=endgameSet==0||endgameSet>sets.Count?"":J.S(sets[endgameSet-1],"id","");
        // Passes a random seed from 1 to 999999, since the integer Range excludes its upper bound.
        Button enter=Choice(card.transform,"ENTER THE DEADNET",-612,()=>game.ChooseDeadnetRisk(endgameDepth,UnityEngine.Random.Range(1,1000000),targetId),420);
        string[] labels = { "SERVER SLAM", "CONTRACTS", "THE FORGE", "RECORDS", $"VAULT ({EndgameAccount.Inbox.Count})" };
        // Parallel to labels: index i of each array forms one button.
        Action[] actions = { game.ShowSlamMenu, game.ShowContracts, game.ShowForge, game.ShowRecords, game.CollectVault };
        for (int i=0;i<labels.Length;i++) UI.Place(UI.Button(card.transform,labels[i],actions[i],15).transform,new Vector2(.5f,1),new Vector2(-440+i*220,-680),new Vector2(208,46));
        // In the haven BACK resumes play; otherwise it returns to the pause menu.
        Choice(card.transform,"BACK",-748,game.InHaven?game.Resume:ShowPause,300); Focus(enter);
    }
    /// <summary>
    /// Campaign end screen; the endgame button appears only when a hero exists and is eligible.
    /// </summary>
    public void ShowComplete() {
        Clear(); Backdrop(.6f);
        Text t=UI.Text(root,"D E A D C O D E",52,UI.Gold,TextAnchor.MiddleCenter,true); UI.Place(t.rectTransform,new Vector2(.5f,.5f),new Vector2(0,220),new Vector2(1000,70)); UI.Shadowed(t,3);
        UI.Place(UI.Text(root,"CAMPAIGN COMPLETE",36,UI.Paper,TextAnchor.MiddleCenter,true).rectTransform,new Vector2(.5f,.5f),new Vector2(0,150),new Vector2(1000,50));
        UI.Place(UI.Text(root,"Inferno Protocol sealed • All six levels cleared",24,UI.Gold,TextAnchor.MiddleCenter).rectTransform,new Vector2(.5f,.5f),new Vector2(0,95),new Vector2(1000,36));
        Button again=UI.Button(root,"PLAY ANOTHER HERO",ShowSelect,22); UI.Place(again.transform,new Vector2(.5f,.5f),new Vector2(0,0),new Vector2(400,56));
        UI.Place(UI.Button(root,"REPLAY WITH THIS BUILD",game.ReplayCampaign,22).transform,new Vector2(.5f,.5f),new Vector2(0,-70),new Vector2(400,56));
        Button menu=UI.Button(root,"MAIN MENU",game.ShowMenu,20); UI.Place(menu.transform,new Vector2(.5f,.5f),new Vector2(0,-140),new Vector2(400,48));
        if(game.hero!=null && EndgameAccount.Eligible(game.hero)) UI.Place(UI.Button(root,"ENDGAME / THE DEADNET",ShowEndgame,22).transform,new Vector2(.5f,.5f),new Vector2(0,-205),new Vector2(400,56));
        Focus(again);
    }
}
}
