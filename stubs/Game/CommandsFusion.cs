// The example host (not the game): the other players and the LabFusion network, played through the stand-in's host side
// (LabFusion.Network.FusionHost), so every message goes LabFusion's own way; "gamemode" starts one; "show log|files|lobbies".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network;
using LabFusion.Representation;
using MelonLoader.Utils;
using UnityEngine;

namespace Game
{
    static partial class Host
    {
        static void AddFusionCommands()
        {
            Commands["host"] = a => FusionHost.StartHost(a.Length > 0 ? string.Join(" ", a) : null);
            Commands["join"] = a => FusionHost.Join(a.Length > 0 ? string.Join(" ", a) : throw Usage("join HOSTNAME"));
            Commands["disconnect"] = a => FusionHost.Disconnect();
            Commands["player"] = AddPlayer;
            Commands["leave"] = a => FusionHost.RemovePlayer(Id(a, 0, "leave ID"));
            Commands["send"] = a =>
            {
                const string usage = "send ID MESSAGE [field=value ...] (TEXT*N repeats TEXT N times)";
                FusionHost.Send(Id(a, 0, usage), a.Length > 1 ? a[1] : throw Usage(usage), Fields(a.Skip(2)));
            };
            // rig ID x y z moves the player; rig ID left|right x y z moves only that hand (a Black Hole keeps it far away).
            Commands["rig"] = a =>
            {
                const string usage = "rig ID [left|right] x y z";
                if (a.Length > 1 && !char.IsDigit(a[1][0]) && a[1][0] != '-') FusionHost.SetHand(Id(a, 0, usage), Hand(a[1], usage), Vec(a, 2, usage));
                else FusionHost.SetRig(Id(a, 0, usage), Vec(a, 1, usage));
            };
            Commands["hold"] = a =>
            {
                const string usage = "hold ID left|right BARCODE";
                if (a.Length < 3) throw Usage(usage);
                FusionHost.SetHeld(Id(a, 0, usage), Hand(a[1], usage), string.Join(" ", a.Skip(2)));
            };
            Commands["health"] = a => FusionHost.SetHealth(Id(a, 0, "health ID HP MAX"), Float(a, 1, "health ID HP MAX"), Float(a, 2, "health ID HP MAX"));
            Commands["hit"] = a =>
            {
                const string usage = "hit ID DAMAGE [head|chest]";
                string part = a.Length > 2 ? a[2].ToLowerInvariant() : "chest";
                if (part != "head" && part != "chest") throw Usage(usage);
                FusionHost.Hit(Id(a, 0, usage), Float(a, 1, usage), part == "head");
            };
            Commands["gamemode"] = a => FusionHost.SetGamemode(a.Length == 0 ? throw Usage("gamemode BARCODE [TITLE] | gamemode none")
                : a[0] == "none" ? null : a[0], a.Length > 1 ? string.Join(" ", a.Skip(1)) : null);
            Commands["lobby"] = AddLobby;
            Shows["log"] = a => ShowSpawnLog();
            Shows["files"] = ShowFiles;
            Shows["lobbies"] = a => ShowLobbies();
        }

        // player ID NAME [plat=ID] [perm=LEVEL] [account=TYPE] [KEY=VALUE metadata...]
        static void AddPlayer(string[] a)
        {
            const string usage = "player ID NAME [plat=ID] [perm=GUEST|DEFAULT|OPERATOR|OWNER] [account=Steam|Oculus|Epic] [KEY=VALUE ...]";
            byte id = Id(a, 0, usage);
            string name = string.Join(" ", a.Skip(1).TakeWhile(w => !w.Contains('=')));
            if (name.Length == 0) throw Usage(usage);
            var meta = Fields(a.Skip(1).SkipWhile(w => !w.Contains('=')));
            string Take(string key) { string v = meta.TryGetValue(key, out v) ? v : null; meta.Remove(key); return v; }
            string plat = Take("plat"), perm = Take("perm"), account = Take("account");
            PermissionLevel? level = null;
            if (perm != null) level = Enum.TryParse(perm, true, out PermissionLevel l) && Enum.IsDefined(l) ? l : throw Usage(usage);
            FusionHost.AddPlayer(id, name, plat, level, account, meta.Count > 0 ? meta : null);
        }

