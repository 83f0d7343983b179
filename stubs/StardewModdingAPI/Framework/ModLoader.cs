// Stand-in for the mod loader's core: loads the mods, hooks into the game, raises events, runs console commands and assets.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace StardewModdingAPI.Framework
{
    /// <summary>Loads every mod in a Mods folder into the running game and drives its events. Program.Main uses it with a window; tests use it headless.</summary>
    public sealed class ModLoader
    {
        /// <summary>Where every log line goes.</summary>
        public static Action<string> Output = Console.WriteLine;

        private static readonly List<string> SearchDirs = new();
        private readonly string ModsDir;
        private readonly Dictionary<string, (string Doc, Action<string, string[]> Callback, IMonitor Monitor)> Commands = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentQueue<string> PendingCommands = new();
        private readonly HashSet<string> RequestedAssets = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<GameLocation, LocationState>? World;
        private HashSet<long> Peers = new();
        private bool Launched;
        private uint Ticks;

        internal readonly EventHub Events = new();
        internal readonly Dictionary<string, ModInfo> Mods = new(StringComparer.OrdinalIgnoreCase);
        internal readonly IMonitor Monitor = new Monitor("SMAPI", "SMAPI");
        internal readonly InputHelper Input;

        /// <summary>The registry as the loader sees it.</summary>
        public IModRegistry Registry { get; }

        /// <summary>Buttons treated as held down by Input.IsDown (besides the real keyboard and mouse when a window exists).</summary>
        public HashSet<SButton> HeldButtons { get; } = new();

        /// <summary>What the quit command does (Program: close the window).</summary>
        public Action? Quit { get; set; }

        /// <summary>Whether the quit command ran.</summary>
        public bool QuitRequested { get; private set; }

        internal ModLoader(string modsDir)
        {
            ModsDir = Path.GetFullPath(modsDir);
            Input = new InputHelper(this);
            Registry = new ModRegistry(this, "SMAPI");
            lock (SearchDirs)
            {
                if (SearchDirs.Count == 0)
                    AssemblyLoadContext.Default.Resolving += ResolveFromMods;
                SearchDirs.Insert(0, ModsDir);
            }
            AddCommand("help", "Lists every console command with its documentation. Usage: help [command]", (_, args) => Help(args), Monitor);
            AddCommand("quit", "Exits the game.", (_, _) => { QuitRequested = true; Monitor.Log("Quitting.", LogLevel.Info); Quit?.Invoke(); }, Monitor);
            AddCommand("player_add", "Adds an item to the player's backpack. Usage: player_add <qualified item id> [count]", (_, args) => PlayerAdd(args), Monitor);
        }

        /// <summary>Headless start for tests: a new save, every mod loaded, GameLaunched, SaveLoaded and DayStarted raised.</summary>
        public static ModLoader Start(string modsDir)
        {
            var loader = new ModLoader(modsDir);
            loader.InstallHooks();
            Game1.CreateNewSave();
            loader.Launch();
            return loader;
        }

        /// <summary>One game tick without a window: the game's logic, then the loader's tick.</summary>
        public void Tick()
        {
            Game1.activeClickableMenu?.update(new GameTime());
            Game1.TickWorld();
            OnUpdateTicked();
        }

        /// <summary>Raises ButtonPressed as the game would for a press on that tile; returns whether a mod suppressed it.</summary>
        public bool PressButton(SButton button, Vector2 tile)
        {
            Vector2 pixels = Game1.GlobalToLocal(Game1.viewport, tile * Game1.tileSize + new Vector2(Game1.tileSize / 2));
            return RaiseButtonPressed(button, new Cursor(tile, tile, pixels));
        }

        /// <summary>Runs a console command line now (call it on the game loop).</summary>
        public void RunCommand(string line)
        {
            string[] parts = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToArray();
            if (parts.Length == 0)
                return;
            if (!Commands.TryGetValue(parts[0], out var command))
            {
                Monitor.Log($"Unknown command '{parts[0]}'. Type 'help' for a list of commands.", LogLevel.Error);
                return;
            }
            try
            {
                command.Callback(parts[0], parts[1..]);
            }
            catch (Exception ex)
            {
                command.Monitor.Log($"The '{parts[0]}' command failed:\n{ex}", LogLevel.Error);
            }
        }

        /// <summary>Queues a command line read from another thread; it runs on the next tick.</summary>
        public void EnqueueCommand(string line) => PendingCommands.Enqueue(line);

        internal void AddCommand(string name, string documentation, Action<string, string[]> callback, IMonitor monitor)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsWhiteSpace))
                throw new ArgumentException($"Invalid command name '{name}'.", nameof(name));
            if (!Commands.TryAdd(name, (documentation, callback, monitor)))
                throw new ArgumentException($"A command named '{name}' already exists.", nameof(name));
        }

        /// <summary>Connects the loader to the game's hooks.</summary>
        internal void InstallHooks()
        {
            GameHooks.Initialized = Launch;
            GameHooks.InputPressed = input => Launched && RaiseButtonPressed(ToButton(input), new Cursor(input.Tile, input.Tile, input.ScreenPixels));
            GameHooks.UpdateTicked = OnUpdateTicked;
            GameHooks.DayStarted = () => { if (Launched) Events.DayStarted.Raise(new()); };
            GameHooks.RenderedWorld = batch => { if (Launched) Events.RenderedWorld.Raise(new(batch)); };
            GameHooks.RenderedActiveMenu = batch => { if (Launched) Events.RenderedActiveMenu.Raise(new(batch)); };
            GameHooks.MenuChanged = (oldMenu, newMenu) => { if (Launched) Events.MenuChanged.Raise(new(oldMenu, newMenu)); };
            GameHooks.AssetRequested = OnAssetRequested;
        }

        /// <summary>Loads the mods and raises the start events (the game's Initialized hook, or Start).</summary>
        internal void Launch()
        {
            Context.IsWorldReady = false;
            Context.IsMainPlayer = true;
            LoadMods();
            foreach (string asset in RequestedAssets.ToArray())
                Game1.InvalidateAsset(asset);
            Events.GameLaunched.Raise(new());
            Context.IsWorldReady = true;
            Events.SaveLoaded.Raise(new());
            World = Game1.AllLocations().ToDictionary<GameLocation, GameLocation, LocationState>(location => location, LocationState.Of, ReferenceEqualityComparer.Instance);
            Peers = Game1.otherFarmers.Keys.ToHashSet();
            Launched = true;
            Events.DayStarted.Raise(new());
        }

        private void LoadMods()
        {
            if (!Directory.Exists(ModsDir))
                Monitor.Log($"There's no Mods folder at {ModsDir}.", LogLevel.Warn);
            else
                foreach (string folder in Directory.GetDirectories(ModsDir).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    string path = Path.Combine(folder, "manifest.json");
                    if (!File.Exists(path))
                        continue;
                    try
                    {
                        Manifest manifest = Manifest.Read(path);
                        if (manifest.UniqueID == "" || (manifest.ContentPackFor == null && manifest.EntryDll == ""))
                            throw new InvalidDataException("the manifest needs a UniqueID and an EntryDll or ContentPackFor.");
                        if (!Mods.TryAdd(manifest.UniqueID, new ModInfo(manifest, folder, manifest.ContentPackFor != null)))
                            throw new InvalidDataException($"another mod already has the ID {manifest.UniqueID}.");
                    }
                    catch (Exception ex)
                    {
                        Monitor.Log($"Skipped {Path.GetFileName(folder)}: {ex.Message}", LogLevel.Error);
                    }
                }

            // Mods run in folder order, but after the mods they list as dependencies.
            var pending = Mods.Values.Where(mod => !mod.IsContentPack).ToList();
            var loaded = new List<ModInfo>();
            while (pending.Count > 0)
            {
                // When no pending mod is free of pending dependencies, as with a cycle, this stub
                // loads the first pending mod anyway, and a dependency that isn't installed at all
                // never blocks loading; SMAPI instead skips mods whose required dependencies are
                // missing or circular.
                ModInfo next = pending.FirstOrDefault(mod => ((Manifest)mod.Manifest).Dependencies.All(dep => !pending.Any(other => other != mod && other.Manifest.UniqueID.Equals(dep, StringComparison.OrdinalIgnoreCase)))) ?? pending[0];
                pending.Remove(next);
                if (LoadMod(next))
                    loaded.Add(next);
                else
                    Mods.Remove(next.Manifest.UniqueID);
            }
            foreach (ModInfo info in loaded)
            {
                try
                {
                    info.Api = info.Mod!.GetApi();
                }
                catch (Exception ex)
                {
                    info.Mod!.Monitor.Log($"Failed to get the mod's API:\n{ex}", LogLevel.Error);
                }
            }

            Monitor.Log($"Loaded {loaded.Count} mods:", LogLevel.Info);
            foreach (ModInfo info in loaded)
                Monitor.Log($"   {info.Manifest.Name} {info.Manifest.Version} by {info.Manifest.Author} | {info.Manifest.Description}", LogLevel.Info);
            foreach (ModInfo pack in Mods.Values.Where(mod => mod.IsContentPack))
                Monitor.Log($"   {pack.Manifest.Name} {pack.Manifest.Version} (content pack for {((Manifest)pack.Manifest).ContentPackFor})", LogLevel.Info);
        }

        private bool LoadMod(ModInfo info)
        {
            IManifest manifest = info.Manifest;
            try
            {
                Assembly assembly = LoadAssembly(Path.Combine(info.DirectoryPath, manifest.EntryDll));
                Type[] entries = assembly.GetTypes().Where(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type)).ToArray();
                if (entries.Length != 1)
                    throw new InvalidOperationException($"{manifest.EntryDll} has {entries.Length} Mod subclasses; it needs exactly one.");
                var mod = (Mod)Activator.CreateInstance(entries[0])!;
                var monitor = new Monitor(manifest.Name, manifest.UniqueID);
                mod.Monitor = monitor;
                mod.ModManifest = manifest;
                mod.Helper = new ModHelper(info, this, monitor);
                info.Mod = mod;
                mod.Entry(mod.Helper);
                return true;
            }
            catch (Exception ex)
            {
                Exception cause = ex is ReflectionTypeLoadException load ? load.LoaderExceptions.FirstOrDefault(e => e != null) ?? ex : ex;
                Monitor.Log($"{manifest.Name} couldn't be loaded:\n{cause}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>Loads a mod DLL into the default context, or returns the already-loaded assembly of that name.</summary>
        private static Assembly LoadAssembly(string path)
        {
            string? name = AssemblyName.GetAssemblyName(path).Name;
            return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
        }

        private static Assembly? ResolveFromMods(AssemblyLoadContext context, AssemblyName name)
        {
            string[] dirs;
            lock (SearchDirs)
                dirs = SearchDirs.ToArray();
            foreach (string dir in dirs.Where(Directory.Exists))
                if (Directory.EnumerateFiles(dir, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault() is string file)
                    return context.LoadFromAssemblyPath(file);
            return null;
        }

        /// <summary>After each game tick: queued console commands, world-change events, then UpdateTicked.</summary>
        private void OnUpdateTicked()
        {
            if (!Launched)
                return;
            Ticks++;
            while (PendingCommands.TryDequeue(out string? line))
                RunCommand(line);
            CheckWorld();
            Events.UpdateTicked.Raise(new(Ticks));
        }

        private bool RaiseButtonPressed(SButton button, ICursorPosition cursor)
        {
            Input.Suppressed.Clear();
            Events.ButtonPressed.Raise(new(button, cursor));
            return Input.Suppressed.Contains(button);
        }

        private static SButton ToButton(GameInput input) => input.Key is Keys key ? (SButton)(int)key : input.MouseButton switch
        {
            1 => SButton.MouseLeft,
            2 => SButton.MouseRight,
            3 => SButton.MouseMiddle,
            _ => SButton.None
        };

        /// <summary>Delivers a mod message to the named mods of the named online players; only this process's player has mods here.</summary>
        internal void SendMessage(string fromModID, string json, string messageType, string[]? modIDs, long[]? playerIDs)
        {
            long self = Game1.player.UniqueMultiplayerID;
            foreach (long player in Game1.getOnlineFarmers().Select(farmer => farmer.UniqueMultiplayerID).Distinct())
            {
                if (playerIDs != null && !playerIDs.Contains(player))
                    continue;
                // Other players only get a trace log line in this stub, while SMAPI sends the
                // message over the network to remote players who have SMAPI installed.
                if (player != self)
                {
                    Monitor.Log($"{fromModID} sent '{messageType}' to player {player}, who has no mods in this process.", LogLevel.Trace);
                    continue;
                }
                Events.ModMessageReceived.Raise(new(messageType, fromModID, self, json),
                    monitor => modIDs == null || (monitor is Monitor m && modIDs.Contains(m.ModID, StringComparer.OrdinalIgnoreCase)));
            }
        }

        /// <summary>The game's data for an asset after every mod's loads and edits.</summary>
        private object? OnAssetRequested(string name, object? data)
        {
            name = AssetName.Normalize(name);
            RequestedAssets.Add(name);
            if (!Events.AssetRequested.HasHandlers)
                return data;
            var args = new AssetRequestedEventArgs(new AssetName(name), data?.GetType() ?? typeof(object));
            Events.AssetRequested.Raise(args);
            if (args.Loads.Count > 0)
            {
                var load = args.Loads.OrderByDescending(entry => entry.Priority).First();
                try
                {
                    data = load.Load();
                }
                catch (Exception ex)
                {
                    (load.Monitor ?? Monitor).Log($"Failed to load asset '{name}':\n{ex}", LogLevel.Error);
                }
            }
            if (data == null)
                return null;
            var asset = new AssetData(args.Name, data);
            foreach (var edit in args.Edits.OrderBy(entry => entry.Priority))
            {
                try
                {
                    edit.Apply(asset);
                }
                catch (Exception ex)
                {
                    (edit.Monitor ?? Monitor).Log($"Failed to edit asset '{name}':\n{ex}", LogLevel.Error);
                }
            }
            return asset.Data;
        }

        private void Help(string[] args)
        {
            if (args.Length > 0)
            {
                Monitor.Log(Commands.TryGetValue(args[0], out var command) ? $"{args[0]}: {command.Doc}" : $"There's no command '{args[0]}'.", LogLevel.Info);
                return;
            }
            Monitor.Log("Commands:\n" + string.Join("\n", Commands.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => $"   {pair.Key}: {pair.Value.Doc}")), LogLevel.Info);
        }

        private void PlayerAdd(string[] args)
        {
            if (args.Length == 0)
            {
                Monitor.Log("Usage: player_add <qualified item id> [count]", LogLevel.Error);
                return;
            }
            int count = args.Length > 1 && int.TryParse(args[1], out int parsed) && parsed > 0 ? parsed : 1;
            Item item = ItemRegistry.Create(args[0], count);
            Item? leftover = Game1.player.addItemToInventory(item);
            int added = count - (leftover?.Stack ?? 0);
            Monitor.Log(added > 0 ? $"Added {added} {item.Name} [{item.QualifiedItemId}] to the backpack." : "The backpack is full.", added > 0 ? LogLevel.Info : LogLevel.Warn);
        }

        /// <summary>Compares the world with the last tick and raises the World and PeerConnected events.</summary>
        private void CheckWorld()
        {
            if (World == null)
                return;
            List<GameLocation> locations = Game1.AllLocations().ToList();
            var added = locations.Where(location => !World.ContainsKey(location)).ToArray();
            var removed = World.Keys.Where(location => !locations.Contains(location)).ToArray();
            foreach (GameLocation location in removed)
                World.Remove(location);
            if (added.Length + removed.Length > 0)
                Events.LocationListChanged.Raise(new(added, removed));
            foreach (GameLocation location in locations)
            {
                LocationState now = LocationState.Of(location);
                if (!World.TryGetValue(location, out LocationState? old))
                {
                    World[location] = now;
                    continue;
                }
                World[location] = now;
                var (newBuildings, oldBuildings) = (now.Buildings.Except(old.Buildings).ToArray(), old.Buildings.Except(now.Buildings).ToArray());
                if (newBuildings.Length + oldBuildings.Length > 0)
                    Events.BuildingListChanged.Raise(new(location, newBuildings, oldBuildings));
                if (Diff(old.Objects, now.Objects) is { } objects)
                    Events.ObjectListChanged.Raise(new(location, objects.Added, objects.Removed));
                if (Diff(old.Features, now.Features) is { } features)
                    Events.TerrainFeatureListChanged.Raise(new(location, features.Added, features.Removed));
            }
            foreach (long id in Game1.otherFarmers.Keys.Where(id => !Peers.Contains(id)).ToArray())
                Events.PeerConnected.Raise(new(new Peer(id)));
            // Players who left are dropped from the set without any event here, whereas SMAPI
            // raises PeerDisconnected for them.
            Peers = Game1.otherFarmers.Keys.ToHashSet();
        }

        private static (KeyValuePair<Vector2, T>[] Added, KeyValuePair<Vector2, T>[] Removed)? Diff<T>(Dictionary<Vector2, T> old, Dictionary<Vector2, T> now) where T : class
        {
            var added = now.Where(pair => !old.TryGetValue(pair.Key, out T? value) || !ReferenceEquals(value, pair.Value)).ToArray();
            var removed = old.Where(pair => !now.TryGetValue(pair.Key, out T? value) || !ReferenceEquals(value, pair.Value)).ToArray();
            return added.Length + removed.Length > 0 ? (added, removed) : null;
        }

        private sealed record LocationState(Dictionary<Vector2, SObject> Objects, Dictionary<Vector2, TerrainFeature> Features, Building[] Buildings)
        {
            public static LocationState Of(GameLocation location) => new(
                location.objects.Pairs.ToDictionary(pair => pair.Key, pair => pair.Value),
                location.terrainFeatures.Pairs.ToDictionary(pair => pair.Key, pair => pair.Value),
                location.buildings.ToArray());
        }

        private sealed record Peer(long PlayerID) : IMultiplayerPeer
        {
            /// <summary>
            /// Every peer reports that it isn't the host in this stub, while SMAPI's peer reports
            /// whether that player actually hosts the game.
            /// </summary>
            public bool IsHost => false;
        }

        private sealed record Cursor(Vector2 Tile, Vector2 GrabTile, Vector2 ScreenPixels) : ICursorPosition
        {
            /// <summary>
            /// Returns the raw pixel position unchanged in this stub, while SMAPI adjusts it for
            /// the UI scale.
            /// </summary>
            public Vector2 GetScaledScreenPixels() => ScreenPixels;
        }
    }

    /// <summary>Keyboard and mouse state for mods, and suppression of the current button press.</summary>
    internal sealed class InputHelper(ModLoader loader) : IInputHelper
    {
        internal readonly HashSet<SButton> Suppressed = new();

        public bool IsDown(SButton button)
        {
            if (loader.HeldButtons.Contains(button))
                return true;
            if (Game1.graphics == null)
                return false;
            MouseState mouse = Mouse.GetState();
            // Controller buttons always fall to the final arm and read as up in this stub, while
            // SMAPI also checks gamepad state.
            return button switch
            {
                SButton.MouseLeft => mouse.LeftButton == ButtonState.Pressed,
                SButton.MouseRight => mouse.RightButton == ButtonState.Pressed,
                SButton.MouseMiddle => mouse.MiddleButton == ButtonState.Pressed,
                < SButton.MouseLeft => Keyboard.GetState().IsKeyDown((Keys)(int)button),
                _ => false
            };
        }

        public bool IsSuppressed(SButton button) => Suppressed.Contains(button);

        public void Suppress(SButton button) => Suppressed.Add(button);
    }

    /// <summary>An asset name with '/' separators, compared case-insensitively.</summary>
    internal sealed class AssetName(string name) : IAssetName
    {
        public string Name { get; } = Normalize(name);
        /// <summary>
        /// Always the full name in this stub, while SMAPI's BaseName drops a locale suffix, so a
        /// name ending in .fr-FR has a base name without it.
        /// </summary>
        public string BaseName => Name;
        public static string Normalize(string name) => name.Replace('\\', '/').Trim().Trim('/');
        public bool IsEquivalentTo(string assetName) => string.Equals(Name, Normalize(assetName), StringComparison.OrdinalIgnoreCase);
        public bool StartsWith(string prefix) => Name.StartsWith(Normalize(prefix), StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Name;
    }

    internal sealed class AssetData(IAssetName name, object data) : IAssetData
    {
        public IAssetName Name { get; } = name;
        public object Data { get; private set; } = data;
        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull => new DictionaryData<TKey, TValue>((IDictionary<TKey, TValue>)Data);
        public void ReplaceWith(object value) => Data = value ?? throw new ArgumentNullException(nameof(value));

        private sealed record DictionaryData<TKey, TValue>(IDictionary<TKey, TValue> Data) : IAssetDataForDictionary<TKey, TValue>;
    }
}
