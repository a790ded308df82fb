using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FusionGuard.Tests
{
    // Runs the example host the way the README starts it: a script file, then end of input (quit).
    public sealed class Host
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "fg-" + Guid.NewGuid().ToString("N"));
        public string Out = "";

        static string GameDll()
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));  // tests/bin/<Config>/net10.0
            string config = bin.Parent.Name;
            var root = bin.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "stubs", "Game", "bin", config, "net10.0", "Game.dll");
        }

        public static Host Run(string script, params (string, string)[] env) => new Host().Again(script, env);

        // The update check at start goes to a closed loopback port instead of the internet.
        public static readonly (string, string) NoNet = ("FG_THUNDERSTORE", "http://127.0.0.1:9");
        public static Host Offline(string script) => Run(script, NoNet);
        // The script lines, n times over (each line ending in "\n").
        public static string Rep(string lines, int n) => string.Concat(System.Linq.Enumerable.Repeat(lines, n));
        // How many times the text occurs in the output.
        public int Count(string text) => System.Text.RegularExpressions.Regex.Matches(Out, System.Text.RegularExpressions.Regex.Escape(text)).Count;

        // Runs another session in the same working directory (files under UserData carry over).
        public Host Again(string script, params (string, string)[] env)
        {
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(Path.Combine(Dir, "script.txt"), script);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(GameDll());
            psi.ArgumentList.Add("script.txt");
            foreach (var (k, v) in env) psi.Environment[k] = v;
            using var p = Process.Start(psi);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            Out = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "host did not end");
            Out += err.Result;
            return this;
        }

        public Host Has(string text) { Assert.True(Out.Contains(text), "missing: " + text + "\n---\n" + Out); return this; }
        public Host Lacks(string text) { Assert.False(Out.Contains(text), "unexpected: " + text + "\n---\n" + Out); return this; }
        public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Dir, "UserData", "FusionGuard", name));
    }
}
