// Stand-in for MelonLoader, the mod loader: the mod base class and the assembly attributes that
// name it, the console logger, and preferences kept as TOML in UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Built from the process's working directory, whereas MelonLoader uses the game's root
        /// folder.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public Harmony HarmonyInstance { get; }
        protected MelonMod() { HarmonyInstance = new Harmony(GetType().FullName); }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    /// <summary>Names the mod's entry class, which the loader creates.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// The arguments are dropped and no game check happens, unlike MelonLoader, which loads the
        /// mod only when the developer and game name match.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes only to the console, with no mod name or timestamp, unlike MelonLoader, which
        /// also writes its log file.
        /// </summary>
        public static void Msg(string s) { Console.WriteLine("[Msg] " + s); }
        public static void Warning(string s) { Console.WriteLine("[Warning] " + s); }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new Dictionary<string, MelonPreferences_Category>();
        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string id)
        {
            if (!categories.TryGetValue(id, out var c)) categories[id] = c = new MelonPreferences_Category(id);
            return c;
        }

        internal static TomlValue Saved(string category, string key)
        {
            if (!File.Exists(FilePath)) return null;
            TomlDocument doc = TomlParser.ParseFile(FilePath);
            return doc.TryGetValue(category, out var t) && t is TomlTable table && table.TryGetValue(key, out var v) ? v : null;
        }

        public static void Save()
        {
            TomlDocument doc = TomlDocument.CreateEmpty();
            foreach (var c in categories.Values)
            {
                var table = new TomlTable();
                foreach (var e in c.Entries) table.PutValue(e.Identifier, e.ToToml());
                doc.PutValue(c.Identifier, table);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string id) { Identifier = id; }

        /// <summary>Takes the saved value when the file holds one, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var e = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(x => x.Identifier == identifier);
            if (e == null) Entries.Add(e = new MelonPreferences_Entry<T>(identifier));
            TomlValue saved = MelonPreferences.Saved(Identifier, identifier);
            e.Value = saved != null ? TomletMain.To<T>(saved) : default_value;
            return e;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; }
        protected MelonPreferences_Entry(string id) { Identifier = id; }
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value;
        internal MelonPreferences_Entry(string id) : base(id) { }
        internal override TomlValue ToToml() { return TomletMain.ValueFrom(typeof(T), Value); }
    }
}
