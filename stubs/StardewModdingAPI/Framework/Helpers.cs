// Stand-in for the mod loader's per-mod services: manifest, monitor, helper, data/content/translation helpers, registry and API proxies.
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StardewModdingAPI.Events;
using StardewValley;

namespace StardewModdingAPI.Framework
{
    internal sealed class SemanticVersion(string text) : ISemanticVersion
    {
        /// <summary>
        /// SMAPI throws a FormatException on a malformed version, but this stub never rejects one.
        /// Text after the first - or + is dropped, a part that isn't a number counts as 0, and
        /// missing parts are padded. So "2.x" reads as 2.0.0, and "1.6.9-beta" reads as 1.6.9 with
        /// no prerelease tag.
        /// </summary>
        private readonly int[] Parts = text.Split('-', '+')[0].Split('.').Select(part => int.TryParse(part, out int n) ? n : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        public int MajorVersion => Parts[0];
        public int MinorVersion => Parts[1];
        public int PatchVersion => Parts[2];
        public override string ToString() => text;
    }

    /// <summary>A mod's manifest.json.</summary>
    internal sealed class Manifest : IManifest
    {
        public string UniqueID { get; init; } = "";
        public string Name { get; init; } = "";
        public string Author { get; init; } = "";
        public string Description { get; init; } = "";
        public ISemanticVersion Version { get; init; } = new SemanticVersion("0.0.0");
        public string EntryDll { get; init; } = "";
        public string? ContentPackFor { get; init; }
        public string[] Dependencies { get; init; } = Array.Empty<string>();

        public static Manifest Read(string path)
        {
            JObject json = JObject.Parse(File.ReadAllText(path));
            string Text(string name) => json.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString() ?? "";
            // SMAPI refuses a mod whose manifest lacks a name or version. Here a missing Name
            // falls back to the UniqueID and a missing Version to 1.0.0. Dependencies keeps only
            // the IDs, without the minimum version and required flag SMAPI reads.
            return new Manifest
            {
                UniqueID = Text("UniqueID"),
                Name = Text("Name") is { Length: > 0 } name ? name : Text("UniqueID"),
                Author = Text("Author"),
                Description = Text("Description"),
                Version = new SemanticVersion(Text("Version") is { Length: > 0 } version ? version : "1.0.0"),
                EntryDll = Text("EntryDll"),
                ContentPackFor = (json.GetValue("ContentPackFor", StringComparison.OrdinalIgnoreCase) as JObject)?.GetValue("UniqueID", StringComparison.OrdinalIgnoreCase)?.ToString(),
                Dependencies = (json.GetValue("Dependencies", StringComparison.OrdinalIgnoreCase) as JArray)?.OfType<JObject>()
                    .Select(dep => dep.GetValue("UniqueID", StringComparison.OrdinalIgnoreCase)?.ToString() ?? "").ToArray() ?? Array.Empty<string>()
            };
        }

        public override string ToString() => UniqueID;
    }

    /// <summary>A loaded mod or content pack as the registry reports it.</summary>
    internal sealed class ModInfo(IManifest manifest, string directoryPath, bool isContentPack) : IModInfo
    {
        public IManifest Manifest { get; } = manifest;
        public bool IsContentPack { get; } = isContentPack;
        public string DirectoryPath { get; } = directoryPath;
        public Mod? Mod { get; set; }
        public object? Api { get; set; }
    }

    /// <summary>Writes `[HH:mm:ss LEVEL Source] message` lines through ModLoader.Output.</summary>
    internal sealed class Monitor(string source, string modID) : IMonitor
    {
        private readonly HashSet<string> Logged = new();
        public string ModID => modID;

        public void Log(string message, LogLevel level = LogLevel.Debug) => ModLoader.Output($"[{DateTime.Now:HH:mm:ss} {level.ToString().ToUpperInvariant()} {source}] {message}");

        public void LogOnce(string message, LogLevel level = LogLevel.Debug)
        {
            lock (Logged)
                if (!Logged.Add(level + ":" + message))
                    return;
            Log(message, level);
        }
    }

    internal sealed class ModHelper : IModHelper
    {
        private readonly ModInfo Info;

        public ModHelper(ModInfo info, ModLoader loader, IMonitor monitor)
        {
            Info = info;
            Events = new ModEvents(loader.Events, monitor);
            ModContent = new ModContentHelper(info);
            Data = new DataHelper(info.DirectoryPath);
            Translation = new TranslationHelper(info);
            ModRegistry = new ModRegistry(loader, info.Manifest.UniqueID);
            Multiplayer = new MultiplayerHelper(loader, info.Manifest.UniqueID);
            Input = loader.Input;
            ConsoleCommands = new CommandHelper(loader, monitor);
        }

