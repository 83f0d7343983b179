/*
 * Loads a fixed set of embedded plug-in assemblies from the parent's "modules" folder, creates
 * each one's Mod subclass, and injects a scoped helper, the parent's monitor and the parent's
 * manifest before calling Entry. Each plug-in's helper is a DispatchProxy that redirects its
 * directory, config, data and content paths into "modules/<Key>", reports its legacy ID, and
 * serves its own i18n files. The registry proxy answers IsLoaded and GetApi for sibling plug-ins
 * from the host's loaded table, and sends every other request to the real registry. Test-suite
 * calls find, by reflection, the loaded API that lists the suite ID, and any load failure makes
 * them throw. LoadAll must run before any suite call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using StardewModdingAPI;
using StardewValley;
using DalroVel.Modules;
using DalroVel.Shared;

namespace Pathoschild.Stardew.Automate.Hosting;

/// <summary>Loads the legacy automation plug-ins as children behind the parent's hosted-mod manifests.</summary>
internal sealed class HostedAutomationModules
{
    /// <summary>
    /// Array order is load order. A plug-in that looks up a sibling through the registry proxy
    /// during Entry finds it only if that sibling is listed earlier, because Loaded is filled only
    /// after Entry returns.
    /// </summary>
    private static readonly HostedModuleDefinition[] Definitions =
    {
        new("RotatableHoppers", "RotatableHoppers.dll", "Lanlarex.RotatableHoppers"),
        new("UpgradedKegs", "UpgradedKegs.dll", "KegAuthor.UpgradedKegs")
    };

    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly IManifest ParentManifest;
    /// <summary>
    /// Loaded, Apis and Failures are all keyed by definition Key, case-insensitively. Apis holds
    /// only modules whose GetApi returned non-null, and Failures holds one base-exception message
    /// per key.
    /// </summary>
    private readonly Dictionary<string, Mod> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> Apis = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> Failures = new(StringComparer.OrdinalIgnoreCase);

    internal HostedAutomationModules(IModHelper helper, IMonitor monitor, IManifest parentManifest)
    {
        Helper = helper;
        Monitor = monitor;
        ParentManifest = parentManifest;
    }

    internal void LoadAll()
    {
        // Lets dependencies of a plug-in assembly be found by simple name plus ".dll" anywhere
        // under "modules". The handler is added again on every LoadAll call.
        AssemblyLoadContext.Default.Resolving += ResolveComponentAssembly;
        foreach (HostedModuleDefinition definition in Definitions)
            Load(definition);
    }

    internal IReadOnlyList<string> GetTestSuiteIds()
    {
        // Merges the suite IDs of every API and removes duplicates with a case-sensitive ordinal
        // comparison. An API without a public GetTestSuiteIds contributes nothing.
        return Apis.Values.SelectMany(GetSuiteIds).Distinct(StringComparer.Ordinal).ToArray();
    }

    internal IReadOnlyList<string> GetTestDependencies(string suiteId)
    {
        // The method name doubles as the reflection target, so the API must expose a public
        // instance GetTestDependencies(string) that returns IReadOnlyList<string>.
        return InvokeReadOnlyList(suiteId, nameof(GetTestDependencies));
    }

    internal IDictionary<string, string> Invoke(string suiteId, string method)
    {
        object api = ResolveSuiteApi(suiteId);
        // The method is looked up by name and called with the suite ID as its only argument. A
        // missing method, a null result or a result that isn't IDictionary<string, string> all
        // throw MissingMethodException.
        return api.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public)?.Invoke(api, new object[] { suiteId }) as IDictionary<string, string>
            ?? throw new MissingMethodException(api.GetType().FullName, method);
    }

    internal void InvokeVoid(string suiteId, string method)
    {
        object api = ResolveSuiteApi(suiteId);
        // If the API has no public method of that name, nothing is called. Any return value is
        // discarded.
        api.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public)?.Invoke(api, new object[] { suiteId });
    }

    private IReadOnlyList<string> InvokeReadOnlyList(string suiteId, string method)
    {
        object api = ResolveSuiteApi(suiteId);
        return api.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public)?.Invoke(api, new object[] { suiteId }) as IReadOnlyList<string>
            ?? throw new MissingMethodException(api.GetType().FullName, method);
    }

    private object ResolveSuiteApi(string suiteId)
    {
        // A single failed component blocks every suite lookup, even for suites owned by components
        // that did load. The message joins "key: message" pairs with "; ".
        if (Failures.Count > 0)
            throw new InvalidOperationException("Hosted automation component load failed: " + string.Join("; ", Failures.Select(pair => pair.Key + ": " + pair.Value)));
        // Picks the first API, in Apis enumeration order, whose suite list contains the ID under
        // an ordinal comparison. If two APIs claim the same ID, the earlier one wins.
        return Apis.Values.FirstOrDefault(api => GetSuiteIds(api).Contains(suiteId, StringComparer.Ordinal))
            ?? throw new InvalidOperationException($"No hosted WelraRix component exposes the '{suiteId}' test suite.");
    }

    private static IReadOnlyList<string> GetSuiteIds(object api)
    {
        // Called with no arguments. A missing method, or a result of any other type, yields an
        // empty list instead of an error.
        return api.GetType().GetMethod(nameof(GetTestSuiteIds), BindingFlags.Instance | BindingFlags.Public)?.Invoke(api, null) as IReadOnlyList<string>
            ?? Array.Empty<string>();
    }

    private void Load(HostedModuleDefinition definition)
    {
        try
        {
            // For example, the path becomes <parent folder>/modules/UpgradedKegs/UpgradedKegs.dll.
            Assembly assembly = PackageFiles.LoadAssembly(Path.Combine(Helper.DirectoryPath, "modules", definition.Key, definition.Assembly));
            // Single requires exactly one concrete Mod subclass. Zero or several throw, and the
            // catch below records that as this key's failure.
            Mod module = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type)))!;
            // Creating the helper proxy also migrates the legacy config, so the copied file
            // already exists when the plug-in's Entry first reads its config.
            SetModProperty(module, nameof(Mod.Helper), ModuleHelperProxy.Create(Helper, definition.Key, definition.LegacyId, ParentManifest, ResolveHostedModule));
            SetModProperty(module, nameof(Mod.Monitor), Monitor);
            SetModProperty(module, nameof(Mod.ModManifest), ParentManifest);
            module.Entry(module.Helper);
            // Registration happens only after Entry succeeds. An exception at any earlier step
            // leaves the key out of both Loaded and Apis.
            Loaded[definition.Key] = module;
            object? api = module.GetApi();
            if (api != null)
                Apis[definition.Key] = api;
            Monitor.Log($"Loaded {definition.Key} as a WelraRix component.", LogLevel.Trace);
        }
        catch (Exception exception)
        {
            // GetBaseException keeps the innermost message, for example the error thrown inside
            // Entry rather than a reflection wrapper around it.
            Failures[definition.Key] = exception.GetBaseException().Message;
            Monitor.Log($"Couldn't load WelraRix component {definition.Key}: {exception}", LogLevel.Error);
        }
    }

    private Mod? ResolveHostedModule(string legacyId)
    {
        // Returns null for IDs not hosted here and for hosted plug-ins not yet or never loaded.
        // That null lets the registry proxy fall through to the real registry.
        HostedModuleDefinition? definition = Definitions.FirstOrDefault(item => item.LegacyId.Equals(legacyId, StringComparison.OrdinalIgnoreCase));
        return definition != null && Loaded.TryGetValue(definition.Key, out Mod? module) ? module : null;
    }

    private Assembly? ResolveComponentAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        // Takes the first file whose name matches, searching every subfolder. Returning null
        // leaves resolution to other handlers or to the normal load failure.
        string? assemblyPath = PackageFiles.EnumerateFiles(Path.Combine(Helper.DirectoryPath, "modules"), name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
        return assemblyPath == null ? null : PackageFiles.LoadAssembly(assemblyPath);
    }

    private static void SetModProperty(Mod module, string name, object value)
    {
        // Writes through the public property's setter on Mod. The null-forgiving operator assumes
        // each named property exists.
        typeof(Mod).GetProperty(name)!.SetValue(module, value);
    }
}

/// <summary>Describes an embedded legacy automation mod and its original config/global namespace.</summary>
internal sealed record HostedModuleDefinition(string Key, string Assembly, string LegacyId);

/// <summary>Presents hosted legacy plug-ins as independently configurable child mods.</summary>
internal class ModuleHelperProxy : DispatchProxy
{
    /// <summary>
    /// These fields are set once by Create. A proxy created any other way has them all null.
    /// </summary>
    private IModHelper Inner = null!;
    private string Key = null!;
    private string Root = null!;
    private IModContentHelper Content = null!;
    private IDataHelper Data = null!;
    private ITranslationHelper Translations = null!;
    private IModRegistry Registry = null!;

    /// <summary>Creates a module-scoped proxy around the parent mod's helper.</summary>
    public static IModHelper Create(IModHelper inner, string key, string legacyId, IManifest parentManifest, Func<string, Mod?> resolveModule)
    {
        // Runs before the proxy exists, so the plug-in's first ReadConfig already sees the copied
        // file.
        MigrateLegacyConfig(inner, key, legacyId);
        IModHelper result = Create<IModHelper, ModuleHelperProxy>();
        // DispatchProxy.Create returns a generated type that derives from ModuleHelperProxy.
        // Casting through object reaches its private fields.
        var proxy = (ModuleHelperProxy)(object)result;
        proxy.Inner = inner;
        proxy.Key = key;
        // Root is the absolute folder the plug-in sees as DirectoryPath. Content and data use the
        // relative prefix "modules/<key>", which the parent's helpers resolve.
        proxy.Root = Path.Combine(inner.DirectoryPath, "modules", key);
        proxy.Content = ModuleContentProxy.Create(inner.ModContent, "modules/" + key, legacyId);
        proxy.Data = ModuleDataProxy.Create(inner.Data, "modules/" + key);
        proxy.Translations = new ModuleTranslationHelper(inner, key, legacyId);
        proxy.Registry = ModuleRegistryProxy.Create(inner.ModRegistry, legacyId, parentManifest, key, resolveModule);
        return result;
    }

    /// <summary>Copies a user's existing pre-aggregation module config into its new child-mod folder once.</summary>
    private static void MigrateLegacyConfig(IModHelper helper, string key, string legacyId)
    {
        string destination = Path.Combine(helper.DirectoryPath, "modules", key);
        string marker = Path.Combine(destination, ".legacy-config-migrated");
        // The marker makes migration one-shot per module. Once it exists, no sibling folder is
        // scanned again.
        if (File.Exists(marker))
            return;

        try
        {
            // Scans the sibling folders of the parent mod's folder, looking for a standalone
            // install of the legacy plug-in.
            string? mods = Directory.GetParent(helper.DirectoryPath)?.FullName;
            if (mods != null)

            foreach (string directory in Directory.EnumerateDirectories(mods))
            {
                if (string.Equals(directory, helper.DirectoryPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                string manifestPath = Path.Combine(directory, "manifest.json");
                string configPath = Path.Combine(directory, "config.json");
                if (!File.Exists(manifestPath) || !File.Exists(configPath))
                    continue;

                using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // The UniqueID property is matched case-insensitively, and its value is then
                // compared with legacyId, also case-insensitively.
                string? id = manifest.RootElement.EnumerateObject().FirstOrDefault(property => property.Name.Equals("UniqueID", StringComparison.OrdinalIgnoreCase)).Value.GetString();
                if (!string.Equals(id, legacyId, StringComparison.OrdinalIgnoreCase))
                    continue;

                Directory.CreateDirectory(destination);
                // Overwrites any config already in the module folder. Only the first matching
                // folder is copied, because of the break.
                File.Copy(configPath, Path.Combine(destination, "config.json"), true);
                break;
            }

            // The marker is written whether or not a match was found, so later launches skip the
            // scan. An exception before this point leaves no marker, and the scan is retried next
            // launch.
            Directory.CreateDirectory(destination);
            File.WriteAllText(marker, "2.0\n");
        }
        catch
        {
            // A migration failure should never prevent the module from starting.
        }
    }

    /// <summary>Applies the scoped proxy to every helper method and property used by the plug-ins.</summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod == null)
            throw new MissingMethodException();

        // Property getters are intercepted by accessor name. Every member not listed is forwarded
        // unchanged to the parent's helper.
        return targetMethod.Name switch
        {
            "get_DirectoryPath" => Root,
            "get_ModContent" => Content,
            "get_Data" => Data,
            "get_Translation" => Translations,
            "get_ModRegistry" => Registry,
            "ReadConfig" => ReadConfig(targetMethod),
            "WriteConfig" => WriteConfig(targetMethod, args![0]!),
            _ => targetMethod.Invoke(Inner, args)
        };
    }

    private object ReadConfig(MethodInfo method)
    {
        // ReadConfig<T> is generic, so T is read from the intercepted method's generic argument.
        Type configType = method.GetGenericArguments()[0];
        // Reads "modules/<Key>/config.json" through the parent's data helper. When that returns
        // null, a default T is built with its parameterless constructor and is not written back.
        return typeof(IDataHelper).GetMethod(nameof(IDataHelper.ReadJsonFile))!
            .MakeGenericMethod(configType)
            .Invoke(Inner.Data, new object[] { "modules/" + Key + "/config.json" }) ?? Activator.CreateInstance(configType)!;
    }

    private object? WriteConfig(MethodInfo method, object value)
    {
        // Writes where ReadConfig reads: "modules/<Key>/config.json" relative to the parent folder.
        typeof(IDataHelper).GetMethod(nameof(IDataHelper.WriteJsonFile))!
            .MakeGenericMethod(method.GetGenericArguments()[0])
            .Invoke(Inner.Data, new[] { "modules/" + Key + "/config.json", value });
        // WriteConfig<T> returns void, so the proxy returns null.
        return null;
    }
}

/// <summary>Maps a legacy plug-in's data paths into its child-mod folder.</summary>
internal class ModuleDataProxy : DispatchProxy
{
    private IDataHelper Inner = null!;
    private string Prefix = null!;

    /// <summary>Creates the data helper proxy.</summary>
    public static IDataHelper Create(IDataHelper inner, string prefix)
    {
        IDataHelper result = Create<IDataHelper, ModuleDataProxy>();
        var proxy = (ModuleDataProxy)(object)result;
        proxy.Inner = inner;
        // Trimming the trailing slash keeps joined paths to a single separator.
        proxy.Prefix = prefix.TrimEnd('/');
        return result;
    }

    /// <summary>Prefixes data paths without changing the caller's type signatures.</summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod == null)
            throw new MissingMethodException();
        // Only ReadJsonFile and WriteJsonFile paths are rewritten, for example "data/x.json"
        // becomes "modules/UpgradedKegs/data/x.json". Other methods with a string first argument
        // pass through unchanged. The args array is edited in place before forwarding.
        if (args != null && args.Length > 0 && args[0] is string path && targetMethod.Name is "ReadJsonFile" or "WriteJsonFile")
            args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}

/// <summary>Reports a hosted plug-in's legacy UniqueID while forwarding integration calls normally.</summary>
internal class ModuleRegistryProxy : DispatchProxy
{
    private IModRegistry Inner = null!;
    private Func<string, Mod?> Resolve = null!;
    private string Id = null!;
    private IManifest ParentManifest = null!;
    private string ModuleKey = null!;

    /// <summary>Creates the mod registry proxy.</summary>
    public static IModRegistry Create(IModRegistry inner, string id, IManifest parentManifest, string moduleKey, Func<string, Mod?> resolve)
    {
        IModRegistry result = Create<IModRegistry, ModuleRegistryProxy>();
        var proxy = (ModuleRegistryProxy)(object)result;
        proxy.Inner = inner;
        proxy.Id = id;
        proxy.ParentManifest = parentManifest;
        proxy.ModuleKey = moduleKey;
        proxy.Resolve = resolve;
        return result;
    }

    /// <summary>Intercepts the small registry surface used by legacy plug-ins.</summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod == null)
            throw new MissingMethodException();
        // Reports the plug-in's legacy ID instead of the parent's.
        if (targetMethod.Name == "get_ModID")
            return Id;
        // Any call whose first argument is a string is treated as a possible mod ID and checked
        // against the hosted plug-ins.
        if (args != null && args.Length > 0 && args[0] is string requestedId)
        {
            Mod? hostedModule = Resolve(requestedId);
            // IsLoaded is true for a loaded hosted sibling. Otherwise the call goes to the real
            // registry.
            if (targetMethod.Name == nameof(IModRegistry.IsLoaded) && hostedModule != null)
                return true;
            if (targetMethod.Name == nameof(IModRegistry.GetApi) && hostedModule != null)
            {
                object? api = hostedModule.GetApi();
                // The non-generic GetApi returns the raw API object. The generic GetApi<T> returns
                // it only if it already implements T; otherwise it returns null.
                if (!targetMethod.IsGenericMethod)
                    return api;
                Type requested = targetMethod.GetGenericArguments()[0];
                return api != null && requested.IsInstanceOfType(api) ? api : null;
            }
        }

        object? result = targetMethod.Invoke(Inner, args);
        // For a generic GetApi request with the "spacechase0.GenericModConfigMenu" ID and a
        // non-null result, the result is passed to HostedModuleGmcmProxy.Wrap with the requested
        // interface, the parent manifest and the module key. The wrapped object is returned
        // instead.
        if (result != null && targetMethod.Name == nameof(IModRegistry.GetApi) && targetMethod.IsGenericMethod && args != null && args.Length > 0
            && args[0] is string moduleRequest && moduleRequest.Equals("spacechase0.GenericModConfigMenu", StringComparison.OrdinalIgnoreCase))
        {
            return HostedModuleGmcmProxy.Wrap(result, targetMethod.GetGenericArguments()[0], ParentManifest, ModuleKey);
        }

        return result;
    }
}

/// <summary>Maps a legacy plug-in's content paths into its child-mod folder.</summary>
internal class ModuleContentProxy : DispatchProxy
{
    private IModContentHelper Inner = null!;
    private string Prefix = null!;
    private string Id = null!;

    /// <summary>Creates the content helper proxy.</summary>
    public static IModContentHelper Create(IModContentHelper inner, string prefix, string id)
    {
        IModContentHelper result = Create<IModContentHelper, ModuleContentProxy>();
        var proxy = (ModuleContentProxy)(object)result;
        proxy.Inner = inner;
        proxy.Prefix = prefix.TrimEnd('/');
        proxy.Id = id;
        return result;
    }

    /// <summary>Prefixes the first argument when it is a source asset path.</summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod == null)
            throw new MissingMethodException();
        if (targetMethod.Name == "get_ModID")
            return Id;
        // Unlike the data proxy, this prefixes the first argument of every method when it is a
        // string. For example, "assets/x.png" becomes "modules/RotatableHoppers/assets/x.png".
        if (args != null && args.Length > 0 && args[0] is string path)
            args[0] = Prefix + "/" + path.TrimStart('/', '\\');
        return targetMethod.Invoke(Inner, args);
    }
}

/// <summary>Reads a hosted plug-in's embedded localization while forwarding game string formatting.</summary>
internal sealed class ModuleTranslationHelper : ITranslationHelper
{
    /// <summary>
    /// Looks up Translation's non-public (string, string, string) constructor once. Make passes
    /// locale, key and text, in that order.
    /// </summary>
    private static readonly System.Reflection.ConstructorInfo TranslationConstructor = typeof(Translation)
        .GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(string) }, null)!;

    /// <summary>
    /// Fallback supplies only Locale and LocaleEnum. Texts never come from the parent's own
    /// translations.
    /// </summary>
    private readonly ITranslationHelper Fallback;
    /// <summary>
    /// Maps a locale name (the file name without its extension) to key/text pairs. Both levels
    /// compare case-insensitively.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> Locales = new(StringComparer.OrdinalIgnoreCase);
    public string ModID { get; }
    public string Locale => Fallback.Locale;
    public LocalizedContentManager.LanguageCode LocaleEnum => Fallback.LocaleEnum;

    public ModuleTranslationHelper(IModHelper helper, string key, string legacyId)
    {
        Fallback = helper.Translation;
        ModID = legacyId;
        string root = Path.Combine(helper.DirectoryPath, "modules", key, "i18n");
        // Without an i18n folder, no locales load, so every key resolves to null text.
        if (!PackageFiles.DirectoryExists(root))
            return;

        foreach (string file in PackageFiles.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // Only top-level .json files are read, so "default.json" becomes the "default"
                // locale. A file that fails to parse is skipped alone.
                Dictionary<string, string>? dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(PackageFiles.ReadAllText(file), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (dictionary != null)
                    Locales[Path.GetFileNameWithoutExtension(file)] = new(dictionary, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Bad optional localization files must not disable the plug-in.
            }
        }
    }

    public bool ContainsKey(string key) => Resolve(key) != null;

    /// <summary>
    /// Lists keys from every loaded locale, not just the current one.
    /// </summary>
    public IEnumerable<string> GetKeys() => Locales.Values.SelectMany(pairs => pairs.Keys).Distinct(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<Translation> GetTranslations() => GetKeys().Select(key => Get(key));

    /// <summary>
    /// A missing key passes null text to the Translation.
    /// </summary>
    public Translation Get(string key) => Make(key, Resolve(key));

    public Translation Get(string key, object? tokens) => Get(key).Tokens(tokens);

    public IDictionary<string, Translation> GetInAllLocales(string key, bool withFallback = false)
    {
        var result = new Dictionary<string, Translation>(StringComparer.OrdinalIgnoreCase);
        // When withFallback is false, only locales that define the key are returned. When it is
        // true, every locale is returned, and gaps are filled by Resolve, meaning the
        // current-locale or default text, not a chain specific to each locale.
        foreach (var (locale, pairs) in Locales)
        {
            pairs.TryGetValue(key, out string? value);
            if (value != null || withFallback)
                result[locale] = Make(key, value ?? Resolve(key));
        }
        return result;
    }

    private string? Resolve(string key)
    {
        // Tries the current locale first, then "default". For example, with locale "fr" and the
        // key missing from fr.json, the value in default.json is used.
        if (Locales.TryGetValue(Locale, out var pairs) && pairs.TryGetValue(key, out string? value))
            return value;
        return Locales.TryGetValue("default", out var fallback) && fallback.TryGetValue(key, out value) ? value : null;
    }

    private Translation Make(string key, string? text)
    {
        return (Translation)TranslationConstructor.Invoke(new object?[] { Locale, key, text });
    }
}
