// Stand-in for MelonLoader (not the real loader): melons, their registry, attributes and the UserData folder.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        static readonly List<MelonBase> registered = new List<MelonBase>();
        public static ReadOnlyCollection<MelonBase> RegisteredMelons => registered.AsReadOnly();

        public MelonInfoAttribute Info { get; private set; }
        public MelonAssembly MelonAssembly { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public Harmony HarmonyInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }

        public void Unregister(string reason = null, bool silent = false)
        {
            if (!registered.Remove(this)) return;
            HarmonyInstance.UnpatchAll(HarmonyInstance.Id);
            if (!silent) LoggerInstance.Msg("Unregistered" + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
        }

        // host side: what the loader does for each melon it creates (identity, logger, own Harmony id)
        public void Register(MelonInfoAttribute info, Assembly assembly)
        {
            Info = info;
            MelonAssembly = new MelonAssembly(assembly);
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new Harmony(info.Name);
            registered.Add(this);
        }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    }

    public class MelonAssembly
    {
        public Assembly Assembly { get; }
        public MelonAssembly(Assembly assembly) { Assembly = assembly; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// This stub builds the path from the current working directory and creates the folder on
        /// every read. MelonLoader's own path is the UserData folder under its base directory,
        /// which is the game's folder by default.
        /// </summary>
        public static string UserDataDirectory => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "UserData")).FullName;
    }
}
