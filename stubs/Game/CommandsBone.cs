// The example host (not the game): BoneMenu as the player sees and uses it. "bone PATH [= VALUE]", "show bone [PATH]".
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;

namespace Game
{
    static partial class Host
    {
        static void AddBoneCommands()
        {
            Commands["bone"] = UseBone;
            Shows["bone"] = a => PrintBone(a.Length == 0 ? null : FindBone(string.Join(" ", a)), Page.Root, "");
        }

        // Bool elements toggle (or take = on|off), float and string elements take = VALUE, functions run, pages print.
        static void UseBone(string[] a)
        {
            string path = string.Join(" ", a), value = null;
            int eq = path.IndexOf('=');
            if (eq >= 0) { value = path.Substring(eq + 1).Trim(); path = path.Substring(0, eq); }
            if (path.Trim().Length == 0) throw Usage("bone PATH [= VALUE]");
            Element e = FindBone(path);
            switch (e)
            {
                case FunctionElement f: f.Callback?.Invoke(); break;
                case BoolElement b:
                    b.Value = value == null ? !b.Value : value.ToLowerInvariant() switch
                    {
                        "on" or "true" or "1" => true,
                        "off" or "false" or "0" => false,
                        _ => throw Usage("bone PATH [= on|off]")
                    };
                    b.Callback?.Invoke(b.Value);
                    break;
                case FloatElement fl:
                    if (value == null || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) throw Usage("bone PATH = NUMBER");
                    // A typed number is clamped to Min..Max but not put on a step of Increment,
                    // though in BoneMenu the player can only move a float by Increment.
                    fl.Value = Math.Clamp(v, fl.Min, fl.Max);
                    fl.Callback?.Invoke(fl.Value);
                    break;
                case StringElement s:
                    s.Value = value ?? throw Usage("bone PATH = TEXT");
                    s.Callback?.Invoke(s.Value);
                    break;
            }
            PrintBone(e, null, "");
        }

        // Walks the names from the root; a name may itself hold a '/', so the longest name that fits is taken.
        static Element FindBone(string path)
        {
            Page page = Page.Root;
            Element found = null;
            string rest = Norm(path).Trim('/', ' ');
            while (rest.Length > 0)
            {
                if (found != null) page = (found as PageLinkElement)?.Page ?? throw new ArgumentException(found.Name + " is not a page");
                found = page.Elements.Where(e => rest.Equals(Norm(e.Name), StringComparison.OrdinalIgnoreCase)
                        || rest.StartsWith(Norm(e.Name) + "/", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.Name.Length).FirstOrDefault()
                    ?? throw new ArgumentException("no \"" + rest + "\" on page " + page.Name);
                rest = rest.Substring(Norm(found.Name).Length).Trim('/', ' ');
            }
            return found;
        }

        static string Norm(string s) => Regex.Replace(Regex.Replace(s, @"\s+", " "), " ?/ ?", "/").Trim();

        // One line per element, a page's elements indented below it.
        static void PrintBone(Element e, Page page, string indent)
        {
            if (e != null)
            {
                string f(float x) => x.ToString("0.###", CultureInfo.InvariantCulture);
                Console.WriteLine("[BoneMenu] " + indent + e switch
                {
                    PageLinkElement p => p.Name + "/",
                    BoolElement b => b.Name + ": " + (b.Value ? "on" : "off"),
                    FloatElement fl => fl.Name + ": " + f(fl.Value) + " [" + f(fl.Min) + ".." + f(fl.Max) + " step " + f(fl.Increment) + "]",
                    StringElement s => s.Name + ": \"" + s.Value + "\"",
                    _ => e.Name + " ()"
                });
                page = (e as PageLinkElement)?.Page;
                indent += "  ";
            }
            if (page != null) foreach (var child in page.Elements) PrintBone(child, null, indent);
        }
    }
}
