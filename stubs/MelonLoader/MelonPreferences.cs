// Stand-in for MelonLoader (not the real loader): MelonPreferences, kept in UserData/MelonPreferences.cfg as TOML (Tomlet).
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        static TomlDocument doc;

        static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // The file as last read or saved; unknown categories and keys in it are kept on save.
        internal static TomlDocument Doc => doc ??= File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            lock (categories)
            {
                var cat = categories.Find(c => c.Identifier == identifier);
                if (cat == null) categories.Add(cat = new MelonPreferences_Category(identifier));
                return cat;
            }
        }

        public static void Save()
        {
            lock (categories)
            {
                foreach (var cat in categories)
                {
                    TomlTable table = Doc.ContainsKey(cat.Identifier) ? Doc.GetSubTable(cat.Identifier) : new TomlTable();
                    table.ForceNoInline = true;
                    foreach (var e in cat.Entries)
                    {
                        TomlValue v = e.ToToml();
                        if (e.Description != null) v.Comments.PrecedingComment = e.Description;
                        table.PutValue(e.Identifier, v);
                    }
                    if (!Doc.ContainsKey(cat.Identifier)) Doc.PutValue(cat.Identifier, table);
                }
                File.WriteAllText(FilePath, Doc.SerializedValue);
            }
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>
        /// This stub ignores display_name, is_hidden, dont_save_default, validator and
        /// oldIdentifier. MelonLoader uses them, for example leaving an entry still at its default
        /// out of the saved file when dont_save_default is set.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null,
            bool is_hidden = false, bool dont_save_default = false, object validator = null, string oldIdentifier = null)
        {
            if (Entries.Exists(e => e.Identifier == identifier))
                throw new Exception("Calling CreateEntry for " + identifier + " when it already exists in " + Identifier);
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            // A value saved by an earlier run wins over the default.
            if (MelonPreferences.Doc.ContainsKey(Identifier) && MelonPreferences.Doc.GetSubTable(Identifier).TryGetValue(identifier, out TomlValue saved))
                try { entry.Value = TomletMain.To<T>(saved); } catch { }
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        // A float is written with its own digits (0.1, not 0.10000000149011612).
        internal override TomlValue ToToml() => Value is float f ? TomletMain.ValueFrom((double)(decimal)f) : TomletMain.ValueFrom(Value);
    }
}
