/*
 * Resolves keyboard and mouse bindings for player actions and loads, migrates and writes the
 * game's settings and progress as one JSON save file. PcBindings keeps a separate binding map for
 * each control scheme inside Prefs.pcBindings, falling back to built-in defaults for any slot with
 * no valid stored value. Check and Read turn those binding strings into Input System button states
 * each frame, and TrySet validates a new binding before writing it into the map. Prefs holds every
 * saved value as shared static state: Load fills it from the save or its .bak, Migrate upgrades
 * older saves, Save serializes it through WriteAtomic, and Apply pushes audio and window settings
 * to the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public static class PcBindings
    {
        /// <summary>
        /// Every rebindable action in the WASD scheme, 19 in all; the point-and-click list below is
        /// the same list without the four movement actions, 15 in all.
        /// </summary>
        public static readonly Act[] Actions = { Act.MoveUp, Act.MoveDown, Act.MoveLeft, Act.MoveRight,
            Act.Attack, Act.ForceAttack, Act.Core, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4,
            Act.Ultimate, Act.Dash, Act.Interact, Act.Potion, Act.Inventory, Act.SkillTree, Act.LootLabels, Act.Pause };
        private static readonly Act[] pointClickActions = { Act.Attack, Act.ForceAttack, Act.Core, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate, Act.Dash, Act.Interact, Act.Potion, Act.Inventory, Act.SkillTree, Act.LootLabels, Act.Pause };
        public static bool Capturing;
        /// <summary>
        /// Both settings screens and the duplicate check in TrySet use this list, so movement keys
        /// are neither shown nor checked for conflicts while click-to-move is on.
        /// </summary>
        public static Act[] ActiveActions => Prefs.clickToMove ? pointClickActions : Actions;
        public static bool IsMovement(Act action) { return action == Act.MoveUp || action == Act.MoveDown || action == Act.MoveLeft || action == Act.MoveRight; }
        public static string SchemeName => Prefs.clickToMove ? "POINT & CLICK" : "WASD / KEYBOARD";
        /// <summary>
        /// Joins both slots for display, for example Core with defaults gives "RMB / E"; an empty
        /// primary shows only the alternate, and two empty slots give the dash placeholder from
        /// Display.
        /// </summary>
        public static string BindingText(Act action)
        {
            string primary = Get(action, false), alternate = Get(action, true);
            if (string.IsNullOrEmpty(primary)) return Display(alternate);
            return Display(primary) + (string.IsNullOrEmpty(alternate) ? "" : " / " + Display(alternate));
        }
        public static string MovementHelp => Prefs.clickToMove
            ? BindingText(Act.Attack) + " ground: move; enemy: attack; loot: use. Keyboard movement is off."
            : "Move up / down / left / right: " + BindingText(Act.MoveUp) + " • " + BindingText(Act.MoveDown) + " • " + BindingText(Act.MoveLeft) + " • " + BindingText(Act.MoveRight) + ". Mouse aims.";

        /// <summary>
        /// Each scheme stores its bindings under its own key in pcBindings, so switching schemes
        /// keeps both sets of edits.
        /// </summary>
        private static string ProfileKey(bool pointClick)
        {
            return pointClick ? "point_click" : "wasd";
        }
        private static string Default(Act action, bool alternate)
        {
            // Only Core and LootLabels have a default alternate binding; every other alternate
            // slot starts empty.
            if (alternate) return action == Act.Core ? "Key:E" : (action == Act.LootLabels ? "Key:RightAlt" : "");
            switch (action)
            {
                case Act.MoveUp: return "Key:W"; case Act.MoveDown: return "Key:S"; case Act.MoveLeft: return "Key:A"; case Act.MoveRight: return "Key:D";
                case Act.Attack: return "Mouse:Left"; case Act.ForceAttack: return "Key:LeftShift"; case Act.Core: return "Mouse:Right";
                case Act.Skill1: return "Key:Digit1"; case Act.Skill2: return "Key:Digit2"; case Act.Skill3: return "Key:Digit3"; case Act.Skill4: return "Key:Digit4";
                case Act.Ultimate: return "Key:R"; case Act.Dash: return "Key:Space"; case Act.Interact: return "Key:F"; case Act.Potion: return "Key:Q";
                case Act.Inventory: return "Key:I"; case Act.SkillTree: return "Key:K"; case Act.LootLabels: return "Key:LeftAlt"; case Act.Pause: return "Key:Escape";
            }
            return "";
        }
        /// <summary>
        /// The empty string counts as valid because it marks a slot the player cleared on purpose.
        /// Worked case: "Key:W" parses "W" to a defined Key that is not None, so it passes;
        /// "Key:None" and any unknown key name fail, and mouse bindings must match one of the five
        /// listed names exactly.
        /// </summary>
        public static bool Valid(string binding)
        {
            if (binding == "") return true;
            if (binding == null) return false;
            if (binding.StartsWith("Key:"))
            {
                UnityEngine.InputSystem.Key key;
                return Enum.TryParse(binding.Substring(4), out key) && key != UnityEngine.InputSystem.Key.None && Enum.IsDefined(typeof(UnityEngine.InputSystem.Key), key);
            }
            return binding == "Mouse:Left" || binding == "Mouse:Right" || binding == "Mouse:Middle" || binding == "Mouse:Forward" || binding == "Mouse:Back";
        }
        /// <summary>
        /// Looks up "Action" or "Action_alt" in the chosen scheme's map, which is the current
        /// scheme unless pointClick is given. A stored value that is not a string or fails Valid
        /// falls back to Default, but a stored "" is valid and is returned, so a cleared slot stays
        /// empty instead of reverting to its default.
        /// </summary>
        public static string Get(Act action, bool alternate = false, bool? pointClick = null)
        {
            Dictionary<string, object> stored = J.Obj(Prefs.pcBindings, ProfileKey(pointClick.HasValue ? pointClick.Value : Prefs.clickToMove));
            object value; string key = action + (alternate ? "_alt" : ""), binding;
            if (stored.TryGetValue(key, out value) && (binding = value as string) != null && Valid(binding)) return binding;
            return Default(action, alternate);
        }
        public static string Label(Act action, bool alternate = false) { return Display(Get(action, alternate)); }
        /// <summary>
        /// Turns a binding string into a short label: "Mouse:Left" gives "LMB", any unlisted mouse
        /// name gives "Mouse 4", "Key:Digit1" gives "1", and "Key:LeftShift" gives "L Shift". For
        /// keys it drops the four-character "Key:" prefix.
        /// </summary>
        public static string Display(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return "—";
            if (binding.StartsWith("Mouse:"))
            {
                switch (binding.Substring(6))
                {
                    case "Left": return "LMB"; case "Right": return "RMB"; case "Middle": return "MMB"; case "Forward": return "Mouse 5"; default: return "Mouse 4";
                }
            }
            return binding.Substring(4).Replace("Digit", "").Replace("Left", "L ").Replace("Right", "R ");
        }
        public static string ActionName(Act action)
        {
            switch (action)
            {
                case Act.MoveUp: return "Move up"; case Act.MoveDown: return "Move down"; case Act.MoveLeft: return "Move left"; case Act.MoveRight: return "Move right";
                case Act.Attack: return Prefs.clickToMove ? "Click move / attack / use" : "Primary attack"; case Act.ForceAttack: return "Attack-in-place modifier";
                case Act.Core: return "Core attack"; case Act.SkillTree: return "Skill tree"; case Act.LootLabels: return "Show loot labels";
            }
            // Fallback for actions without their own label, for example Skill2 becomes "Skill 2"
            // and Ultimate stays "Ultimate".
            return action.ToString().Replace("Skill", "Skill ");
        }
        public static bool Check(Act action, bool down)
        {
            // While Capturing is set every action reads false, and in click-to-move mode movement
            // actions read false whatever keys are bound. Otherwise the action fires if either its
            // primary or its alternate binding does.
            if (Capturing || (Prefs.clickToMove && IsMovement(action))) return false;
            return Read(Get(action), down) || Read(Get(action, true), down);
        }
        /// <summary>
        /// down selects a press on this frame only; otherwise the button only has to be held. Mouse
        /// buttons are not read while Controls.TouchRecent is true. A "Key:" binding with no
        /// keyboard present, or an unrecognised mouse name, leaves button null and reads false.
        /// </summary>
        private static bool Read(string binding, bool down)
        {
            if (string.IsNullOrEmpty(binding)) return false;
            UnityEngine.InputSystem.Controls.ButtonControl button = null;
            UnityEngine.InputSystem.Key key;
            if (binding.StartsWith("Key:") && UnityEngine.InputSystem.Keyboard.current != null && Enum.TryParse(binding.Substring(4), out key))
                button = UnityEngine.InputSystem.Keyboard.current[key];
            else if (!Controls.TouchRecent && UnityEngine.InputSystem.Mouse.current != null)
            {
                switch (binding)
                {
                    case "Mouse:Left": button = UnityEngine.InputSystem.Mouse.current.leftButton; break;
                    case "Mouse:Right": button = UnityEngine.InputSystem.Mouse.current.rightButton; break;
                    case "Mouse:Middle": button = UnityEngine.InputSystem.Mouse.current.middleButton; break;
                    case "Mouse:Forward": button = UnityEngine.InputSystem.Mouse.current.forwardButton; break;
                    case "Mouse:Back": button = UnityEngine.InputSystem.Mouse.current.backButton; break;
                }
            }
            return button != null && (down ? button.wasPressedThisFrame : button.isPressed);
        }
        /// <summary>
        /// Runs its checks in order and stops at the first failure, leaving a message for the
        /// player; on success it only changes the in-memory map, and the new binding reaches disk
        /// only when Prefs.Save writes pcBindings.
        /// </summary>
        public static bool TrySet(Act action, bool alternate, string binding, out string message)
        {
            message = "";
            if (Prefs.clickToMove && IsMovement(action)) { message = "Keyboard movement is disabled in Point & Click. Switch to WASD to edit movement keys."; return false; }
            if (!Valid(binding)) { message = "Choose a keyboard key or mouse button."; return false; }
            if (binding == "Key:Escape") { message = "Esc is reserved for Back / cancel."; return false; }
            // Clearing a slot of Attack or Pause is refused only when the other slot of the same
            // action is already empty, so each of these two actions keeps at least one binding.
            if (binding == "" && (action == Act.Attack || action == Act.Pause) && Get(action, !alternate) == "")
            { message = "Keep at least one binding for " + ActionName(action) + "."; return false; }
            // Scans both slots of every active action except the slot being set, so assigning a
            // binding to the slot that already holds it succeeds, while the same key in the other
            // slot of the same action is reported as a conflict.
            if (binding != "")
                foreach (Act check in ActiveActions)
                    for (int slot = 0; slot < 2; slot++)
                        if (check != action || (slot == 1) != alternate)
                            if (Get(check, slot == 1) == binding)
                            { message = Display(binding) + " is already assigned to " + ActionName(check) + ". Clear it first or choose another key."; return false; }
            string profile = ProfileKey(Prefs.clickToMove); object existing;
            // The profile entry is replaced with a fresh dictionary when it is missing or holds
            // some other type, so the write on the next line has a dictionary to land in.
            if (!Prefs.pcBindings.TryGetValue(profile, out existing) || !(existing is Dictionary<string, object>))
                Prefs.pcBindings[profile] = new Dictionary<string, object>();
            J.Obj(Prefs.pcBindings, profile)[action + (alternate ? "_alt" : "")] = binding;
            message = ActionName(action) + ": " + Display(binding); return true;
        }
        /// <summary>
        /// Dropping the whole profile makes Get return Default for every action in the current
        /// scheme; the other scheme's map is untouched.
        /// </summary>
        public static void ResetActive() { Prefs.pcBindings.Remove(ProfileKey(Prefs.clickToMove)); }
    }

    /// <summary>
    /// Every field here is written by Load and read back by Save under a snake_case key, so a new
    /// persistent field needs an entry in both methods.
    /// </summary>
    public static class Prefs
    {
        public static float master = 0.7f, music = 0.4f, sfx = 0.7f;
        public static bool fullscreen = false, numbers = true, screenFlash = true, motionEffects = true;
        public static bool aimAssist = true, cinematic = true, clickToMove = true;
        public static float impactShake = 0.5f, hitstop = 1f;
        /// <summary>
        /// Index into Difficulties and the multiplier table below: 0 Story, 1 Normal, 2 Nightmare.
        /// </summary>
        public static int difficulty = 1;
        public static string chosenClass = "seltavik";
        public static bool hasRun = false;
        public static int stage = 0, encounter = 0;
        public static bool campaignComplete = false;
        public static Dictionary<string, object> loadouts = new Dictionary<string, object>();
        public static Dictionary<string, object> seeds = new Dictionary<string, object>();
        public static string districtMission = "";
        public static HashSet<string> claimed = new HashSet<string>();
        public static Dictionary<string, object> narrative = new Dictionary<string, object>();
        public static string pendingStory = "";
        public static int storyLine = 0;
        public static bool fullCampaignCompleted = false;
        public static bool overclockUnlocked = false;
        public static Dictionary<string, object> endgame = new Dictionary<string, object>();
        public static Dictionary<string, object> gateway = new Dictionary<string, object>();
        public static Dictionary<string, object> styleWardrobe = new Dictionary<string, object>();
        public static bool prologueSeen = false;
        public static bool guardianComms = true;
        public static bool rumble = true;
        public static int touchControls = 0; // 0 auto, 1 always, 2 off.
        public static readonly string[] TouchModes = { "AUTO", "ON", "OFF" };
        public static Dictionary<string, object> pcBindings = new Dictionary<string, object>();
        public static bool heroCursors = true;
        public static int cursorSize = 48;
        public static readonly string[] Difficulties = { "Story", "Normal", "Nightmare" };
        /// <summary>
        /// Set from the save's save_version and compared with SaveVersion by Migrate; a save
        /// without the key is read as version 1.
        /// </summary>
        public static int loadedVersion = 2;
        public const int SaveVersion = 2;
        public static int migrationRefund = 0;
        /// <summary>
        /// When set, WriteAtomic stops after writing the .tmp file, leaving the existing save and
        /// .bak as they were.
        /// </summary>
        public static bool testCrashBeforeReplace = false;
        /// <summary>
        /// Null means FilePath uses the default file in Application.persistentDataPath.
        /// </summary>
        private static string overridePath;

        /// <summary>
        /// Difficulty is clamped before indexing, so 5 gives 1.5 and -1 gives 0.75; Load stores
        /// difficulty without clamping, so this clamp is what keeps the index in range.
        /// </summary>
        public static float DamageMultiplier => (new[] { 0.75f, 1f, 1.5f })[Mathf.Clamp(difficulty, 0, 2)];
        public static string FilePath => overridePath ?? Path.Combine(Application.persistentDataPath, "seltavik_save.json");
        public static void UseTestFile() { overridePath = Path.Combine(Application.persistentDataPath, "seltavik_test_save.json"); }
        public static void UseFile(string path) { overridePath = path; }

        /// <summary>
        /// Returns null for a missing file, unreadable JSON, a top-level value that is not an
        /// object, or an object with neither "save_version" nor "class"; parse and read errors are
        /// logged, not thrown.
        /// </summary>
        private static Dictionary<string, object> ReadFile(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                Dictionary<string, object> data = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                return data != null && (data.ContainsKey("save_version") || data.ContainsKey("class")) ? data : null;
            }
            catch (Exception e) { Debug.LogWarning("Unreadable save " + path + ": " + e.Message); return null; }
        }
        public static void Load()
        {
            try
            {
                migrationRefund = 0;
                // The .bak kept by WriteAtomic is read only when the main file is missing or
                // rejected by ReadFile.
                Dictionary<string, object> d = ReadFile(FilePath) ?? ReadFile(FilePath + ".bak");
                if (d == null) { Apply(); return; } // fresh install: no warning
                // Settings fall back to their current in-memory values when a key is absent, while
                // progress fields below fall back to fixed values such as 0, false or empty.
                master = J.F(d, "master", master); music = J.F(d, "music", music); sfx = J.F(d, "sfx", sfx);
                fullscreen = J.B(d, "fullscreen", fullscreen); numbers = J.B(d, "numbers", numbers);
                screenFlash = J.B(d, "screen_flash", screenFlash); motionEffects = J.B(d, "motion_effects", motionEffects);
                aimAssist = J.B(d, "aim_assist", aimAssist); cinematic = J.B(d, "cinematic", cinematic); clickToMove = J.B(d, "click_to_move", clickToMove);
                pcBindings = J.Obj(d, "pc_bindings");
                heroCursors = J.B(d, "hero_cursors", true);
                // Out-of-range stored values are clamped here rather than rejected, for example a
                // cursor_size of 80 loads as 64 and a stage of 9 loads as 5.
                cursorSize = Mathf.Clamp(J.I(d, "cursor_size", 48), 32, 64);
                impactShake = J.F(d, "impact_shake", impactShake); hitstop = J.F(d, "hitstop_amount", hitstop);
                difficulty = J.I(d, "difficulty", difficulty);
                chosenClass = J.S(d, "class", chosenClass);
                // A class id not in GameData.Classes falls back to "seltavik".
                if (!GameData.Classes.ContainsKey(chosenClass)) chosenClass = "seltavik";
                hasRun = J.B(d, "has_run", false);
                stage = Mathf.Clamp(J.I(d, "stage", 0), 0, 5);
                encounter = Mathf.Max(0, J.I(d, "encounter", 0));
                campaignComplete = J.B(d, "campaign_completed", false);
                loadouts = J.Obj(d, "loadout");
                seeds = J.Obj(d, "campaign_seeds");
                districtMission = J.S(d, "district_mission", "");
                claimed = new HashSet<string>(J.Strings(J.Get(d, "claimed")));
                narrative = J.Obj(d, "narrative");
                pendingStory = J.S(d, "pending_story", "");
                storyLine = J.I(d, "story_line", 0);
                fullCampaignCompleted = J.B(d, "full_campaign_completed", false);
                overclockUnlocked = J.B(d, "overclock_unlocked", false);
                endgame = J.Obj(d, "endgame");
                gateway = J.Obj(d, "gateway");
                styleWardrobe = J.Obj(d, "style_wardrobe");
                prologueSeen = J.B(d, "prologue_seen", false);
                guardianComms = J.B(d, "guardian_comms", true);
                rumble = J.B(d, "rumble", true);
                touchControls = Mathf.Clamp(J.I(d, "touch_controls", 0), 0, 2);
                // Must be read before Migrate, which only acts when this is below SaveVersion.
                loadedVersion = J.I(d, "save_version", 1);
                Migrate();
            }
            catch (Exception e) { Debug.LogWarning("Could not read save: " + e.Message); }
            Apply();
        }
        public static void Save(bool apply = true)
        {
            // claimed is written as a List<object> copy of the set, and save_version is always the
            // current SaveVersion, so a saved file is never migrated again.
            WriteAtomic(Json.Write(new Dictionary<string, object>
            {
                ["master"] = master, ["music"] = music, ["sfx"] = sfx,
                ["fullscreen"] = fullscreen, ["numbers"] = numbers, ["screen_flash"] = screenFlash,
                ["motion_effects"] = motionEffects, ["aim_assist"] = aimAssist, ["cinematic"] = cinematic, ["click_to_move"] = clickToMove, ["impact_shake"] = impactShake, ["hitstop_amount"] = hitstop,
                ["difficulty"] = difficulty, ["class"] = chosenClass, ["has_run"] = hasRun, ["stage"] = stage, ["encounter"] = encounter,
                ["campaign_completed"] = campaignComplete, ["loadout"] = loadouts, ["campaign_seeds"] = seeds,
                ["district_mission"] = districtMission, ["claimed"] = new List<object>(claimed), ["narrative"] = narrative, ["pending_story"] = pendingStory, ["story_line"] = storyLine, ["full_campaign_completed"] = fullCampaignCompleted, ["overclock_unlocked"] = overclockUnlocked, ["endgame"] = endgame, ["gateway"] = gateway,
                ["style_wardrobe"] = styleWardrobe,
                ["prologue_seen"] = prologueSeen, ["guardian_comms"] = guardianComms, ["rumble"] = rumble, ["touch_controls"] = touchControls,
                ["pc_bindings"] = pcBindings,
                ["hero_cursors"] = heroCursors, ["cursor_size"] = cursorSize,
                ["save_version"] = SaveVersion
            }));
            // apply=false writes the file without touching audio volume or the window mode.
            if (apply) Apply();
        }
        // Writes a .tmp first, keeps a .bak and replaces atomically; the copy fallback never deletes the original.
        private static void WriteAtomic(string text)
        {
            string tmp = FilePath + ".tmp";
            try
            {
                File.WriteAllText(tmp, text);
                if (testCrashBeforeReplace) return;
                // File.Replace swaps the new text in and moves the previous save to .bak in one
                // call; File.Move is used for the first save, when there is nothing to replace.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak", true);
                else File.Move(tmp, FilePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not write save atomically: " + e.Message);
                // If the replace or move fails after the .tmp was written, its contents are copied
                // over the save directly, with no .bak this time.
                try { File.Copy(tmp, FilePath, true); }
                catch (Exception e2) { Debug.LogWarning("Could not write save: " + e2.Message); }
            }
        }
        // V1->V2 migration: numeric refund, marker, idempotent.
        public static void Migrate()
        {
            // The early return is what makes a second call a no-op, because loadedVersion is
            // raised to SaveVersion at the end.
            if (loadedVersion >= SaveVersion) return;
            int refund = 0;
            // Each loadout's backpack and stash lists, its equipped map and the endgame inbox are
            // all passed through MigrateItem, and their refunds are added together.
            Action<object> migrateList = list => { foreach (object o in J.Arr(list)) refund += MigrateItem(o); };
            foreach (KeyValuePair<string, object> kv in loadouts)
            {
                Dictionary<string, object> loadout = J.Obj(kv.Value);
                migrateList(J.Get(loadout, "backpack")); migrateList(J.Get(loadout, "stash"));
                foreach (KeyValuePair<string, object> e in J.Obj(loadout, "equipped")) refund += MigrateItem(e.Value);
            }
            if (endgame.ContainsKey("inbox")) migrateList(endgame["inbox"]);
            // The summed refund is added to endgame materials, for example items refunding 3 and 5
            // on top of 10 materials give 18; migrationRefund keeps the total, and Load resets it
            // to 0 first.
            if (refund > 0) endgame["materials"] = J.I(endgame, "materials", 0) + refund;
            migrationRefund = refund;
            loadedVersion = SaveVersion;
        }
        private static int MigrateItem(object data)
        {
            Dictionary<string, object> d = J.Obj(data);
            // Items without a positive calibration value, or that Item.FromData cannot rebuild,
            // refund nothing and are left unchanged.
            if (J.I(d, "calibration", 0) <= 0) return 0;
            Item item = Item.FromData(d); if (item == null) return 0;
            int refund = GearTiers.MigrateCalibration(item);
            // The upgraded item's data is copied key by key over the existing dictionary,
            // overwriting keys that ToData returns and leaving any others as they were.
            foreach (KeyValuePair<string, object> kv in item.ToData()) d[kv.Key] = kv.Value;
            return refund;
        }

        public static void Apply()
        {
            // Master volume is clamped to 0–1 before it reaches the listener, so a stored 1.4
            // plays at full volume.
            AudioListener.volume = Mathf.Clamp01(master);
            // Editor Play Mode screenshots should use the editor mode rather than always forcing a desktop window.
            if (Application.isEditor) return;
            FullScreenMode mode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            // The resolution is set only when the mode actually changes, so repeated Apply calls
            // with the same setting leave the window alone; fullscreen uses the main display's
            // native size, windowed uses a fixed 1440×900.
            if (Screen.fullScreenMode != mode)
            {
                if (fullscreen) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, mode);
                else Screen.SetResolution(1440, 900, mode);
            }
        }
    }
}
