// The example host (not MelonLoader, not the game): loads the melons of Mods/ as MelonLoader does, runs the frames
// and reads the commands that play the game's part. Commands*.cs add the game-side commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game
{
    static partial class Host
    {
        const string Developer = "Stress Level Zero", GameName = "BONELAB", FirstLevel = "BONELAB Hub";

        // Command word -> action on the words after it; "show WHAT" -> printer. Each Commands*.cs fills these in its Add*Commands.
        static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Action<string[]>> Shows = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        static int scenesLoaded;
        static bool quitting;

        static int Main(string[] args)
        {
            AddCoreCommands();
            AddBoneCommands();
            AddLocalCommands();
            AddFusionCommands();

            LoadMelons();
            foreach (var m in Melons()) Call(m, m.OnInitializeMelon);
            LoadScene(FirstLevel);

            if (args.Length > 0)
            {
                if (File.Exists(args[0])) Run(File.ReadLines(args[0]));
                else Say("no script file " + args[0]);
            }
            if (!quitting) Run(ReadInput());

            foreach (var m in Melons()) Call(m, m.OnApplicationQuit);
            return 0;
        }

        static void AddCoreCommands()
        {
            Commands["wait"] = a => RunFrames((int)Math.Round(Num(a, 0, "wait SECONDS [FPS]") * Fps(a, 1)), Fps(a, 1));
            Commands["frames"] = a => RunFrames((int)Num(a, 0, "frames N [FPS]"), Fps(a, 1));
            Commands["scene"] = a => LoadScene(a.Length > 0 ? string.Join(" ", a) : throw Usage("scene NAME"));
            Commands["quit"] = a => quitting = true;
            Commands["show"] = a =>
            {
                if (a.Length == 0 || !Shows.TryGetValue(a[0], out var show)) throw Usage("show " + string.Join("|", Shows.Keys));
                show(a.Skip(1).ToArray());
            };
        }

        // MelonLoader's part: every DLL of Mods/ that carries a MelonInfo (and no MelonGame for another game) becomes a melon.
        static void LoadMelons()
        {
            string dir = Directory.Exists("Mods") ? Path.GetFullPath("Mods") : Path.Combine(AppContext.BaseDirectory, "Mods");
            if (!Directory.Exists(dir)) { Say("no Mods folder at " + dir); return; }
            foreach (string path in Directory.GetFiles(dir, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    Assembly asm = Assembly.LoadFrom(path);
                    var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                    if (info == null) { Say(Path.GetFileName(path) + " has no MelonInfo, not loaded"); continue; }
                    var games = asm.GetCustomAttributes<MelonGameAttribute>().ToList();
                    if (games.Count > 0 && !games.Any(g => (g.Developer ?? Developer) == Developer && (g.Name ?? GameName) == GameName))
                    { Say(info.Name + " is made for another game, not loaded"); continue; }
                    var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
                    melon.Register(info, asm);
                    Say("Loaded " + info.Name + " v" + info.Version + " by " + info.Author + " (" + Path.GetFileName(path) + ")");
                }
                catch (Exception e) { Say(Path.GetFileName(path) + " could not be loaded: " + (e.InnerException ?? e).Message); }
            }
        }

        static List<MelonBase> Melons() => MelonBase.RegisteredMelons.ToList();

        // A melon's exception is logged under its name and the others go on, as the loader does.
        static void Call(MelonBase melon, Action callback)
        {
            if (!MelonBase.RegisteredMelons.Contains(melon)) return;
            try { callback(); }
            catch (Exception e) { melon.LoggerInstance.Error(e.ToString()); }
        }

        static void RunFrames(int n, float fps)
        {
            for (int i = 0; i < n && !quitting; i++) Frame(null, fps);
        }

        // One frame; input given after the frame starts (Time.Advance ends last frame's one-frame input).
        static void Frame(Action input, float fps = 30f)
        {
            Time.Advance(1f / fps);
            input?.Invoke();
            // Each frame here calls only OnUpdate and OnGUI, while MelonLoader also calls
            // OnFixedUpdate and OnLateUpdate.
            foreach (var m in Melons()) Call(m, m.OnUpdate);
            foreach (var m in Melons()) Call(m, m.OnGUI);
        }

        // The old level goes: its props are despawned and its objects destroyed; the player rigs stay.
        static void LoadScene(string name)
        {
            foreach (var p in Resources.FindObjectsOfTypeAll<Il2CppSLZ.Marrow.Pool.Poolee>()) if (!p.IsInPool) p.Despawn();
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.transform.parent == null && go.GetComponentsInChildren<Il2CppSLZ.Marrow.RigManager>(true).Length == 0) UnityEngine.Object.Destroy(go);
            SceneManager.ActiveSceneName = name;
            scenesLoaded++;
            // Only OnSceneWasInitialized is called, and its first argument is the count of scenes
            // loaded so far, where MelonLoader passes the scene's build index; OnSceneWasLoaded,
            // which MelonLoader also calls, never runs here.
            foreach (var m in Melons().OfType<MelonMod>()) Call(m, () => m.OnSceneWasInitialized(scenesLoaded, name));
        }

        static IEnumerable<string> ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) yield return line;
        }

        static void Run(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                int hash = raw.IndexOf('#');
                string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (!Commands.TryGetValue(words[0], out var command)) Say("unknown command " + words[0] + " (" + string.Join(", ", Commands.Keys) + ")");
                else
                {
                    try { command(words.Skip(1).ToArray()); }
                    catch (Exception e) { Say(words[0] + ": " + e.Message); }
                }
                if (quitting) return;
            }
        }

        // ---- helpers for the commands
        static void Say(string text) => Console.WriteLine("[Game] " + text);
        static Exception Usage(string usage) => new ArgumentException("usage: " + usage);
        static float Num(string[] a, int i, string usage)
        {
            if (a.Length <= i || !float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || v < 0f) throw Usage(usage);
            return v;
        }
        static float Fps(string[] a, int i) => a.Length > i ? Math.Max(1f, Num(a, i, "FPS is a number")) : 30f;
    }
}
