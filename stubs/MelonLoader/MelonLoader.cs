// Stand-in for MelonLoader: mod loading and its calls, loggers, scene events, and preferences kept in
// UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            // The version, author and download link are dropped here, while MelonLoader keeps them
            // on the attribute as Version, Author and DownloadLink.
            SystemType = type; Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            readonly string _name;
            public Instance(string name) => _name = name;
            /// <summary>
            /// Lines go to the console only, with no timestamp, colour or log file, unlike
            /// MelonLoader's logger.
            /// </summary>
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public delegate void LemonAction<T1, T2>(T1 a, T2 b);

    public sealed class MelonEvent<T1, T2>
    {
        readonly List<LemonAction<T1, T2>> _calls = new();
        public void Subscribe(LemonAction<T1, T2> action) => _calls.Add(action);
        internal void Invoke(T1 a, T2 b) { foreach (var c in _calls.ToArray()) c(a, b); }
    }

    public static class MelonEvents
    {
        // build index and scene name
        public static readonly MelonEvent<int, string> OnSceneWasLoaded = new();
    }

    // What MelonLoader does with the mods: load each assembly that carries a MelonInfo, then call them.
    internal static class MelonHost
    {
        static readonly List<MelonMod> Mods = new();

        public static void LoadFrom(string folder)
        {
            // Mods come from every DLL beside the runner, in file-name order, rather than from
            // MelonLoader's Mods folder.
            foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
            {
                MelonInfoAttribute info;
                try { info = Assembly.LoadFrom(file).GetCustomAttribute<MelonInfoAttribute>(); }
                catch (Exception) { continue; }
                if (info == null) continue;
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                Mods.Add(mod);
                mod.OnInitializeMelon();
            }
        }

        public static void Update() { foreach (var m in Mods) Call(m, m.OnUpdate); }
        public static void LateUpdate() { foreach (var m in Mods) Call(m, m.OnLateUpdate); }

        static void Call(MelonMod m, Action a)
        {
            try { a(); }
            catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> Categories = new();
        static Dictionary<string, string> _saved;

        static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>
        /// display_name is ignored in this stub, while MelonLoader keeps it as the category's
        /// DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var cat = GetCategory(identifier);
            if (cat == null) Categories.Add(cat = new MelonPreferences_Category(identifier));
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
            => Categories.FirstOrDefault(c => c.Identifier == identifier);

        // The value the file holds for [category] key, or null.
        internal static string Saved(string category, string key)
        {
            // The file is read once, on first use, as [section] headers and key = value lines,
            // with the raw text after the first = kept as the value, rather than through the TOML
            // reading MelonLoader uses.
            if (_saved == null)
            {
                _saved = new();
                string section = "";
                if (File.Exists(FilePath))
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        var line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                        else if (line.IndexOf('=') is var eq && eq > 0)
                            _saved[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                    }
            }
            return _saved.TryGetValue(category + "." + key, out var v) ? v : null;
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var c in Categories)
            {
                lines.Add($"[{c.Identifier}]");
                foreach (var e in c.Entries) lines.Add($"{e.Identifier} = {e.Text}");
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string id) => Identifier = id;
        public string Identifier { get; }

        /// <summary>
        /// display_name and description are ignored in this stub, while MelonLoader keeps them on
        /// the entry as DisplayName and Description.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> had) return had;
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            var saved = MelonPreferences.Saved(Identifier, identifier);
            if (saved != null) entry.Read(saved);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text => Value is string s ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : Value is bool b ? (b ? "true" : "false")
            : Convert.ToString(Value, CultureInfo.InvariantCulture);

        // A value the file can't give as a T leaves the default.
        internal void Read(string text)
        {
            try
            {
                if (typeof(T) == typeof(string))
                    text = text.Length >= 2 && text[0] == '"' ? text[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : text;
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// UserData is made under the current working directory on every read, unlike MelonLoader,
        /// where it sits in the game's own folder.
        /// </summary>
        public static string UserDataDirectory => System.IO.Directory.CreateDirectory("UserData").FullName;
    }
}
