// Stand-in for MelonLoader 0.7: the mod base class, its logger, the preferences kept in
// UserData/MelonPreferences.cfg, the environment's folders and the MelonInfo attribute. The loader
// itself is in Loader.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author) =>
            (SystemType, Name, Version, Author) = (type, name, version, author);
    }

    public abstract class MelonBase
    {
        public static readonly List<MelonBase> RegisteredMelons = new();

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public abstract class MelonMod : MelonBase { }

    /// <summary>Prints "[time] [Mod name] text" to the console.</summary>
    public static class MelonLogger
    {
        public static void Msg(string text) => Print(null, text);
        /// <summary>
        /// Warning prints exactly as Msg does, and so do the Instance's Warning and Error.
        /// MelonLoader sets warnings and errors apart in colour.
        /// </summary>
        public static void Warning(string text) => Print(null, text);

        private static void Print(string name, string text) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] " + (name == null ? "" : $"[{name}] ") + text);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;

            public void Msg(string text) => Print(_name, text);
            public void Warning(string text) => Print(_name, text);
            public void Error(string text) => Print(_name, text);
        }
    }

    /// <summary>
    /// Categories of entries, read from UserData/MelonPreferences.cfg on first use and written back
    /// whenever an entry is created, so the file lists every setting for the user to edit.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, string> _saved;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name) =>
            GetCategory(identifier) ?? Add(new MelonPreferences_Category(identifier, display_name));

        public static MelonPreferences_Category GetCategory(string identifier) =>
            Categories.FirstOrDefault(c => c.Identifier == identifier);

        private static MelonPreferences_Category Add(MelonPreferences_Category c)
        {
            Categories.Add(c);
            return c;
        }

        /// <summary>The value the file holds for "category.entry", or null.</summary>
        internal static string Saved(string key)
        {
            // The file is read only as [section] headers and key = value lines; MelonLoader parses
            // it as TOML.
            if (_saved == null)
            {
                _saved = new Dictionary<string, string>();
                string section = "";
                if (File.Exists(FilePath))
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                        else if (eq > 0 && !line.StartsWith("#")) _saved[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"');
                    }
            }
            return _saved.TryGetValue(key, out var v) ? v : null;
        }

        internal static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            using var w = new StreamWriter(FilePath);
            foreach (var c in Categories)
            {
                w.WriteLine($"[{c.Identifier}]");
                foreach (var e in c.Entries)
                {
                    if (e.Description != null) w.WriteLine("# " + e.Description);
                    w.WriteLine($"{e.Identifier} = {e.Text}");
                }
                w.WriteLine();
            }
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        public string Identifier { get; }
        public string DisplayName { get; }

        internal MelonPreferences_Category(string identifier, string displayName) => (Identifier, DisplayName) = (identifier, displayName);

        /// <summary>Takes the file's value where it has one that reads as T, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            // display_name is dropped here; MelonLoader keeps it on the entry as DisplayName.
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            string saved = MelonPreferences.Saved(Identifier + "." + identifier);
            try { if (saved != null) e.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            Entries.Add(e);
            MelonPreferences.Save();
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text => Value switch
        {
            string s => $"\"{s}\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString(),
        };
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The root here is the process's working directory; MelonLoader gives the game's own
        /// folder.
        /// </summary>
        public static string GameRootDirectory { get; internal set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
