using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace SeltaVik.Tests
{
    // Starts the player stand-in as its users do (`Player [flags]`), with a fresh save folder and `--out`
    // folder, and collects its exit code, its output and the mode's test_log.txt.
    public class PlayerRun
    {
        public int Code;
        public string Output, Log, Out;

        public static PlayerRun Start(params string[] flags)
        {
            var run = new PlayerRun { Out = Directory.CreateTempSubdirectory("seltavik-out").FullName };
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var f in flags) psi.ArgumentList.Add(f);
            psi.ArgumentList.Add("--out");
            psi.ArgumentList.Add(run.Out);
            psi.Environment["PERSISTENT_DATA_PATH"] = Directory.CreateTempSubdirectory("seltavik-save").FullName;
            var output = new StringBuilder();
            using var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.StandardInput.Close();
            if (!p.WaitForExit(20 * 60 * 1000)) p.Kill(true);
            p.WaitForExit();
            run.Code = p.HasExited ? p.ExitCode : -1;
            lock (output) run.Output = output.ToString();
            var log = Path.Combine(run.Out, "test_log.txt");
            run.Log = File.Exists(log) ? File.ReadAllText(log) : "";
            return run;
        }

        // Starts the player with the flags and asserts exit 0 and the mode's PASS line in its log.
        public static PlayerRun Passes(string signal, params string[] flags)
        {
            var run = Start(flags);
            Assert.True(run.Code == 0 && run.Log.Contains(signal), "exit " + run.Code + "\n" + run.Log + run.Output);
            return run;
        }

        public void Wrote(params string[] shots)
        {
            foreach (var shot in shots)
                Assert.True(Directory.GetFiles(Out, shot + ".*").Length == 1, "no shot " + shot);
        }
    }
}
