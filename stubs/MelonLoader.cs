// Stands in for MelonLoader: the mod base class, its MelonInfo, its logger and its preferences kept as TOML in UserData/MelonPreferences.cfg.
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped, while MelonLoader's attribute keeps them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) => (SystemType, Name) = (type, name);

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger LoggerInstance { get; internal set; }

        public abstract void OnInitializeMelon();
        public abstract void OnUpdate();
        public abstract void OnLateUpdate();
        public abstract void OnSceneWasLoaded(int buildIndex, string sceneName);
        public abstract void OnDeinitializeMelon();
    }

    public class MelonLogger
    {
        internal string Name;

        public void Msg(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{Name}] {text}");

        public void Error(string text) => Msg($"[ERROR] {text}");
    }

    public static class MelonPreferences
    {
        private const string FilePath = "UserData/MelonPreferences.cfg";
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new();

        private static TomlDocument Load() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();

        /// <summary>
        /// Each call rereads the file and replaces any category under the same identifier, where
        /// MelonLoader returns the existing category.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            TomlDocument document = Load();
            TomlTable table = document.ContainsKey(identifier) ? document.GetSubTable(identifier) : new TomlTable();
            return _categories[identifier] = new MelonPreferences_Category(table);
        }

        public static void Save()
        {
            TomlDocument document = Load();
            foreach (var category in _categories)
                document.Entries[category.Key] = category.Value.Write();

            Directory.CreateDirectory("UserData");
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _table;
        private readonly Dictionary<string, Func<TomlValue>> _entries = new();

        internal MelonPreferences_Category(TomlTable table)
        {
            _table = table;
            _table.ForceNoInline = true;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T>();
            entry.Value = _table.TryGetValue(identifier, out TomlValue saved) ? TomletMain.To<T>(saved) : default_value;
            _entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
            return entry;
        }

        internal TomlTable Write()
        {
            foreach (var entry in _entries)
                _table.Entries[entry.Key] = entry.Value();
            return _table;
        }

        /// <summary>
        /// The printmsg argument is ignored, so nothing is logged, while MelonLoader logs a save
        /// message when it is true.
        /// </summary>
        public void SaveToFile(bool printmsg) => MelonPreferences.Save();
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
