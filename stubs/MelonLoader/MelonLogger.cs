// Stand-in for MelonLoader (not the real loader): MelonLogger, one "[Melon name] text" line per message on standard output.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public class Instance
        {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string txt) => Print(name, "", txt);
            public void Msg(ConsoleColor color, string txt) => Print(name, "", txt);
            public void Warning(string txt) => Print(name, "[WARNING] ", txt);
            public void Error(string txt) => Print(name, "[ERROR] ", txt);
        }

        // The static form names the melon whose assembly calls it, as the loader does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt)
        {
            Assembly caller = Assembly.GetCallingAssembly();
            Print(MelonBase.RegisteredMelons.FirstOrDefault(m => m.MelonAssembly?.Assembly == caller)?.Info.Name, "[WARNING] ", txt);
        }

        static void Print(string name, string mark, string txt) => Console.WriteLine((name == null ? "" : "[" + name + "] ") + mark + txt);
    }
}