        public string DirectoryPath => Info.DirectoryPath;
        public IModEvents Events { get; }
        public IModContentHelper ModContent { get; }
        public IGameContentHelper GameContent { get; } = new GameContentHelper();
        public IDataHelper Data { get; }
        public ITranslationHelper Translation { get; }
        public IModRegistry ModRegistry { get; }
        public IMultiplayerHelper Multiplayer { get; }
        public IInputHelper Input { get; }
        public ICommandHelper ConsoleCommands { get; }

        /// <summary>Reads config.json from the mod folder; a missing file is written with the defaults.</summary>
        public TConfig ReadConfig<TConfig>() where TConfig : class, new()
        {
            TConfig? config = Data.ReadJsonFile<TConfig>("config.json");
            // SMAPI writes config.json back after every read, filling in new fields with their
            // defaults. This stub writes only when the file is missing, so an existing file keeps
            // whatever fields it had.
            if (config == null)
                WriteConfig(config = new TConfig());
            return config;
        }

        public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new() => Data.WriteJsonFile("config.json", config);
    }

    /// <summary>JSON files relative to the mod folder.</summary>
    internal sealed class DataHelper(string root) : IDataHelper
    {
        public TModel? ReadJsonFile<TModel>(string path) where TModel : class
        {
            // SMAPI throws on an absolute path or one climbing out of the mod folder with "..";
            // this stub has no such check. Path.Combine with an absolute path returns that path
            // unchanged.
            string full = Path.Combine(root, path);
            return File.Exists(full) ? JsonConvert.DeserializeObject<TModel>(File.ReadAllText(full)) : null;
        }

