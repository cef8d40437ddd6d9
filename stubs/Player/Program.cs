// Stand-in for the Unity player executable: starts the game, runs frames until Application.Quit, and feeds stdin commands to the stand-in keyboard and mouse.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

static class Program
{
    // The game's automation modes run as fast as frames compute; anything else is a person playing.
    static readonly string[] AutomationFlags =
    {
        "--polish-capture", "--capture", "--smoke-test", "--playtest", "--hub-test", "--hub-capture", "--endgame-test",
        "--endgame-capture", "--story-test", "--story-capture", "--walk-capture", "--sprite-audit", "--controller-test",
    };
    const string Help = "commands: key NAME[+NAME] [FRAMES] | click X Y [right] | move X Y | wait FRAMES | screen | quit";

    static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    static volatile bool inputEnded;
    static Keyboard keyboard;
    static Mouse mouse;
    static Key[] heldKeys = Array.Empty<Key>();
    static int holdFrames, waitFrames;
    static Vector2 pointer;
    static ushort buttons;
    static bool releaseClick;

    static int Main()
    {
        var game = Assembly.Load("SeltaVik");
        keyboard = InputSystem.AddDevice<Keyboard>();
        mouse = InputSystem.AddDevice<Mouse>();
        bool automated = Array.Exists(Environment.GetCommandLineArgs(), a => Array.IndexOf(AutomationFlags, a) >= 0);
        bool paced = false;
        if (!automated)
        {
            new Thread(ReadInput) { IsBackground = true }.Start();
            // Piped input is paced only when it has lines; wait for the first one (or its end) to decide.
            if (Console.IsInputRedirected) while (lines.IsEmpty && !inputEnded) Thread.Sleep(1);
            paced = !Console.IsInputRedirected || !lines.IsEmpty;
        }
        EngineHost.RunInitializeMethods(game);
        var clock = Stopwatch.StartNew();
        double next = 0;
        do
        {
            if (!automated) Commands();
            EngineHost.Frame();
            if (!paced) continue;
            next += 1.0 / 60;
            double ahead = next - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            else if (ahead < -0.25) next = clock.Elapsed.TotalSeconds;
        } while (!EngineHost.QuitRequested);
        Console.Out.Flush();
        return EngineHost.ExitCode;
    }

    static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
        inputEnded = true;
    }

    // Runs before each frame: a held key, a click or a wait takes its frames (a key or click one more to
    // release); when nothing is pending, commands are read until one takes frames.
    static void Commands()
    {
        bool busy = false;
        if (releaseClick) { buttons = 0; releaseClick = false; busy = true; }
        if (holdFrames > 0) { if (--holdFrames == 0) heldKeys = Array.Empty<Key>(); busy = true; }
        if (waitFrames > 0) { waitFrames--; busy = true; }
        // A screen asked for while keys are held (e.g. LeftAlt loot labels) is read with them still down.
        while (holdFrames > 0 && lines.TryPeek(out var next) && next.Trim().ToLowerInvariant() == "screen" && lines.TryDequeue(out next)) Run("screen");
        while (!busy && lines.TryDequeue(out var line)) busy = Run(line.Trim());
        InputSystem.QueueStateEvent(keyboard, new KeyboardState(heldKeys));
        InputSystem.QueueStateEvent(mouse, new MouseState { position = pointer, buttons = buttons });
    }

    static bool Run(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return false;
        int n;
        switch (w[0].ToLowerInvariant())
        {
            case "key":
                var keys = new List<Key>();
                foreach (var name in w.Length > 1 ? w[1].Split('+') : Array.Empty<string>())
                {
                    if (Enum.TryParse(name, true, out Key k) && k != Key.None && Enum.IsDefined(typeof(Key), k)) keys.Add(k);
                    else { Console.WriteLine("? unknown key " + name + " (Input System names: Enter, Escape, UpArrow, Space, W, Digit1, LeftShift...)"); return false; }
                }
                if (keys.Count == 0) break;
                heldKeys = keys.ToArray();
                holdFrames = w.Length > 2 && int.TryParse(w[2], out n) && n > 0 ? n : 1;
                return true;
            case "click":
            case "move":
                if (w.Length < 3 || !float.TryParse(w[1], out float x) || !float.TryParse(w[2], out float y)) break;
                pointer = new Vector2(x, y);
                if (w[0].ToLowerInvariant() == "move") return false;
                buttons = (ushort)(1 << (int)(w.Length > 3 && w[3].ToLowerInvariant() == "right" ? MouseButton.Right : MouseButton.Left));
                releaseClick = true;
                return true;
            case "wait":
                if (w.Length < 2 || !int.TryParse(w[1], out n) || n < 0) break;
                waitFrames = Math.Max(0, n - 1);
                return n > 0;
            case "screen":
                Console.WriteLine("== screen " + Screen.width + "x" + Screen.height + ", frame " + Time.frameCount + " (x,y from the bottom left; > marks the selection) ==");
                foreach (var l in UnityEngine.EventSystems.ScreenText.Lines()) Console.WriteLine(l);
                return false;
            case "quit":
                // The frame about to run ends the player, after OnApplicationQuit.
                Application.Quit(0);
                return true;
        }
        Console.WriteLine("? " + line + "  -- " + Help);
        return false;
    }
}
