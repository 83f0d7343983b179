// Stand-in for the mod loader's event manager: every mod's handlers per event, run in [EventPriority] order.
using System.Reflection;
using StardewModdingAPI.Events;

namespace StardewModdingAPI.Framework
{
    /// <summary>The handlers of one event, each with its mod's monitor (for errors) and its priority.</summary>
    internal sealed class ManagedEvent<TArgs>(string name)
    {
        private readonly List<(EventHandler<TArgs> Handler, int Priority, IMonitor Monitor)> Handlers = new();

        public bool HasHandlers => Handlers.Count > 0;

        public void Add(EventHandler<TArgs>? handler, IMonitor monitor)
        {
            if (handler == null)
                return;
            int priority = (int?)handler.Method.GetCustomAttribute<EventPriorityAttribute>()?.Priority ?? 0;
            int index = Handlers.FindIndex(entry => entry.Priority < priority);
            Handlers.Insert(index < 0 ? Handlers.Count : index, (handler, priority, monitor));
        }

        public void Remove(EventHandler<TArgs>? handler)
        {
            int index = Handlers.FindLastIndex(entry => entry.Handler == handler);
            if (index >= 0)
                Handlers.RemoveAt(index);
        }

        /// <summary>Calls every handler, higher priority first; a failing handler is logged (once per message) and the rest still run.</summary>
        public void Raise(TArgs args, Func<IMonitor, bool>? filter = null)
        {
            foreach (var entry in Handlers.ToArray())
            {
                if (filter != null && !filter(entry.Monitor))
                    continue;
                IMonitor? previous = EventHub.CurrentMonitor;
                EventHub.CurrentMonitor = entry.Monitor;
                try
                {
                    entry.Handler(null!, args);
                }
                catch (Exception ex)
                {
                    // Each distinct message is logged only once here through LogOnce, whereas
                    // SMAPI logs the failure every time the handler throws, so a handler that
                    // keeps failing shows its error a single time in this stub.
                    entry.Monitor.LogOnce($"This mod failed in the {name} event. Technical details:\n{ex}", LogLevel.Error);
                }
                finally
                {
                    EventHub.CurrentMonitor = previous;
                }
            }
        }
    }

    /// <summary>All events the loader raises, shared by every mod's event containers.</summary>
    internal sealed class EventHub
    {
        /// <summary>The monitor of the mod whose handler is running (asset loads and edits are logged under it).</summary>
        [ThreadStatic] internal static IMonitor? CurrentMonitor;

        /// <summary>
        /// The hub holds only these fifteen events, far fewer than SMAPI raises, so a handler for
        /// any event not listed here has nothing to attach to in this stub.
        /// </summary>
        public readonly ManagedEvent<GameLaunchedEventArgs> GameLaunched = new("GameLoop.GameLaunched");
        public readonly ManagedEvent<SaveLoadedEventArgs> SaveLoaded = new("GameLoop.SaveLoaded");
        public readonly ManagedEvent<DayStartedEventArgs> DayStarted = new("GameLoop.DayStarted");
        public readonly ManagedEvent<UpdateTickedEventArgs> UpdateTicked = new("GameLoop.UpdateTicked");
        public readonly ManagedEvent<ButtonPressedEventArgs> ButtonPressed = new("Input.ButtonPressed");
        public readonly ManagedEvent<ModMessageReceivedEventArgs> ModMessageReceived = new("Multiplayer.ModMessageReceived");
        public readonly ManagedEvent<PeerConnectedEventArgs> PeerConnected = new("Multiplayer.PeerConnected");
        public readonly ManagedEvent<MenuChangedEventArgs> MenuChanged = new("Display.MenuChanged");
        public readonly ManagedEvent<RenderedWorldEventArgs> RenderedWorld = new("Display.RenderedWorld");
        public readonly ManagedEvent<RenderedActiveMenuEventArgs> RenderedActiveMenu = new("Display.RenderedActiveMenu");
        public readonly ManagedEvent<ObjectListChangedEventArgs> ObjectListChanged = new("World.ObjectListChanged");
        public readonly ManagedEvent<TerrainFeatureListChangedEventArgs> TerrainFeatureListChanged = new("World.TerrainFeatureListChanged");
        public readonly ManagedEvent<LocationListChangedEventArgs> LocationListChanged = new("World.LocationListChanged");
        public readonly ManagedEvent<BuildingListChangedEventArgs> BuildingListChanged = new("World.BuildingListChanged");
        public readonly ManagedEvent<AssetRequestedEventArgs> AssetRequested = new("Content.AssetRequested");
    }

    /// <summary>One mod's view of the events.</summary>
    internal sealed class ModEvents(EventHub hub, IMonitor monitor) : IModEvents
    {
        public GameLoopEvents GameLoop { get; } = new(hub, monitor);
        public InputEvents Input { get; } = new(hub, monitor);
        public MultiplayerEvents Multiplayer { get; } = new(hub, monitor);
        public DisplayEvents Display { get; } = new(hub, monitor);
        public WorldEvents World { get; } = new(hub, monitor);
        public ContentEvents Content { get; } = new(hub, monitor);
    }
}