        public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class
        {
            string full = Path.Combine(root, path);
            if (data == null)
            {
                File.Delete(full);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }

    /// <summary>Files from the mod folder: PNG as Texture2D (needs the game's graphics device), JSON as any model.</summary>
    internal sealed class ModContentHelper(ModInfo info) : IModContentHelper
    {
        private readonly Dictionary<string, object> Cache = new(StringComparer.OrdinalIgnoreCase);

        public string ModID => info.Manifest.UniqueID;

        public T Load<T>(string relativePath) where T : notnull
        {
            string full = Path.GetFullPath(Path.Combine(info.DirectoryPath, relativePath));
            if (Cache.TryGetValue(full, out object? cached) && cached is T hit)
                return hit;
            // SMAPI reports a missing file as a ContentLoadException, while this stub throws
            // FileNotFoundException, so a catch for the former won't see it.
            if (!File.Exists(full))
                throw new FileNotFoundException($"{ModID} has no file '{relativePath}'.", full);
            object result;
            // Only PNG as Texture2D, .json files, and plain text as string load in this stub.
            // SMAPI also loads maps and .xnb files, which throw NotSupportedException here.
            if (typeof(T) == typeof(Texture2D))
            {
                GraphicsDevice device = Game1.Device ?? throw new InvalidOperationException($"Can't load texture '{relativePath}': there is no graphics device (headless).");
                using FileStream stream = File.OpenRead(full);
                result = Texture2D.FromStream(device, stream, DefaultColorProcessors.PremultiplyAlpha);
            }
            else if (full.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                result = JsonConvert.DeserializeObject<T>(File.ReadAllText(full))!;
            else if (typeof(T) == typeof(string))
                result = File.ReadAllText(full);
            else
                throw new NotSupportedException($"Can't load '{relativePath}' as {typeof(T).Name}.");
            Cache[full] = result;
            return (T)result;
        }
    }

    /// <summary>The game's assets, as the game loads them (after every mod's loads and edits).</summary>
    internal sealed class GameContentHelper : IGameContentHelper
    {
        public T Load<T>(string assetName) where T : notnull => Game1.content.Load<T>(AssetName.Normalize(assetName));

        public bool InvalidateCache(string assetName)
        {
            Game1.InvalidateAsset(AssetName.Normalize(assetName));
            // Always true in this stub, unlike SMAPI, where the result says whether any cached
            // asset was actually invalidated.
            return true;
        }
    }

    /// <summary>i18n/&lt;locale&gt;.json with default.json behind it; the locale here is "" (English), so default.json only.</summary>
    internal sealed class TranslationHelper : ITranslationHelper
    {
        private readonly Dictionary<string, Dictionary<string, string>> Locales = new(StringComparer.OrdinalIgnoreCase);

        public TranslationHelper(ModInfo info)
        {
            ModID = info.Manifest.UniqueID;
            string folder = Path.Combine(info.DirectoryPath, "i18n");
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                    Locales[Path.GetFileNameWithoutExtension(file)] = new(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(), StringComparer.OrdinalIgnoreCase);
        }

        public string ModID { get; }
        public string Locale => "";
        public LocalizedContentManager.LanguageCode LocaleEnum => LocalizedContentManager.LanguageCode.en;

        private string? Find(string locale, string key) => Locales.TryGetValue(locale, out var pairs) && pairs.TryGetValue(key, out string? text) ? text : null;
        private string? Find(string key) => (Locale != "" ? Find(Locale, key) : null) ?? Find("default", key);

        public bool ContainsKey(string key) => Find(key) != null;
        public IEnumerable<string> GetKeys() => Locales.Values.SelectMany(pairs => pairs.Keys).Distinct(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<Translation> GetTranslations() => GetKeys().Select(key => Get(key));
        public Translation Get(string key) => new(Locale, key, Find(key));
        public Translation Get(string key, object? tokens) => Get(key).Tokens(tokens);

        public IDictionary<string, Translation> GetInAllLocales(string key, bool withFallback = false)
        {
            var result = new Dictionary<string, Translation>(StringComparer.OrdinalIgnoreCase);
            foreach (string locale in Locales.Keys)
                if ((Find(locale, key) ?? (withFallback ? Find(key) : null)) is string text)
                    result[locale == "default" ? "" : locale] = new(locale, key, text);
            return result;
        }
    }

    internal sealed class MultiplayerHelper(ModLoader loader, string modID) : IMultiplayerHelper
    {
        public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null)
            => loader.SendMessage(modID, JsonConvert.SerializeObject(message), messageType, modIDs, playerIDs);
    }

    internal sealed class CommandHelper(ModLoader loader, IMonitor monitor) : ICommandHelper
    {
        public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
        {
            loader.AddCommand(name, documentation, callback, monitor);
            return this;
        }
    }

    /// <summary>The registry as one mod sees it (ModID is that mod's ID).</summary>
    internal sealed class ModRegistry(ModLoader loader, string modID) : IModRegistry
    {
        public string ModID => modID;
        public bool IsLoaded(string uniqueID) => loader.Mods.ContainsKey(uniqueID);
        public IModInfo? Get(string uniqueID) => loader.Mods.GetValueOrDefault(uniqueID);
        public IEnumerable<IModInfo> GetAll() => loader.Mods.Values.ToArray();
        public object? GetApi(string uniqueID) => loader.Mods.GetValueOrDefault(uniqueID)?.Api;

        /// <summary>The API itself when it implements the interface, else a proxy mapping the interface onto its public methods.</summary>
        public TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class
        {
            object? api = GetApi(uniqueID);
            if (api is null or TInterface)
                return api as TInterface;
            if (!typeof(TInterface).IsInterface)
            {
                loader.Monitor.Log($"{modID} asked for {uniqueID}'s API as {typeof(TInterface).FullName}, which isn't an interface.", LogLevel.Error);
                return null;
            }
            return (TInterface)ApiProxy.Create(typeof(TInterface), api);
        }
    }

    /// <summary>Maps a mod's copy of an API interface onto another mod's API object by method name and parameter type names.</summary>
    public class ApiProxy : DispatchProxy
    {
        private object Target = null!;
        private readonly Dictionary<MethodInfo, MethodInfo?> Map = new();

        internal static object Create(Type interfaceType, object target)
        {
            object proxy = DispatchProxy.Create(interfaceType, typeof(ApiProxy));
            ((ApiProxy)proxy).Target = target;
            return proxy;
        }

        private static bool SameParameters(MethodInfo a, MethodInfo b)
        {
            ParameterInfo[] x = a.GetParameters(), y = b.GetParameters();
            return x.Length == y.Length && x.Zip(y).All(pair => pair.First.ParameterType.ToString() == pair.Second.ParameterType.ToString());
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod == null)
                throw new MissingMethodException();
            MethodInfo? method;
            lock (Map)
                if (!Map.TryGetValue(targetMethod, out method))
                    Map[targetMethod] = method = Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                        .FirstOrDefault(m => m.Name == targetMethod.Name && m.IsGenericMethodDefinition == targetMethod.IsGenericMethod
                            && m.GetGenericArguments().Length == targetMethod.GetGenericArguments().Length && SameParameters(m, targetMethod));
            if (method == null)
                throw new NotSupportedException($"The API {Target.GetType().FullName} has no public method matching {targetMethod}.");
            if (method.IsGenericMethodDefinition)
                method = method.MakeGenericMethod(targetMethod.GetGenericArguments());
            ParameterInfo[] parameters = method.GetParameters();
            object?[] values = args ?? Array.Empty<object?>();
            for (int i = 0; i < values.Length; i++)
                if (values[i] != null && parameters[i].ParameterType.IsEnum && !parameters[i].ParameterType.IsInstanceOfType(values[i]))
                    values[i] = Enum.ToObject(parameters[i].ParameterType, Convert.ToInt64(values[i]));
            object? result;
            try
            {
                result = method.Invoke(Target, values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            Type returnType = targetMethod.ReturnType;
            if (result == null || returnType == typeof(void) || returnType.IsInstanceOfType(result))
                return result;
            if (returnType.IsInterface)
                return Create(returnType, result);
            if (returnType.IsEnum)
                return Enum.ToObject(returnType, Convert.ToInt64(result));
            return result;
        }
    }
}
