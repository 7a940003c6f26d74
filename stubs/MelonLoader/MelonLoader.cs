// Stand-in for MelonLoader, the loader that runs the mod inside BONELAB: the mod base class with its hooks,
// the registration attribute, the console logger and preferences kept in a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The author argument is dropped in this stub; MelonLoader's attribute keeps it as Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    // The loader calls these: OnInitializeMelon once, OnUpdate each frame, OnFixedUpdate each physics step.
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes the bare text to the console; MelonLoader's logger adds a timestamp and the mod's
        /// name and also writes to the loader's log file.
        /// </summary>
        public static void Msg(string txt) => Console.WriteLine(txt);

        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);
    }

    // Kept in a file of "[Category]" lines, each followed by its "Key = value" lines (invariant culture).
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();
        private static readonly Dictionary<string, Dictionary<string, string>> _stored = new Dictionary<string, Dictionary<string, string>>();
        private static string _filePath = Path.Combine("UserData", "MelonPreferences.cfg");

        // The host's side: start over from the file, as a start of the game does.
        public static void Load(string filePath)
        {
            _filePath = filePath;
            _categories.Clear();
            _stored.Clear();
            if (!File.Exists(filePath))
            {
                return;
            }

            Dictionary<string, string> section = null;
            foreach (string line in File.ReadAllLines(filePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = Stored(line.Substring(1, line.Length - 2));
                }
                else if (section != null && equals > 0)
                {
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// display_name is ignored in this stub, as are display_name and description in
        /// CreateEntry; MelonLoader keeps them with the category and its entries.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            if (!_categories.TryGetValue(identifier, out MelonPreferences_Category category))
            {
                category = _categories[identifier] = new MelonPreferences_Category(identifier);
            }
            return category;
        }

        // Writes every entry, keeping what the file holds for entries not created in this run.
        public static void Save()
        {
            foreach (MelonPreferences_Category category in _categories.Values)
            {
                foreach (MelonPreferences_Entry entry in category.Entries.Values)
                {
                    // Values are written as Convert.ToString gives them, so a bool becomes True
                    // and a string goes unquoted; MelonLoader writes this file as TOML, with
                    // lowercase booleans and quoted strings.
                    Stored(category.Identifier)[entry.Identifier] = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                }
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            Directory.CreateDirectory(directory);
            File.WriteAllLines(_filePath, _stored.SelectMany(section =>
                new[] { "[" + section.Key + "]" }.Concat(section.Value.Select(pair => pair.Key + " = " + pair.Value)).Append("")));
        }

        internal static Dictionary<string, string> Stored(string category)
        {
            if (!_stored.TryGetValue(category, out Dictionary<string, string> section))
            {
                section = _stored[category] = new Dictionary<string, string>();
            }
            return section;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly Dictionary<string, MelonPreferences_Entry> Entries = new Dictionary<string, MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        // Takes the value stored in the file, if any; creating it again returns the entry already made.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (!Entries.TryGetValue(identifier, out MelonPreferences_Entry entry))
            {
                T value = MelonPreferences.Stored(Identifier).TryGetValue(identifier, out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : default_value;
                entry = Entries[identifier] = new MelonPreferences_Entry<T>(identifier, value);
            }
            return (MelonPreferences_Entry<T>)entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier)
        {
            Value = value;
        }

        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }
}
