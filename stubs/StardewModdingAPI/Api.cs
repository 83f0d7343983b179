// Stand-in for the mod loader's public API: Mod, the helper interfaces, manifest, registry, logging and context.
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI
{
    /// <summary>What every mod exposes to the loader and to integrations.</summary>
    public interface IMod
    {
        IModHelper Helper { get; }
        IMonitor Monitor { get; }
        IManifest ModManifest { get; }
        void Entry(IModHelper helper);
        object? GetApi();
    }

    /// <summary>The base class of a mod's entry class; the loader sets the properties before calling Entry.</summary>
    public abstract class Mod : IMod
    {
        public IModHelper Helper { get; internal set; } = null!;
        public IMonitor Monitor { get; internal set; } = null!;
        public IManifest ModManifest { get; internal set; } = null!;
        public abstract void Entry(IModHelper helper);
        public virtual object? GetApi() => null;
    }

    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModEvents Events { get; }
        IModContentHelper ModContent { get; }
        IGameContentHelper GameContent { get; }
        IDataHelper Data { get; }
        ITranslationHelper Translation { get; }
        IModRegistry ModRegistry { get; }
        IMultiplayerHelper Multiplayer { get; }
        IInputHelper Input { get; }
        ICommandHelper ConsoleCommands { get; }
        TConfig ReadConfig<TConfig>() where TConfig : class, new();
        void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
    }

    public interface IModContentHelper
    {
        string ModID { get; }
        /// <summary>Loads a file from the mod folder: PNG as Texture2D, JSON as T.</summary>
        T Load<T>(string relativePath) where T : notnull;
    }

    public interface IGameContentHelper
    {
        T Load<T>(string assetName) where T : notnull;
        bool InvalidateCache(string assetName);
    }

    public interface IDataHelper
    {
        TModel? ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class;
    }

    public interface ITranslationHelper
    {
        string ModID { get; }
        string Locale { get; }
        LocalizedContentManager.LanguageCode LocaleEnum { get; }
        bool ContainsKey(string key);
        IEnumerable<string> GetKeys();
        IEnumerable<Translation> GetTranslations();
        Translation Get(string key);
        Translation Get(string key, object? tokens);
        IDictionary<string, Translation> GetInAllLocales(string key, bool withFallback = false);
    }

    public interface IMultiplayerHelper
    {
        void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null);
    }

    public interface IInputHelper
    {
        bool IsDown(SButton button);
        bool IsSuppressed(SButton button);
        void Suppress(SButton button);
    }

    public interface ICommandHelper
    {
        ICommandHelper Add(string name, string documentation, Action<string, string[]> callback);
    }

    public interface IModRegistry
    {
        string ModID { get; }
        bool IsLoaded(string uniqueID);
        IModInfo? Get(string uniqueID);
        IEnumerable<IModInfo> GetAll();
        object? GetApi(string uniqueID);
        TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class;
    }

    /// <summary>A loaded mod or content pack (the runtime class also has a public DirectoryPath).</summary>
    public interface IModInfo
    {
        IManifest Manifest { get; }
        bool IsContentPack { get; }
    }

    public interface ISemanticVersion
    {
        int MajorVersion { get; }
        int MinorVersion { get; }
        int PatchVersion { get; }
    }

    public interface IManifest
    {
        string UniqueID { get; }
        string Name { get; }
        string Author { get; }
        string Description { get; }
        ISemanticVersion Version { get; }
        string EntryDll { get; }
    }

    public interface IMonitor
    {
        void Log(string message, LogLevel level = LogLevel.Debug);
        void LogOnce(string message, LogLevel level = LogLevel.Debug);
    }

    public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

    /// <summary>The game's state as mods see it (set by the loader).</summary>
    public static class Context
    {
        public static bool IsWorldReady { get; internal set; }
        public static bool IsMainPlayer { get; internal set; }
        public static bool IsMultiplayer => IsWorldReady && Game1.otherFarmers != null && Game1.otherFarmers.Count > 0;
        /// <summary>
        /// Always 0 in this stub, unlike SMAPI, where it is the ID of the split-screen player whose
        /// code is running. Together with the single value PerScreen keeps, every screen shares one
        /// state here.
        /// </summary>
        public static int ScreenId => 0;
    }

    /// <summary>A translated text; converts to the text, or a visible placeholder when the key has none.</summary>
    public class Translation
    {
        private readonly string Locale;
        public string Key { get; }
        private readonly string? Text;

        internal Translation(string locale, string key, string? text)
        {
            Locale = locale;
            Key = key;
            Text = text;
        }

        public bool HasValue() => !string.IsNullOrEmpty(Text);

        public Translation Default(string? text) => HasValue() ? this : new Translation(Locale, Key, text);

        /// <summary>Fills {{name}} from a dictionary or an object's public properties and fields.</summary>
        public Translation Tokens(object? tokens)
        {
            if (tokens == null || Text == null)
                return this;
            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            if (tokens is IDictionary dictionary)
                foreach (DictionaryEntry entry in dictionary)
                    values[entry.Key.ToString()!] = entry.Value?.ToString();
            else
            {
                foreach (PropertyInfo property in tokens.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    if (property.GetIndexParameters().Length == 0)
                        values[property.Name] = property.GetValue(tokens)?.ToString();
                foreach (FieldInfo field in tokens.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    values[field.Name] = field.GetValue(tokens)?.ToString();
            }
            string text = Regex.Replace(Text, @"{{\s*([^}\s]+)\s*}}", match => values.TryGetValue(match.Groups[1].Value, out string? value) ? value ?? "" : match.Value);
            return new Translation(Locale, Key, text);
        }

        public override string ToString() => Text ?? $"(no translation:{Key})";

        public static implicit operator string(Translation translation) => translation?.ToString() ?? "";
    }
}

namespace StardewModdingAPI.Utilities
{
    /// <summary>A value kept per split-screen player; there is one screen here.</summary>
    public class PerScreen<T>
    {
        private readonly Func<T> Create;
        private bool HasValue;
        private T StoredValue = default!;

        public PerScreen() : this(() => default!) { }
        public PerScreen(Func<T> createNewState) => Create = createNewState;

        public T Value
        {
            get
            {
                if (!HasValue)
                {
                    StoredValue = Create();
                    HasValue = true;
                }
                return StoredValue;
            }
            set
            {
                StoredValue = value;
                HasValue = true;
            }
        }
    }
}

namespace StardewModdingAPI.Enums
{
    /// <summary>The game's skills (placeholder: nothing in these parts reads it).</summary>
    public enum SkillType { Farming, Fishing, Foraging, Mining, Combat, Luck }
}
