// Stand-in for the Unity engine: the player loop, simulated clock and application services (no Unity code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public static class EngineHost
    {
        static int step;                 // frames begun so far
        static bool quitSent;
        static readonly List<(Coroutine co, int stamp)> waitingNull = new List<(Coroutine, int)>();
        static readonly List<Coroutine> waitingEnd = new List<Coroutine>();

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        /// <summary>
        /// Every parameterless static method with the attribute runs here once, before the first
        /// frame, in type and method order. Unity instead runs each at the load stage named by its
        /// RuntimeInitializeLoadType.
        /// </summary>
        public static void RunInitializeMethods(Assembly game)
        {
            foreach (var type in game.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && m.GetParameters().Length == 0)
                    {
                        try { m.Invoke(null, null); }
                        catch (Exception e) { Lifetime.Log(e); }
                    }
        }

        public static void Frame()
        {
            step++;
            Time.BeginFrame();
            InputSystem.InputSystem.Update();
            var live = Lifetime.behaviours.ToArray();
            foreach (var b in live) if (Ready(b)) b.Send(Messages.Update);

            var resume = waitingNull.FindAll(w => w.stamp < step);
            waitingNull.RemoveAll(w => w.stamp < step);
            foreach (var w in resume) Step(w.co);

            foreach (var b in live) if (Ready(b)) b.Send(Messages.LateUpdate);
            Lifetime.ProcessDestroys();

            var ends = waitingEnd.ToArray();
            waitingEnd.Clear();
            foreach (var co in ends) Step(co);

            if (QuitRequested && !quitSent)
            {
                quitSent = true;
                foreach (var b in Lifetime.behaviours.ToArray()) if (!b.destroyed && b.awoken) b.Send(Messages.OnApplicationQuit);
            }
            Screen.ApplyPending();
            Time.Advance();
        }

        static bool Ready(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        // Runs a coroutine until its next wait; a yielded IEnumerator runs nested, its parent going on when it ends.
        internal static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.stack.Clear(); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Lifetime.Log(e); co.stack.Clear(); return; }
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                // Every yielded value other than an IEnumerator or a WaitForEndOfFrame resumes on
                // the next frame. Unity gives a non-enumerator yield instruction such as
                // WaitForSeconds its own wait.
                if (y is WaitForEndOfFrame) waitingEnd.Add(co);
                else waitingNull.Add((co, step));
                return;
            }
        }

        internal static void RequestQuit(int code)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = code;
        }

        public static void Reset()
        {
            foreach (var go in Lifetime.objects.ToArray()) if (go.transform.parent == null) Lifetime.pending.Add(go);
            Lifetime.ProcessDestroys();
            Lifetime.objects.Clear();
            Lifetime.behaviours.Clear();
            Lifetime.pending.Clear();
            waitingNull.Clear();
            waitingEnd.Clear();
            step = 0;
            QuitRequested = false;
            quitSent = false;
            ExitCode = 0;
            Time.Reset();
            Screen.Reset();
            Random.Reset();
            InputSystem.InputSystem.Reset();
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
            AudioListener.volume = 1f;
            Cursor.visible = true;
            RenderTexture.active = null;
            RenderTexture.ClearPool();
            Shader.ResetGlobals();
        }
    }

    public static class Time
    {
        static double clock;
        public static int captureFramerate { get; set; }
        public static float time => (float)clock;
        public static float unscaledTime => (float)clock;
        public static float realtimeSinceStartup => (float)clock;
        /// <summary>
        /// The step is fixed at 1/60 s, or 1/captureFramerate when that is set, so time,
        /// unscaledTime and realtimeSinceStartup are one simulated clock. Unity measures real frame
        /// time, and its realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float deltaTime => captureFramerate > 0 ? 1f / captureFramerate : 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; private set; }
        internal static void BeginFrame() => frameCount++;
        internal static void Advance() => clock += deltaTime;
        internal static void Reset() { clock = 0; frameCount = 0; captureFramerate = 0; }
    }

    public static class Application
    {
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineHost.RequestQuit(exitCode);
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath
        {
            get
            {
                // PERSISTENT_DATA_PATH overrides the folder, and the folder is created on every
                // read. Unity reads no such variable and derives the path from the company and
                // product names.
                var env = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                var path = !string.IsNullOrEmpty(env) ? env
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "SeltaVik");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }

    public static class Screen
    {
        const int DefaultWidth = 1440, DefaultHeight = 900;
        static int pendingWidth, pendingHeight;
        static FullScreenMode pendingMode;
        static bool pending;
        public static int width { get; private set; } = DefaultWidth;
        public static int height { get; private set; } = DefaultHeight;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        public static Rect safeArea => new Rect(0, 0, width, height);

        public static void SetResolution(int w, int h, bool fullscreen) => SetResolution(w, h, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int w, int h, FullScreenMode mode) { pendingWidth = w; pendingHeight = h; pendingMode = mode; pending = true; }

        internal static void ApplyPending()
        {
            if (!pending) return;
            pending = false;
            width = Math.Max(1, pendingWidth); height = Math.Max(1, pendingHeight); fullScreenMode = pendingMode;
        }
        internal static void Reset() { pending = false; width = DefaultWidth; height = DefaultHeight; fullScreenMode = FullScreenMode.FullScreenWindow; }
    }

    public class Display
    {
        // There is no monitor: the display reports a common desktop size.
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    /// <summary>
    /// Messages go to standard output with a Warning: or Error: prefix and no stack trace. Unity
    /// writes them, with stack traces, to its player log.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + (message?.ToString() ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("Error: " + (message?.ToString() ?? "Null"));
    }
}
