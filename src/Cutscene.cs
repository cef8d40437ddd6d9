using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    /// <summary>
    /// A full-screen story scene on the menu canvas: a keyframe painting, its caption, and the
    /// dialogue panel with the speaker's portrait. A line types itself out, then moves on with time
    /// or on Confirm; Back skips the scene.
    /// </summary>
    public class Cutscene : MonoBehaviour
    {
        /// <summary>A painting held from its first line until the next row names another shot.</summary>
        public class Keyframe
        {
            public int line;
            public string shot;
            public Sprite art;
        }

        const float RevealRate = 60f;
        const float InputDelay = 0.3f;

        Game game;
        string sceneId;
        List<Dictionary<string, object>> rows;
        List<Keyframe> frames;
        Action done;
        int index, keyframe = -1;
        float age, lineTime, keyTime;
        bool closed;
        Image shot;
        Text caption, speaker, body, hint;
        Image portrait;

        public int Index => index;
        public string SceneId => sceneId;

        /// <summary>
        /// Plays the scene's rows for the chosen hero from the given line; null when the hero has no
        /// rows for it. done runs once when the scene ends or is skipped.
        /// </summary>
        public static Cutscene Play(Game game, Transform parent, string sceneId, int line, Action done = null)
        {
            var rows = NarrativeCatalog.Scene(sceneId, game.chosen);
            if (rows.Count == 0) return null;
            var root = UI.Rect(parent, "Cutscene").Fill();
            var self = root.gameObject.AddComponent<Cutscene>();
            self.game = game;
            self.sceneId = sceneId;
            self.rows = rows;
            self.frames = Frames(sceneId, game.chosen, rows);
            self.done = done;
            self.Build(root);
            self.Show(Mathf.Clamp(line, 0, rows.Count - 1));
            return self;
        }

        /// <summary>
        /// The keyframes of a scene: one at the first row, then one wherever a row names a shot other
        /// than the current one. A row without a shot keeps the painting; the first row's shot
        /// defaults to the scene id. Art is "story/shot_hero", else "story/shot".
        /// </summary>
        public static List<Keyframe> Frames(string sceneId, string hero, List<Dictionary<string, object>> rows)
        {
            var list = new List<Keyframe>();
            for (int i = 0; i < rows.Count; i++)
            {
                string name = J.S(rows[i], "shot", i == 0 ? sceneId : "");
                if (name.Length == 0 || list.Count > 0 && list[list.Count - 1].shot == name) continue;
                list.Add(new Keyframe { line = i, shot = name, art = Art.Plain("story/" + name + "_" + hero) ?? Art.Plain("story/" + name) });
            }
            return list;
        }

        void Build(RectTransform root)
        {
            // The backdrop takes raycasts, so nothing under the scene can be clicked.
            UI.Image(root, Art.Square, Color.black, "Backdrop", true).rectTransform.Fill();
            shot = UI.Image(root, null, Color.white, "Shot");
            shot.rectTransform.Fill();
            UI.Image(root, Art.Square, Color.black, "TopBar").rectTransform.Place(new Vector2(0.5f, 1), Vector2.zero, new Vector2(4000, 84));
            caption = UI.Text(root, "", 17, UI.Muted, TextAnchor.MiddleCenter, false, "Caption").Shadowed();
            caption.rectTransform.Place(new Vector2(0.5f, 1), new Vector2(0, -12), new Vector2(1100, 60));
            var panel = UI.PanelBox(root, null, "Dialogue");
            panel.rectTransform.Place(new Vector2(0.5f, 0), new Vector2(0, 36), new Vector2(1180, 196));
            portrait = UI.Image(panel.transform, null, Color.white, "Portrait");
            portrait.rectTransform.Place(new Vector2(0, 0.5f), new Vector2(22, 0), new Vector2(152, 152));
            speaker = UI.Text(panel.transform, "", 22, UI.Gold, TextAnchor.UpperLeft, true, "Speaker");
            speaker.rectTransform.Place(new Vector2(0, 1), new Vector2(196, -18), new Vector2(900, 30));
            body = UI.Text(panel.transform, "", 21, UI.Paper, TextAnchor.UpperLeft, false, "Line");
            body.rectTransform.Place(new Vector2(0, 1), new Vector2(196, -56), new Vector2(950, 120));
            hint = UI.Text(panel.transform, "", 13, UI.Muted, TextAnchor.LowerRight, false, "Hint");
            hint.rectTransform.Place(new Vector2(1, 0), new Vector2(-18, 10), new Vector2(640, 22));
            UI.Button(root, "SKIP", Skip, 16, "Skip").transform.Place(new Vector2(1, 1), new Vector2(-28, -22), new Vector2(118, 40));
        }

        /// <summary>Moves to a line, typed out from its start; the pending save follows it.</summary>
        public void Jump(int line)
        {
            if (closed) return;
            Show(Mathf.Clamp(line, 0, rows.Count - 1));
        }

        /// <summary>Ends the scene: it closes and its continuation runs.</summary>
        public void Skip()
        {
            if (closed) return;
            Close();
            done?.Invoke();
        }

        /// <summary>Closes without finishing, so the pending scene and its line stay saved.</summary>
        public void Abort()
        {
            if (!closed) Close();
        }

        void Close()
        {
            closed = true;
            Destroy(gameObject);
        }

        void Show(int line)
        {
            index = line;
            lineTime = 0;
            // Only the scene the save is waiting on records its line, so a quit resumes there.
            if (Prefs.pendingStory == sceneId) Prefs.storyLine = index;
            var row = rows[index];
            string who = J.S(row, "who", "eli");
            speaker.text = NarrativeCatalog.Speaker(who);
            portrait.sprite = NarrativeCatalog.Portrait(who);
            portrait.enabled = portrait.sprite != null;
            body.text = "";
            int k = 0;
            while (k + 1 < frames.Count && frames[k + 1].line <= index) k++;
            if (k != keyframe)
            {
                keyframe = k;
                keyTime = 0;
                var art = frames.Count > 0 ? frames[k].art : null;
                shot.sprite = art ?? Art.Square;
                shot.color = art != null ? Color.white : new Color(0.05f, 0.045f, 0.06f);
            }
            // The caption is the latest one given since this keyframe began.
            string text = "";
            for (int i = frames.Count > 0 ? frames[k].line : 0; i <= index; i++)
                if (J.S(rows[i], "caption", "").Length > 0) text = J.S(rows[i], "caption", "");
            caption.text = text;
            hint.text = (index + 1) + " / " + rows.Count + "    " + (Controls.UsingPad ? Controls.PadLabel(Act.Confirm) : "Enter") + " NEXT    " + (Controls.UsingPad ? Controls.PadLabel(Act.Back) : "Esc") + " SKIP";
        }

        /// <summary>Typing takes at most 4 s; a line then holds until 5-12 s in all.</summary>
        static float Duration(string text) => Mathf.Clamp(3f + text.Length * 0.05f, 5f, 12f);

        void Update()
        {
            if (closed) return;
            float dt = Time.unscaledDeltaTime;
            age += dt;
            lineTime += dt;
            keyTime += dt;
            string full = J.S(rows[index], "text", "");
            int shown = Mathf.Min(full.Length, Mathf.FloorToInt(lineTime * RevealRate));
            body.text = full.Substring(0, shown);
            // A slow push-in on the painting over each keyframe.
            shot.rectTransform.localScale = Vector3.one * (1f + 0.04f * Mathf.Clamp01(keyTime / 20f));
            // A short delay keeps the press that opened the scene from also advancing it.
            bool next = age > InputDelay && (Controls.Pressed(Act.Confirm)
                || Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame);
            if (age > InputDelay && Controls.Pressed(Act.Back)) Skip();
            else if (next && shown < full.Length) lineTime = full.Length / RevealRate;
            else if (next || lineTime >= Duration(full))
            {
                if (index + 1 < rows.Count) Show(index + 1);
                else Skip();
            }
        }
    }
}