        // lobby NAME host=NAME players=A,B,... [code=C] [meta KEY=VALUE ...]; a player may be "name:platformID".
        static void AddLobby(string[] a)
        {
            const string usage = "lobby NAME host=NAME players=A,B,... [code=C] [meta KEY=VALUE ...]";
            string name = string.Join(" ", a.TakeWhile(w => !w.Contains('=') && w != "meta"));
            var rest = a.SkipWhile(w => !w.Contains('=') && w != "meta").ToList();
            int m = rest.IndexOf("meta");
            var fields = Fields(m < 0 ? rest : rest.Take(m));
            var meta = m < 0 ? null : Fields(rest.Skip(m + 1));
            if (name.Length == 0 || !fields.TryGetValue("host", out string hostName)) throw Usage(usage);
            fields.TryGetValue("players", out string players);
            fields.TryGetValue("code", out string code);
            FusionHost.AddLobby(name, hostName, (players ?? hostName).Split(',', StringSplitOptions.RemoveEmptyEntries), code, meta);
        }

        // What LabFusion's lobby browser shows: the matchmaker lists every lobby, each read through its metadata.
        static void ShowLobbies()
        {
            IMatchmaker mm = NetworkLayerManager.Layer?.Matchmaker ?? throw new InvalidOperationException("no matchmaker");
            mm.RequestLobbies(info =>
            {
                foreach (var l in info.Lobbies ?? new IMatchmaker.LobbyInfo[0])
                {
                    LobbyInfo li = l.Metadata.LobbyInfo;
                    l.Lobby.TryGetMetadata("FusionGuard", out string fg);
                    Console.WriteLine("[Lobbies] " + li.LobbyName + " | host " + li.LobbyHostName + " | " + li.PlayerCount + "/" + li.MaxPlayers
                        + " | code " + li.LobbyCode + " | players " + string.Join(", ", li.PlayerList.Players.Select(p => p.Nickname))
                        + (string.IsNullOrEmpty(fg) ? "" : " | FusionGuard " + fg));
                }
            });
        }

        // The mod's own "Show Spawn Log" (BoneMenu), wherever it sits; it shows the log as a notification.
        static void ShowSpawnLog()
        {
            Element find(Page p) => p.Elements.FirstOrDefault(e => e is FunctionElement && e.Name == "Show Spawn Log")
                ?? p.Elements.OfType<PageLinkElement>().Select(l => find(l.Page)).FirstOrDefault(e => e != null);
            if (!(find(Page.Root) is FunctionElement f)) { Say("the mod shows no \"Show Spawn Log\" in BoneMenu"); return; }
            f.Callback?.Invoke();
        }

        // Every file under UserData/ (or those whose path holds NAME), with its lines.
        static void ShowFiles(string[] a)
        {
            string root = MelonEnvironment.UserDataDirectory, filter = string.Join(" ", a);
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)
                .Where(p => p.Substring(root.Length).Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            if (files.Count == 0) Say("no files under " + root + (filter.Length > 0 ? " matching " + filter : ""));
            foreach (string path in files)
            {
                string rel = "UserData" + path.Substring(root.Length).Replace('\\', '/');
                Console.WriteLine("[File] " + rel + " (" + new FileInfo(path).Length + " bytes)");
                foreach (string line in File.ReadLines(path)) Console.WriteLine("[File]   " + line);
            }
        }

        // KEY=VALUE words; a word without '=' continues the value before it (values may hold spaces), TEXT*N repeats TEXT.
        static Dictionary<string, string> Fields(IEnumerable<string> words)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string last = null;
            foreach (string w in words)
            {
                int eq = w.IndexOf('=');
                if (eq > 0) fields[last = w.Substring(0, eq)] = w.Substring(eq + 1);
                else if (last != null) fields[last] += " " + w;
                else throw new ArgumentException("expected KEY=VALUE, not " + w);
            }
            foreach (string k in fields.Keys.ToList())
            {
                Match r = Regex.Match(fields[k], @"^(.*)\*(\d+)$", RegexOptions.Singleline);
                if (r.Success) fields[k] = string.Concat(Enumerable.Repeat(r.Groups[1].Value, int.Parse(r.Groups[2].Value)));
            }
            return fields;
        }

        static byte Id(string[] a, int i, string usage) => a.Length > i && byte.TryParse(a[i], out byte id) ? id : throw Usage(usage);

        // Any float, negative, NaN, Infinity or 1e39 too (the mod checks for those).
        static float Float(string[] a, int i, string usage) =>
            a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : throw Usage(usage);

        static Vector3 Vec(string[] a, int i, string usage) => new Vector3(Float(a, i, usage), Float(a, i + 1, usage), Float(a, i + 2, usage));

        static Handedness Hand(string s, string usage) => s.ToLowerInvariant() switch
        {
            "left" => Handedness.LEFT,
            "right" => Handedness.RIGHT,
            _ => throw Usage(usage)
        };
    }
}
