// Stand-in for the mod loader's events: the containers on helper.Events, their argument types, priorities and asset requests.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Menus;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace StardewModdingAPI.Events
{
    /// <summary>The order handlers of one event run in: higher first.</summary>
    public enum EventPriority { Low = -1000, Normal = 0, High = 1000 }

    [AttributeUsage(AttributeTargets.Method)]
    public class EventPriorityAttribute(EventPriority priority) : Attribute
    {
        public EventPriority Priority { get; } = priority;
    }

    public enum AssetEditPriority { Early = -1000, Default = 0, Late = 1000 }
    public enum AssetLoadPriority { Low = -1000, Medium = 0, High = 1000, Exclusive = int.MaxValue }

    public interface IModEvents
    {
        GameLoopEvents GameLoop { get; }
        InputEvents Input { get; }
        MultiplayerEvents Multiplayer { get; }
        DisplayEvents Display { get; }
        WorldEvents World { get; }
        ContentEvents Content { get; }
    }

    /// <summary>Base of the event containers: each mod has its own, all feeding the loader's shared handler lists.</summary>
    public abstract class EventContainer
    {
        private protected readonly EventHub H;
        private protected readonly IMonitor M;
        private protected EventContainer(EventHub hub, IMonitor monitor) { H = hub; M = monitor; }
    }

    public sealed class GameLoopEvents : EventContainer
    {
        internal GameLoopEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<GameLaunchedEventArgs> GameLaunched { add => H.GameLaunched.Add(value, M); remove => H.GameLaunched.Remove(value); }
        public event EventHandler<SaveLoadedEventArgs> SaveLoaded { add => H.SaveLoaded.Add(value, M); remove => H.SaveLoaded.Remove(value); }
        public event EventHandler<DayStartedEventArgs> DayStarted { add => H.DayStarted.Add(value, M); remove => H.DayStarted.Remove(value); }
        public event EventHandler<UpdateTickedEventArgs> UpdateTicked { add => H.UpdateTicked.Add(value, M); remove => H.UpdateTicked.Remove(value); }
    }

    public sealed class InputEvents : EventContainer
    {
        internal InputEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed { add => H.ButtonPressed.Add(value, M); remove => H.ButtonPressed.Remove(value); }
    }

    public sealed class MultiplayerEvents : EventContainer
    {
        internal MultiplayerEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<ModMessageReceivedEventArgs> ModMessageReceived { add => H.ModMessageReceived.Add(value, M); remove => H.ModMessageReceived.Remove(value); }
        public event EventHandler<PeerConnectedEventArgs> PeerConnected { add => H.PeerConnected.Add(value, M); remove => H.PeerConnected.Remove(value); }
    }

    public sealed class DisplayEvents : EventContainer
    {
        internal DisplayEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<MenuChangedEventArgs> MenuChanged { add => H.MenuChanged.Add(value, M); remove => H.MenuChanged.Remove(value); }
        public event EventHandler<RenderedWorldEventArgs> RenderedWorld { add => H.RenderedWorld.Add(value, M); remove => H.RenderedWorld.Remove(value); }
        public event EventHandler<RenderedActiveMenuEventArgs> RenderedActiveMenu { add => H.RenderedActiveMenu.Add(value, M); remove => H.RenderedActiveMenu.Remove(value); }
    }

    public sealed class WorldEvents : EventContainer
    {
        internal WorldEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<ObjectListChangedEventArgs> ObjectListChanged { add => H.ObjectListChanged.Add(value, M); remove => H.ObjectListChanged.Remove(value); }
        public event EventHandler<TerrainFeatureListChangedEventArgs> TerrainFeatureListChanged { add => H.TerrainFeatureListChanged.Add(value, M); remove => H.TerrainFeatureListChanged.Remove(value); }
        public event EventHandler<LocationListChangedEventArgs> LocationListChanged { add => H.LocationListChanged.Add(value, M); remove => H.LocationListChanged.Remove(value); }
        public event EventHandler<BuildingListChangedEventArgs> BuildingListChanged { add => H.BuildingListChanged.Add(value, M); remove => H.BuildingListChanged.Remove(value); }
    }

    public sealed class ContentEvents : EventContainer
    {
        internal ContentEvents(EventHub h, IMonitor m) : base(h, m) { }
        public event EventHandler<AssetRequestedEventArgs> AssetRequested { add => H.AssetRequested.Add(value, M); remove => H.AssetRequested.Remove(value); }
    }

    public class GameLaunchedEventArgs : EventArgs { }
    public class SaveLoadedEventArgs : EventArgs { }
    public class DayStartedEventArgs : EventArgs { }

    public class UpdateTickedEventArgs(uint ticks) : EventArgs
    {
        public uint Ticks { get; } = ticks;
        public bool IsOneSecond => Ticks % 60 == 0;
        public bool IsMultipleOf(uint number) => Ticks % number == 0;
    }

    public class ButtonPressedEventArgs(SButton button, ICursorPosition cursor) : EventArgs
    {
        public SButton Button { get; } = button;
        public ICursorPosition Cursor { get; } = cursor;
    }

    /// <summary>A message another mod sent; the payload travels as JSON.</summary>
    public class ModMessageReceivedEventArgs(string type, string fromModID, long fromPlayerID, string json) : EventArgs
    {
        public string Type { get; } = type;
        public string FromModID { get; } = fromModID;
        public long FromPlayerID { get; } = fromPlayerID;
        public TModel ReadAs<TModel>() => JsonConvert.DeserializeObject<TModel>(json)!;
    }

    public interface IMultiplayerPeer
    {
        long PlayerID { get; }
        bool IsHost { get; }
    }

    public class PeerConnectedEventArgs(IMultiplayerPeer peer) : EventArgs
    {
        public IMultiplayerPeer Peer { get; } = peer;
    }

    public class MenuChangedEventArgs(IClickableMenu? oldMenu, IClickableMenu? newMenu) : EventArgs
    {
        public IClickableMenu? OldMenu { get; } = oldMenu;
        public IClickableMenu? NewMenu { get; } = newMenu;
    }

    public class RenderedWorldEventArgs(SpriteBatch spriteBatch) : EventArgs
    {
        public SpriteBatch SpriteBatch { get; } = spriteBatch;
    }

    public class RenderedActiveMenuEventArgs(SpriteBatch spriteBatch) : EventArgs
    {
        public SpriteBatch SpriteBatch { get; } = spriteBatch;
    }

    public class ObjectListChangedEventArgs(GameLocation location, IEnumerable<KeyValuePair<Vector2, SObject>> added, IEnumerable<KeyValuePair<Vector2, SObject>> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<KeyValuePair<Vector2, SObject>> Added { get; } = added;
        public IEnumerable<KeyValuePair<Vector2, SObject>> Removed { get; } = removed;
    }

    public class TerrainFeatureListChangedEventArgs(GameLocation location, IEnumerable<KeyValuePair<Vector2, TerrainFeature>> added, IEnumerable<KeyValuePair<Vector2, TerrainFeature>> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<KeyValuePair<Vector2, TerrainFeature>> Added { get; } = added;
        public IEnumerable<KeyValuePair<Vector2, TerrainFeature>> Removed { get; } = removed;
    }

    public class LocationListChangedEventArgs(IEnumerable<GameLocation> added, IEnumerable<GameLocation> removed) : EventArgs
    {
        public IEnumerable<GameLocation> Added { get; } = added;
        public IEnumerable<GameLocation> Removed { get; } = removed;
    }

    public class BuildingListChangedEventArgs(GameLocation location, IEnumerable<Building> added, IEnumerable<Building> removed) : EventArgs
    {
        public GameLocation Location { get; } = location;
        public IEnumerable<Building> Added { get; } = added;
        public IEnumerable<Building> Removed { get; } = removed;
    }

    /// <summary>An asset name, compared without regard to case or slash direction.</summary>
    public interface IAssetName
    {
        string Name { get; }
        string BaseName { get; }
        bool IsEquivalentTo(string assetName);
        bool StartsWith(string prefix);
    }

    public interface IAssetData
    {
        IAssetName Name { get; }
        object Data { get; }
        IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull;
        void ReplaceWith(object value);
    }

    public interface IAssetDataForDictionary<TKey, TValue>
    {
        IDictionary<TKey, TValue> Data { get; }
    }

    /// <summary>Raised when the game loads an asset: handlers register loads and edits, applied after all handlers ran.</summary>
    public class AssetRequestedEventArgs(IAssetName name, Type dataType) : EventArgs
    {
        internal readonly List<(Func<object> Load, AssetLoadPriority Priority, IMonitor? Monitor)> Loads = new();
        internal readonly List<(Action<IAssetData> Apply, AssetEditPriority Priority, IMonitor? Monitor)> Edits = new();
        public IAssetName Name { get; } = name;
        /// <summary>
        /// This is the same object as Name in this stub. In SMAPI it drops the locale suffix, so a
        /// request for Data/Objects.fr-FR gives Data/Objects. Handlers matching on it here see the
        /// suffix whenever one is requested.
        /// </summary>
        public IAssetName NameWithoutLocale { get; } = name;
        public Type DataType { get; } = dataType;

        /// <summary>
        /// onBehalfOf is ignored in this stub. In SMAPI it names a content pack the calling mod
        /// owns, and the load is credited to that pack instead of the mod.
        /// </summary>
        public void LoadFrom(Func<object> load, AssetLoadPriority priority, string? onBehalfOf = null) => Loads.Add((load, priority, EventHub.CurrentMonitor));

        /// <summary>
        /// onBehalfOf is ignored here as well, so the edit is always credited to the handler's own
        /// mod, never to a content pack as in SMAPI.
        /// </summary>
        public void Edit(Action<IAssetData> apply, AssetEditPriority priority = AssetEditPriority.Default, string? onBehalfOf = null) => Edits.Add((apply, priority, EventHub.CurrentMonitor));
    }
}
