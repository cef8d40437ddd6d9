using System;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using Xunit.Abstractions;

namespace SeltaVik.Tests
{
    [Collection("Engine")]
    public class PresentScratchTests
    {
        readonly ITestOutputHelper o; public PresentScratchTests(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Scratch()
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "seltavik-tests-" + Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            var mouse = InputSystem.AddDevice<Mouse>();
            var game = new GameObject("Game").AddComponent<Game>();
            EngineHost.Frame();
            InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(300, 200) });
            EngineHost.Frame(); EngineHost.Frame();
            var cur = UnityEngine.Object.FindAnyObjectByType<HeroCursor>();
            var img = cur.GetComponentInChildren<UnityEngine.UI.Image>();
            var c = new Vector3[4]; img.rectTransform.GetWorldCorners(c);
            o.WriteLine("active " + img.gameObject.activeSelf + " corners " + c[0] + " " + c[1] + " " + c[2] + " visible " + Cursor.visible + " color " + img.color);
            var s = CombatArt.LightningStaff; o.WriteLine("staff " + s.rect);
            var rt = RenderTexture.GetTemporary(64, 64, 24, RenderTextureFormat.ARGB32);
            game.presentation.RenderPreview(rt);
            o.WriteLine("preview ok " + game.presentation.look.highlightTint);
        }
    }
}
