// The example host (not the game): the local player (rig, hands, gun), the world (crates, walls), controller and keyboard
// input, the finger on the hand menu, the mouse on the PC overlay, and a stand-in Thunderstore on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Game
{
    static partial class Host
    {
        static RigManager me;

        static void AddLocalCommands()
        {
            MakeLocalPlayer();
            // FG_THUNDERSTORE_LATEST=VERSION starts the stand-in Thunderstore before the mod loads, for its check at start.
            if (Environment.GetEnvironmentVariable("FG_THUNDERSTORE_LATEST") is string latest) Thunderstore(new[] { latest });
            Commands["me"] = a =>
            {
                me.TeleportToPosition(Vec(a, 0, "me x y z [yaw]"), true);
                if (a.Length > 3) me.transform.rotation = Quaternion.Euler(0f, Float(a, 3, "me x y z [yaw]"), 0f);
                FusionHost.SendLocalPose();
            };
            Commands["myhold"] = a =>
            {
                const string usage = "myhold left|right BARCODE";
                if (a.Length < 2) throw Usage(usage);
                Handedness side = Hand(a[0], usage);
                Hand h = side == Handedness.LEFT ? Player.LeftHand : Player.RightHand;
                FusionHost.SetHeld(PlayerIDManager.LocalSmallID, side, string.Join(" ", a.Skip(1)));
                Say("your " + a[0].ToLowerInvariant() + " hand " + (h.m_CurrentAttachedGO != null ? "holds " + h.m_CurrentAttachedGO.name : "is empty"));
            };
            Commands["fire"] = a =>
            {
                Gun gun = new[] { Player.RightHand, Player.LeftHand }.Select(h => h.m_CurrentAttachedGO?.GetComponentInParent<Gun>()).FirstOrDefault(g => g != null);
                if (gun == null) throw new InvalidOperationException("no gun in your hands");
                gun.Fire();
                Say("you fire " + gun.name + " (" + gun.ammoCount + " rounds left)");
            };
            Commands["crate"] = a =>
            {
                const string usage = "crate BARCODE TITLE [tags=a,b] [fx]";
                string title = string.Join(" ", a.Skip(1).Where(w => !w.StartsWith("tags=") && w != "fx"));
                if (title.Length == 0) throw Usage(usage);
                string[] tags = a.Where(w => w.StartsWith("tags=")).SelectMany(w => w.Substring(5).Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray();
                SpawnableCrate.Register(a[0], title, tags, a.Contains("fx"));
                Say("crate " + a[0] + " \"" + title + "\"" + (tags.Length > 0 ? " tags " + string.Join(",", tags) : "") + (a.Contains("fx") ? " (particles)" : ""));
            };
            Commands["wall"] = a =>
            {
                Vector3 at = Vec(a, 0, "wall x y z sx sy sz"), size = Vec(a, 3, "wall x y z sx sy sz");
                var wall = new GameObject("Wall").AddComponent<BoxCollider>();
                wall.transform.position = at;
                wall.transform.localScale = size;
            };
            Commands["press"] = Press;
            Commands["key"] = a =>
            {
                Keyboard k = Keyboard.current ?? throw new InvalidOperationException("no keyboard");
                KeyControl key = (a.Length == 1 ? a[0].ToLowerInvariant() : "") switch
                {
                    "f6" => k.f6Key, "f7" => k.f7Key, "f8" => k.f8Key, "f9" => k.f9Key, "f10" => k.f10Key, "f11" => k.f11Key,
                    "insert" => k.insertKey, "escape" => k.escapeKey, _ => throw Usage("key f6..f11|insert|escape")
                };
                Frame(key.Press);
                key.Release();
            };
            Commands["touch"] = Touch;
            Commands["click"] = Click;
            Commands["thunderstore"] = Thunderstore;
            Shows["menu"] = a =>
            {
                // The category strip (a tall narrow box) is printed apart, as the last line.
                var texts = MenuTexts();
                var strips = Boxes(MenuRoot()).Where(b => b.s.y > 0.2f && b.s.x < 0.12f).ToList();
                bool side((string Text, Vector3 At, int Line) t) => strips.Any(b => Inside(t.At, b));
                foreach (var line in texts.Where(t => !side(t)).GroupBy(t => t.Line))
                    Console.WriteLine("[Menu] " + string.Join("  |  ", line.Select(t => t.Text)));
                if (texts.Any(side)) Console.WriteLine("[Menu] side: " + string.Join("  |  ", texts.Where(side).Select(t => t.Text)));
                Transform hint = MenuRoot("FG_OpenHint");
                if (texts.Count == 0) Say("the hand menu is closed" + (hint == null ? "" : "; the hint over your hand shows: "
                    + string.Join("  |  ", hint.GetComponentsInChildren<TextMesh>().Select(t => t.text))));
            };
            Shows["overlay"] = a =>
            {
                // Labels in draw order, [on a button]; a switch (a wide bar with a square knob drawn on it) adds [on] or [off].
                var drawn = Drawn();
                var lines = new List<string>();
                for (int i = 0; i < drawn.Count; i++)
                {
                    GUI.Drawn d = drawn[i], k = i + 1 < drawn.Count ? drawn[i + 1] : d;
                    if (d.Kind == "Label" && d.Text.Length > 0) lines.Add(ButtonUnder(drawn, d) != null ? "[" + d.Text + "]" : d.Text);
                    else if (d.Kind == "Texture" && k.Kind == "Texture" && lines.Count > 0 && d.Rect.width > 1.8f * d.Rect.height
                        && Math.Abs(k.Rect.width - k.Rect.height) < 0.01f && k.Rect.y > d.Rect.y && k.Rect.yMax < d.Rect.yMax && k.Rect.x > d.Rect.x && k.Rect.xMax < d.Rect.xMax)
                        lines[^1] += k.Rect.x + k.Rect.width / 2f > d.Rect.x + d.Rect.width / 2f ? " [on]" : " [off]";
                }
                lines.ForEach(l => Console.WriteLine("[Overlay] " + l));
                if (drawn.Count == 0) Say("the overlay is closed");
            };
        }

        // The game's local rig: BoneLib's references, the head camera, an avatar Animator with the index fingers, LabFusion's local rig.
        static void MakeLocalPlayer()
        {
            me = RigManager.Create("[RigManager (local)]", Vector3.zero);
            PhysicsRig pr = me.physicsRig;
            Player.RigManager = me; Player.PhysicsRig = pr; Player.Head = pr.m_head;
            Player.LeftHand = pr.leftHand; Player.RightHand = pr.rightHand;
            var cam = new GameObject("Head Camera").AddComponent<Camera>();
            cam.transform.SetParent(pr.m_head, false);
            Camera.main = cam;
            Animator anim = me.avatar.gameObject.AddComponent<Animator>();
            foreach (var (hand, mid, tip) in new[] { (pr.leftHand, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal),
                (pr.rightHand, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal) })
            {
                anim.Bones[mid] = Bone(hand.transform, mid.ToString(), 0.08f);
                anim.Bones[tip] = Bone(anim.Bones[mid], tip.ToString(), 0.025f);
            }
            FusionHost.LocalRig = me;
        }

        static Transform Bone(Transform parent, string name, float z)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, 0f, z);
            return t;
        }

        // press BUTTONS [left|right]: x/y are the left controller's A/B; without a hand, a or b means right, else left.
        static void Press(string[] a)
        {
            const string usage = "press a|b|x|y|stick|trigger... [left|right]";
            var words = a.SelectMany(w => w.ToLowerInvariant().Split('+', ',')).Where(w => w.Length > 0).ToList();
            string side = words.LastOrDefault() is "left" or "right" ? words.Last() : words.Any(w => w is "a" or "b") ? "right" : "left";
            words.Remove(side);
            if (words.Count == 0 || words.Any(w => !(w is "a" or "b" or "x" or "y" or "stick" or "trigger"))) throw Usage(usage);
            BaseController c = (side == "left" ? Player.LeftHand : Player.RightHand).Controller;
            Frame(() =>
            {
                c.aButton = words.Contains("a") || words.Contains("x");
                c.bButton = words.Contains("b") || words.Contains("y");
                c.thumbStick = words.Contains("stick");
                c.primaryButton = words.Contains("trigger");
            });
            c.aButton = c.bButton = c.thumbStick = c.primaryButton = false;
        }

        // ---- the hand menu: its TextMesh texts under the open menu root, in the root's local space
        static Transform MenuRoot(string name = "FG_HandMenu") => Resources.FindObjectsOfTypeAll<Transform>()
            .Where(t => t.name == name && t.gameObject.activeInHierarchy).OrderByDescending(t => t.GetInstanceID()).FirstOrDefault();

        // Each switch (a small square track with the knob disc at one end) reads "[on]" (knob right) or "[off]".
        static List<(string Text, Vector3 At, int Line)> MenuTexts()
        {
            Transform root = MenuRoot();
            if (root == null) return new List<(string, Vector3, int)>();
            var knobs = root.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "fg_disc")
                .Select(r => (c: root.InverseTransformPoint(r.transform.position), d: r.transform.lossyScale.x / root.lossyScale.x)).ToList();
            var switches = Boxes(root).Where(b => Math.Abs(b.s.x - b.s.y) < 0.0005f && b.s.x < 0.03f).SelectMany(b => knobs
                .Where(k => k.d < b.s.y && Math.Abs(k.c.y - b.c.y) < 0.0005f && Math.Abs(Math.Abs(k.c.x - b.c.x) - b.s.x / 2f) < 0.001f)
                .Select(k => (k.c.x > b.c.x ? "[on]" : "[off]", b.c)));
            // Reading order: a line starts 3 mm below the top of the one before, left to right in a line.
            var lines = new List<(string, Vector3, int)>();
            float top = float.MaxValue;
            foreach (var (text, at) in root.GetComponentsInChildren<TextMesh>().Where(t => t.text.Length > 0)
                .Select(t => (t.text, root.InverseTransformPoint(t.transform.position))).Concat(switches).OrderByDescending(t => t.Item2.y))
            {
                if (top - at.y > 0.003f) top = at.y;
                lines.Add((text, at, (int)Math.Round(top * -10000f)));
            }
            return lines.OrderBy(t => t.Item3).ThenBy(t => t.Item2.x).ToList();
        }

        // Texts matching LABEL (exactly, then ignoring case, then as a prefix of a text cut with "..", then as a part), in reading order.
        static List<T> Matches<T>(IEnumerable<T> items, Func<T, string> text, string label)
        {
            var all = items.ToList();
            string Norm(string s) => string.Join(" ", s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            foreach (Func<string, bool> ok in new Func<string, bool>[] { s => Norm(s) == label, s => Norm(s).Equals(label, StringComparison.OrdinalIgnoreCase),
                s => s.EndsWith("..") && label.StartsWith(Norm(s).TrimEnd('.'), StringComparison.OrdinalIgnoreCase),
                s => Norm(s).Contains(label, StringComparison.OrdinalIgnoreCase) })
            {
                var found = all.Where(i => ok(text(i))).ToList();
                if (found.Count > 0) return found;
            }
            return new List<T>();
        }

        // LABEL [@N]: the Nth button showing LABEL (default the first).
        static (string Label, int N) LabelArg(string[] a, string usage)
        {
            string label = string.Join(" ", a);
            int at = label.LastIndexOf(" @", StringComparison.Ordinal), n = 1;
            if (at > 0 && int.TryParse(label.Substring(at + 2), out n)) label = label.Substring(0, at);
            if (label.Length == 0 || n < 1) throw Usage(usage);
            return (label, n);
        }

        // Where a finger presses for a text: the middle of the smallest panel box under it (the button it is printed on).
        static Vector2 PressPoint(Transform root, Vector3 p)
        {
            var box = Boxes(root).Where(b => Inside(p, b)).OrderBy(b => b.s.x * b.s.y).FirstOrDefault();
            return box.s != Vector3.zero ? new Vector2(box.c.x, box.c.y) : new Vector2(p.x, p.y);
        }

        // The panel's flat boxes (centre and size in the root's space).
        static List<(Vector3 c, Vector3 s)> Boxes(Transform root) => root == null ? new List<(Vector3, Vector3)>()
            : root.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "fg_box").Select(r => (root.InverseTransformPoint(r.transform.position),
                Vector3.Scale(r.transform.lossyScale, new Vector3(1f / root.lossyScale.x, 1f / root.lossyScale.y, 1f / root.lossyScale.z)))).ToList();

        static bool Inside(Vector3 p, (Vector3 c, Vector3 s) b) => Math.Abs(p.x - b.c.x) <= b.s.x / 2f && Math.Abs(p.y - b.c.y) <= b.s.y / 2f;

        // The pointer finger (the hand farther from the menu) waits 20 cm in front of the button through the menu's settle time,
        // comes through the approach zone (local z -0.04) onto the face (z 0) and stays 0.27 s, longer than any dwell. The
        // button is looked up again every frame (the menu may be redrawn); the press is known by its haptic pulse.
        static void Touch(string[] a)
        {
            var (label, n) = LabelArg(a, "touch LABEL [@N]");
            Transform root = MenuRoot() ?? throw new InvalidOperationException("the hand menu is not open");
            if (Matches(MenuTexts(), t => t.Text, label).Count < n) throw new InvalidOperationException("the hand menu shows no \"" + label + "\"" + (n > 1 ? " @" + n : ""));
            Hand hand = new[] { Player.LeftHand, Player.RightHand }.OrderByDescending(h => (h.transform.position - root.position).sqrMagnitude).First();
            Animator anim = me.GetComponentsInChildren<Animator>().First();
            bool left = hand == Player.LeftHand;
            Transform mid = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate);
            Transform tip = anim.GetBoneTransform(left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal);
            Action Finger(float z) => () =>
            {
                root = MenuRoot();
                var found = Matches(MenuTexts(), t => t.Text, label);
                if (root == null || found.Count < n) return;
                Vector2 xy = PressPoint(root, found[n - 1].At);
                Vector3 p = root.TransformPoint(new Vector3(xy.x, xy.y, z)), fwd = root.rotation * Vector3.forward;
                mid.position = p - fwd * 0.045f;
                tip.position = p - fwd * 0.02f;
            };
            var haptics = hand.Controller.Haptics;
            int before = haptics.Count;
            for (int i = 0; i < 17; i++) Frame(Finger(-0.2f));
            Frame(Finger(-0.04f));
            for (int i = 0; i < 8; i++) Frame(Finger(0f));
            mid.localPosition = new Vector3(0f, 0f, 0.08f);
            tip.localPosition = new Vector3(0f, 0f, 0.025f);
            Say("touched \"" + label + "\"" + (haptics.Skip(before).Any(h => h.amplitude >= 0.7f) ? "" : ": no press felt (nothing fired, or Haptics is off)"));
        }

        // ---- the PC overlay: what OnGUI drew in the last frame
        static List<GUI.Drawn> Drawn() { lock (GUI.Record) return GUI.Record.ToList(); }

        static GUI.Drawn? ButtonUnder(List<GUI.Drawn> drawn, GUI.Drawn label)
        {
            var mid = new Vector2(label.Rect.x + label.Rect.width / 2f, label.Rect.y + label.Rect.height / 2f);
            return drawn.Where(d => d.Kind == "Button" && d.Rect.Contains(mid)).OrderBy(d => d.Rect.width * d.Rect.height).Cast<GUI.Drawn?>().FirstOrDefault();
        }

        // The mouse goes over the button under the label, the click event comes in the next frame; one more frame runs its action.
        static void Click(string[] a)
        {
            var (label, n) = LabelArg(a, "click LABEL [@N]");
            var drawn = Drawn();
            var found = Matches(drawn.Where(d => d.Kind == "Label" && ButtonUnder(drawn, d) != null), d => d.Text, label);
            if (found.Count < n) throw new InvalidOperationException(drawn.Count == 0 ? "the overlay is closed" : "the overlay shows no button \"" + label + "\"");
            Rect r = ButtonUnder(drawn, found[n - 1]).Value.Rect;
            var p = new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
            Frame(() => { Event.current.mousePosition = p; GUI.PendingClick = p; });
            RunFrames(1, 30f);
            Say("clicked \"" + label + "\"");
        }

        // ---- thunderstore VERSION|down: the package API on 127.0.0.1 answers that latest version (down: 503), and FG_THUNDERSTORE
        // points the mod at it. "thunderstore wait [SECONDS]" waits (real time) for the mod's request, then runs one frame.
        static HttpListener store;
        static string storeVersion;
        static readonly List<string> storeLog = new List<string>();

        static void Thunderstore(string[] a)
        {
            if (a.Length == 0) throw Usage("thunderstore VERSION|down | thunderstore wait [SECONDS]");
            if (a[0] == "wait")
            {
                var until = DateTime.UtcNow.AddSeconds(a.Length > 1 ? Num(a, 1, "thunderstore wait [SECONDS]") : 5);
                while (DateTime.UtcNow < until) { lock (storeLog) if (storeLog.Count > 0) break; Thread.Sleep(20); }
                Thread.Sleep(300);
                lock (storeLog) { storeLog.ForEach(Console.WriteLine); if (storeLog.Count == 0) Say("no request reached the stand-in Thunderstore"); storeLog.Clear(); }
                RunFrames(1, 30f);
                return;
            }
            storeVersion = a[0];
            if (store == null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                store = new HttpListener();
                store.Prefixes.Add("http://127.0.0.1:" + port + "/");
                store.Start();
                Environment.SetEnvironmentVariable("FG_THUNDERSTORE", "http://127.0.0.1:" + port);
                new Thread(Serve) { IsBackground = true }.Start();
            }
            Say("stand-in Thunderstore at " + Environment.GetEnvironmentVariable("FG_THUNDERSTORE") + " (FG_THUNDERSTORE) answers " + storeVersion);
        }

        static void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx = store.GetContext();
                string path = ctx.Request.Url.AbsolutePath, v = storeVersion;
                bool api = path.StartsWith("/api/experimental/package/") && path.Count(ch => ch == '/') == 6;
                ctx.Response.StatusCode = !api ? 404 : v == "down" ? 503 : 200;
                byte[] body = Encoding.UTF8.GetBytes(ctx.Response.StatusCode != 200 ? "" : JsonSerializer.Serialize(new { latest = new { version_number = v } }));
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
                lock (storeLog) storeLog.Add("[Thunderstore] GET " + path + " (" + ctx.Request.UserAgent + ") -> " + ctx.Response.StatusCode + (api && v != "down" ? " latest " + v : ""));
            }
        }
    }
}
