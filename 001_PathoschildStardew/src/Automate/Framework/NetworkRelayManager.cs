using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using Pathoschild.Stardew.Common;
using Pathoschild.Stardew.Automate.Framework.Storage;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using DalroVel.Automation;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Moves untouched complete stacks across unobstructed radio links and pauses routes before they become unsafe.</summary>
internal sealed class NetworkRelayManager
{
	/// <summary>The multiplayer request used to edit a relay device after verifying its owner.</summary>
	internal const string EditRequestType = "FjordRelaySettingRequest";

        /// <summary>The internal device key used to keep an open settings menu aligned with the selected tile.</summary>
        private const string InstanceKey = "garnovex.WelraRix/RelayInstance";

        /// <summary>Maximum complete stacks requested from one channel in a single automation cycle.</summary>
        private const int MaximumStacksPerChannelPerCycle = 24;

        /// <summary>Maximum active physical hops in any connected item route, including the relay hop.</summary>
        internal const int MaximumSafeRouteHops = 8;

        /// <summary>Maximum number of physical inputs, senders, and receivers one owner may connect.</summary>
        internal const int MaximumSafetyNodes = 64;

        /// <summary>Maximum active physical links in one owner's routed topology.</summary>
        private const int MaximumSafetyEdges = 64;

        /// <summary>Maximum exact filter categories audited for one router.</summary>
        private const int MaximumItemRouteClasses = 64;

        /// <summary>Ticks between world-wide topology audits.</summary>
        private const int SafetyRescanTicks = 60;

        /// <summary>The item ID used to probe the routes taken by items without a specific rule.</summary>
        private const string DefaultRouteProbe = "__fjord_default_route_probe__";

        /// <summary>The multiplayer message used to broadcast a safety state.</summary>
        internal const string SafetyMessageType = "FjordLogisticsSafetyStatus";

        /// <summary>The multiplayer message used to ask the host to rescan the topology.</summary>
        internal const string SafetyInvalidationMessageType = "FjordLogisticsSafetyChanged";

        private static readonly RelayDirection[] Directions = Enum.GetValues<RelayDirection>();

        /// <summary>A representative item and category used to probe the configured router rules.</summary>
        private readonly record struct RouteProbe(string ItemId, string CategoryKey);

        private readonly IAutomationFactory Factory;
        private readonly MachineManager Machines;
        private readonly ItemRouterManager Routers;
	private readonly IModHelper Helper;
	private readonly HashSet<long> DisabledOwners = [];
	private readonly Dictionary<long, RouteSafetyResult> SafetyFaults = [];
	private readonly Dictionary<GameLocation, IReadOnlyList<Vector2>> DisabledTileCache = [];
        private RelayEndpoint[]? CachedEndpoints;
        private int SafetyCountdown;
	private bool SafetyDirty = true;

	/// <summary>The translated safety state broadcast to players.</summary>
	private sealed class SafetyStatusMessage
	{
		/// <summary>The affected host-side chain owner ID.</summary>
		public long OwnerId { get; set; }

		/// <summary>The safety state to apply; success restores access.</summary>
		public RouteSafetyResult Fault { get; set; }

		public SafetyStatusMessage() { }

		public SafetyStatusMessage(long ownerId, RouteSafetyResult fault)
		{
			this.OwnerId = ownerId;
			this.Fault = fault;
		}
	}

	/// <summary>The serializable request sent from a client to the host.</summary>
	private sealed class RelayEditRequest
	{
		/// <summary>The ulong ID used to distinguish separate worlds that may share timestamp-derived location names.</summary>
		public ulong SaveId { get; set; }

		/// <summary>The location's globally stable name.</summary>
		public string Location { get; set; } = "";

		/// <summary>The tile containing the device.</summary>
		public Vector2 Tile { get; set; }

		/// <summary>The per-device internal ID that prevents stale remote menus from editing a replacement object.</summary>
		public string Instance { get; set; } = "";

		/// <summary>The relay setting being edited.</summary>
		public RelaySetting Setting { get; set; }

		/// <summary>The raw setting value.</summary>
		public int Value { get; set; }
	}

	/// <summary>A complete local or receiving-network candidate for one relay device.</summary>
	/// <param name="Location">The containing location.</param>
	/// <param name="DeviceTile">The tile containing the relay device.</param>
	/// <param name="Target">The adjacent automation endpoint.</param>
	/// <param name="Role">Whether this device is sending from or receiving into the target.</param>
	/// <param name="Network">The owner and channel isolating this relay's authority and radio frequency.</param>
	private readonly record struct RelayEndpoint(
		GameLocation Location,
		Vector2 DeviceTile,
		IAutomatable Target,
		RelayDeviceRole Role,
		RelayNetwork Network);

	/// <summary>The independent authority and radio frequency of a relay network.</summary>
	/// <param name="OwnerId">The player whose relays may connect.</param>
	/// <param name="Channel">The one-of-eight radio channel.</param>
	private readonly record struct RelayNetwork(long OwnerId, RelayChannel Channel);

	/// <summary>A unique physical destination in the lossless server route topology.</summary>
	private readonly record struct RouteNode(GameLocation Location, Rectangle TileArea);

        /// <summary>A wrapper that keeps several targets from receiving the same source amount.</summary>
        private sealed class LimitedTrackedStack(ITrackedStack inner, int initialCount) : ITrackedStack
        {
            /// <summary>
            /// The budget is fixed at the stack's count when the wrapper is built, so every
            /// receiver and every network that shares this wrapper draws from the same allowance.
            /// </summary>
            private readonly TransferPassBudget Budget = new(initialCount);
            private readonly ITrackedStack Inner = inner;
            public StardewValley.Item? Sample => Inner.Sample;
            public string Type => Inner.Type;
            /// <summary>
            /// Reports the smaller of the remaining budget and the live count, so a stack drained
            /// elsewhere never appears larger than it is.
            /// </summary>
            public int Count => Budget.Available(Inner.Count);

            public void Reduce(int count)
            {
                // Only the amount the budget grants is passed on; a request past the budget
                // reduces nothing.
                int acceptedCount = Budget.Consume(count, Inner.Count);
                if (acceptedCount > 0)
                    Inner.Reduce(acceptedCount);
            }

            public StardewValley.Item? Take(int count)
            {
                // Returns null when the budget or the live stack has nothing left, rather than
                // asking the inner stack for zero items.
                int acceptedCount = Budget.Consume(count, Inner.Count);
                return acceptedCount > 0 ? Inner.Take(acceptedCount) : null;
            }
        }

        /// <summary>The relay devices detected during the last automation pass.</summary>
        public int LastEndpointCount { get; private set; }

        /// <summary>The complete stacks moved during the last automation pass.</summary>
        public int LastTransferredStacks { get; private set; }

        /// <summary>The items moved during the last automation pass.</summary>
        public int LastTransferredItems { get; private set; }

        /// <summary>Construct an instance.</summary>
        /// <param name="factory">The automation target lookup.</param>
        /// <param name="machines">Used to find the Fjord Pathway inputs.</param>
        /// <param name="routers">Routes a transferred stack through Fjord Router filters.</param>
        /// <param name="helper">The Stardew modding API.</param>
        public NetworkRelayManager(IAutomationFactory factory, MachineManager machines, ItemRouterManager routers, IModHelper helper)
        {
            this.Factory = factory;
            this.Machines = machines;
            this.Routers = routers;
            this.Helper = helper;
        }

        /// <summary>Move every compatible sender stack to every compatible receiver on each owner and channel.</summary>
        public void TransferAll()
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return;

            this.LastEndpointCount = 0;
            this.LastTransferredStacks = 0;
            this.LastTransferredItems = 0;
            this.UpdateSafety();
            // Endpoints are rescanned only after Invalidate clears the cache; UpdateSafety runs
            // first so a rescan it triggers and this pass see the same layout.
            RelayEndpoint[] endpoints = this.CachedEndpoints ??= this.FindEndpoints().ToArray();
            this.LastEndpointCount = endpoints.Length;

            // Senders whose targets cover the same tile area share one wrapped stack array, so two
            // relays on one chest cannot each send the full amount.
            var sourceStacks = new Dictionary<RouteNode, ITrackedStack[]>();
            var sources = new Dictionary<RelayEndpoint, ITrackedStack[]>();
            foreach (RelayEndpoint sender in endpoints.Where(endpoint => endpoint.Role == RelayDeviceRole.Sender && CanSend(endpoint.Target)))
            {
                RouteNode sourceNode = ToNode(sender.Location, sender.Target);
                // Only stacks with a positive count are wrapped, and each wrapper's budget starts
                // at that count.
                if (!sourceStacks.TryGetValue(sourceNode, out ITrackedStack[]? stacks))
                    sourceStacks[sourceNode] = stacks = this.GetSendableStacks(sender.Target).Where(stack => stack.Count > 0).Select(stack => new LimitedTrackedStack(stack, stack.Count)).ToArray();
                sources[sender] = stacks;
            }
            foreach (IGrouping<RelayNetwork, RelayEndpoint> network in endpoints.GroupBy(endpoint => endpoint.Network))
            {
                // A paused owner's channels are skipped entirely; their stacks stay in place until
                // a later audit restores the owner.
                if (this.DisabledOwners.Contains(network.Key.OwnerId))
                    continue;
                // Sorting by location name and tile makes the order in which senders and receivers
                // are tried the same on every pass.
                RelayEndpoint[] senders = Order(network.Where(endpoint => endpoint.Role == RelayDeviceRole.Sender && CanSend(endpoint.Target))).ToArray();
                RelayEndpoint[] receivers = Order(network.Where(endpoint => endpoint.Role == RelayDeviceRole.Receiver && CanReceive(endpoint.Target))).ToArray();
                if (senders.Length == 0 || receivers.Length == 0)
                    continue;

                // The limit counts stacks that moved at least one item, not items moved; for
                // example 24 stacks of 1 use it up just as 24 stacks of 999 do.
                int remaining = MaximumStacksPerChannelPerCycle;
                foreach (RelayEndpoint sender in senders)
                {
                    if (remaining <= 0)
                        break;
                    foreach (ITrackedStack stack in sources.GetValueOrDefault(sender) ?? [])
                    {
                        // The channel's limit ends this sender's turn. A stack that another
                        // sender on the same target already emptied or used up is passed over.
                        if (remaining <= 0)
                            break;
                        if (stack.Count <= 0)
                            continue;
                        int originalCount = stack.Count;
                        foreach (RelayEndpoint receiver in receivers)
                        {
                            // A receiver on the same tile area as the sender is skipped. The loop
                            // stops once the stack is empty or when TransferInto returns true,
                            // which only a router hand-off does; containers, machines and pathways
                            // return false, so later receivers can still take what is left.
                            if (stack.Count <= 0 || (!IsSameTarget(sender, receiver) && TransferInto(receiver.Target, stack)))
                                break;
                        }
                        // Partial moves count: 60 items before and 45 after records 15 items and
                        // one stack.
                        int movedInPass = originalCount - stack.Count;
                        if (movedInPass > 0)
                        {
                            this.LastTransferredItems += movedInPass;
                            this.LastTransferredStacks++;
                            remaining--;
                        }
                    }
                }
            }

        }

        /// <summary>Pause any chain owner whose configured logistics could exceed the supported route limits.</summary>
        public void UpdateSafety()
	{
		if (!Context.IsWorldReady || !Context.IsMainPlayer)
			return;
            // A dirty flag forces an immediate audit. Otherwise the countdown runs one audit every
            // SafetyRescanTicks calls; when it is dirty the countdown is not decremented.
            if (!this.SafetyDirty && --this.SafetyCountdown > 0)
                return;
            this.SafetyCountdown = NetworkRelayManager.SafetyRescanTicks;
            this.SafetyDirty = false;
		var faults = new Dictionary<long, RouteSafetyResult>();
		// Owners are found from every router, relay and rotated hopper, so an owner with no
		// remaining devices drops out and counts as safe.
		foreach (long ownerId in this.FindLogisticsOwners().Distinct())
		{
			RouteSafetyResult fault = this.AuditOwner(ownerId);
			if (fault != RouteSafetyResult.Safe)
				faults[ownerId] = fault;
		}
		// Compares the old and new fault maps in both directions, treating a missing owner as
		// Safe, so messages go out only for owners that were paused, restored or changed fault.
		long[] changedOwners = this.SafetyFaults.Keys.Union(faults.Keys).Where(ownerId => this.SafetyFaults.GetValueOrDefault(ownerId) != faults.GetValueOrDefault(ownerId)).ToArray();
		this.SafetyFaults.Clear();
		foreach ((long ownerId, RouteSafetyResult fault) in faults)
			this.SafetyFaults[ownerId] = fault;
		// The disabled set and tile cache are rebuilt from scratch, which drops any client-style
		// entries that ApplySafetyStatus may have added earlier.
		this.DisabledOwners.Clear();
		this.DisabledOwners.UnionWith(faults.Keys);
		this.DisabledTileCache.Clear();
		foreach (long ownerId in changedOwners)
			this.PublishSafetyStatus(ownerId, faults.GetValueOrDefault(ownerId));
	}

	/// <summary>Whether the host has paused the chain owned by this player.</summary>
	public bool IsOwnerDisabled(long ownerId)
	{
		if (Context.IsMainPlayer && this.SafetyDirty)
			this.UpdateSafety();
		// Owner 0 means a device with no owner and is never reported as paused.
		return ownerId != 0 && this.DisabledOwners.Contains(ownerId);
	}

	/// <summary>Whether this placed device belongs to a paused relay chain.</summary>
	public bool IsDeviceDisabled(GameLocation location, Vector2 tile)
	{
		if (Context.IsMainPlayer && this.SafetyDirty)
			this.UpdateSafety();
		return location.Objects.TryGetValue(tile, out StardewValley.Object value) && this.IsOwnerDisabled(GetDeviceOwner(value));
	}

	/// <summary>Every paused device tile in a location, cached until the next safety audit.</summary>
	public IReadOnlyList<Vector2> GetDisabledDeviceTiles(GameLocation location)
	{
		if (Context.IsMainPlayer && this.SafetyDirty)
			this.UpdateSafety();
		if (this.DisabledTileCache.TryGetValue(location, out IReadOnlyList<Vector2>? tiles))
			return tiles;
		// The result is cached per location until the next audit or Invalidate clears it; the
		// cache is cleared with each one.
		return this.DisabledTileCache[location] = location.Objects.Pairs
			.Where(pair => this.DisabledOwners.Contains(GetDeviceOwner(pair.Value)))
			.Select(pair => pair.Key)
			.ToArray();
	}

	/// <summary>Apply the host's pause or restore message on a client.</summary>
	public void ReceiveSafetyStatus(ModMessageReceivedEventArgs e)
	{
		// Only status messages sent by the host through this mod are applied, and the host ignores
		// them because it computes its own state.
		if (e.Type != NetworkRelayManager.SafetyMessageType || e.FromModID != this.Helper.ModRegistry.ModID || Context.IsMainPlayer || e.FromPlayerID != Game1.MasterPlayer.UniqueMultiplayerID)
			return;
		SafetyStatusMessage message = e.ReadAs<SafetyStatusMessage>();
		this.ApplySafetyStatus(message.OwnerId, message.Fault, showMessage: true);
	}

	/// <summary>Send every active pause to a newly connected player.</summary>
	public void SyncSafetyStatus(long playerId)
	{
		if (!Context.IsMainPlayer)
			return;
		// Runs an audit first so that a joining player receives current faults, not stale ones.
		this.UpdateSafety();
		foreach ((long ownerId, RouteSafetyResult fault) in this.SafetyFaults)
			this.Helper.Multiplayer.SendMessage(new SafetyStatusMessage { OwnerId = ownerId, Fault = fault }, NetworkRelayManager.SafetyMessageType, new[] { this.Helper.ModRegistry.ModID }, new[] { playerId });
	}

	/// <summary>Ask the authoritative host to rescan after a client relay edit or placement.</summary>
	public void RequestSafetyInvalidation()
	{
		// On the host the rescan is local. A client only asks the host, because the client's copy
		// of the world does not decide pauses.
		if (Context.IsMainPlayer)
			this.Invalidate();
		else if (Context.IsWorldReady)
			this.Helper.Multiplayer.SendMessage(true, NetworkRelayManager.SafetyInvalidationMessageType, new[] { this.Helper.ModRegistry.ModID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
	}

	/// <summary>Rescan the host's physical topology after a client relay edit or placement.</summary>
	public void ReceiveSafetyInvalidation(ModMessageReceivedEventArgs e)
	{
		if (Context.IsMainPlayer && e.Type == NetworkRelayManager.SafetyInvalidationMessageType && e.FromModID == this.Helper.ModRegistry.ModID)
			this.Invalidate();
	}

	/// <summary>Whether the currently configured route set can create a runtime fault.</summary>
	private RouteSafetyResult AuditOwner(long ownerId)
	{
		ItemRouterManager.RouterInputEndpoint[] ownedRouters = this.Routers.GetOwnedRouters(ownerId).ToArray();
		// The default probe, with category "other", covers items that no router rule names.
		var probes = new HashSet<RouteProbe> { new(NetworkRelayManager.DefaultRouteProbe, "other") };
		foreach (ItemRouterManager.RouterInputEndpoint router in ownedRouters)
		{
			// Each exact item rule becomes a probe paired with that item's own category, because a
			// router may match on either one.
			probes.UnionWith(ItemRouterContract.ReadRules(router.Router.modData).Keys.Select(id => new RouteProbe(id, GetCategoryKey(id))));
			probes.UnionWith(ItemRouterContract.ReadCategoryRules(router.Router.modData).Keys.Select(key => new RouteProbe(NetworkRelayManager.DefaultRouteProbe, key)));
			// Checked after each router, so the audit stops as soon as the total probe count goes
			// above 64.
			if (probes.Count > NetworkRelayManager.MaximumItemRouteClasses)
				return RouteSafetyResult.RuleBudgetExceeded;
		}

		// Relay and hopper edges are the same for every probe, so they are built once and copied
		// for each probe.
		Dictionary<RouteNode, HashSet<RouteNode>> baseGraph = this.BuildBaseRouteGraph(ownerId, out RouteSafetyResult baseResult, out int baseEdgeCount);
		if (baseResult != RouteSafetyResult.Safe)
			return baseResult;
		foreach (RouteProbe probe in probes)
		{
			// Each probe gets a deep copy so one item's router edges never leak into another
			// item's graph.
			Dictionary<RouteNode, HashSet<RouteNode>> graph = baseGraph.ToDictionary(pair => pair.Key, pair => new HashSet<RouteNode>(pair.Value));
			// Edge counting resumes from the base total, so the 64-edge budget covers base plus
			// one probe's router edges.
			int edgeCount = baseEdgeCount;
			foreach (ItemRouterManager.RouterInputEndpoint router in ownedRouters)
			{
				if (!this.Routers.TryGetRouteEdge(router, probe.ItemId, probe.CategoryKey, out IAutomatable output))
					continue;
				// Every owned router adds at most one edge for this probe, the output that item
				// would actually take.
				if (!AddEdge(graph, ToNode(router.Location, router), ToNode(router.Location, output), ref edgeCount) || !AddPathwayDestinationEdges(graph, output, ref edgeCount))
					return RouteSafetyResult.EdgeBudgetExceeded;
			}
			// Any one probe that fails pauses the owner, and the first failing result is the one
			// reported.
			RouteSafetyResult safety = TransferRouteGraphPolicy.Audit(graph, NetworkRelayManager.MaximumSafeRouteHops, NetworkRelayManager.MaximumSafetyNodes);
			if (safety != RouteSafetyResult.Safe)
				return safety;
		}
		return RouteSafetyResult.Safe;
	}

	/// <summary>The exact configured ItemRouter category for an item using its spawned quality.</summary>
	private static string GetCategoryKey(string itemId)
	{
		// Item IDs come from stored router rules and may not create a valid item; any exception
		// falls back to the "other" category.
		try
		{
			Item item = ItemRegistry.Create(itemId);
			return RouterItemCategoryPolicy.GetKey(item.Category, item.HasContextTag("forage_item"));
		}
		catch
		{
			return "other";
		}
	}

	/// <summary>Build the transfer graph before moving any item.</summary>
	private Dictionary<RouteNode, HashSet<RouteNode>> BuildBaseRouteGraph(long ownerId, out RouteSafetyResult result, out int edgeCount)
	{
		var graph = new Dictionary<RouteNode, HashSet<RouteNode>>();
		edgeCount = 0;
		RelayEndpoint[] endpoints = this.CachedEndpoints ??= this.FindEndpoints().ToArray();
		// Edges are added only between devices that share both owner and channel, matching how
		// TransferAll groups networks.
		foreach (IGrouping<RelayNetwork, RelayEndpoint> network in endpoints.Where(endpoint => endpoint.Network.OwnerId == ownerId).GroupBy(endpoint => endpoint.Network))
		{
			RelayEndpoint[] senders = network.Where(endpoint => endpoint.Role == RelayDeviceRole.Sender).ToArray();
			RelayEndpoint[] receivers = network.Where(endpoint => endpoint.Role == RelayDeviceRole.Receiver).ToArray();
			foreach (RelayEndpoint sender in senders)
			{
				foreach (RelayEndpoint receiver in receivers)
				{
					// A sender and receiver on the same target would form a self-loop that
					// TransferAll never uses, so no edge is added for it.
					if (IsSameTarget(sender, receiver))
						continue;
					if (!AddEdge(graph, ToNode(sender.Location, sender.Target), ToNode(receiver.Location, receiver.Target), ref edgeCount) || !AddPathwayDestinationEdges(graph, receiver.Target, ref edgeCount))
					{
						result = RouteSafetyResult.EdgeBudgetExceeded;
						return graph;
					}
				}
			}
		}
		foreach (GameLocation location in CommonHelper.GetLocations().Distinct())
		{
			foreach ((Vector2 tile, StardewValley.Object value) in location.Objects.Pairs)
			{
				// Hoppers are included only when their stored owner matches and a flow direction
				// can be found; unrotated chests are ignored.
				if (value is not Chest hopper || LogisticsSafetyContract.ReadHopperOwnerId(hopper.modData) != ownerId || !TryGetHopperFlow(hopper, out Vector2 sourceOffset, out Vector2 targetOffset))
					continue;
				Vector2 sourceTile = tile + sourceOffset;
				Vector2 recipientTile = tile + targetOffset;
				// The direction comes from source to target, which is always two tiles apart;
				// GetDirection also accepts one-tile offsets.
				RelayDirection? hopperInput = GetDirection(recipientTile - sourceTile);
				IAutomatable? source = this.GetEndpointAt(location, sourceTile, null, false);
				// A router beyond a hopper is entered on the side that faces the hopper, so the
				// opposite of the flow direction is passed.
				IAutomatable? recipient = this.GetEndpointAt(location, recipientTile, hopperInput is RelayDirection direction ? ItemRouterContract.Opposite(direction) : null, true);
				// A hopper with nothing on either side adds no edge.
				if (source is null || recipient is null)
					continue;
				if (!AddEdge(graph, ToNode(location, source), ToNode(location, recipient), ref edgeCount) || !AddPathwayDestinationEdges(graph, recipient, ref edgeCount))
				{
					result = RouteSafetyResult.EdgeBudgetExceeded;
					return graph;
				}
			}
		}
		result = RouteSafetyResult.Safe;
		return graph;
	}

	/// <summary>The audited input endpoint at a tile.</summary>
	private IAutomatable? GetEndpointAt(GameLocation location, Vector2 tile, RelayDirection? routerInput, bool allowPathway)
	{
		if (location.Objects.TryGetValue(tile, out StardewValley.Object value))
		{
			// A relay device is never treated as a hopper endpoint; relays link only through their
			// own sender and receiver edges.
			if (NetworkRelayContract.IsDevice(value.QualifiedItemId))
				return null;
			if (ItemRouterContract.IsRouter(value.QualifiedItemId))
				return routerInput is RelayDirection direction ? this.Routers.GetInputEndpoint(location, tile, direction) : null;
			IAutomatable? endpoint = this.Factory.GetFor(value, location, in tile);
			// A connector becomes its pathway network only on the receiving side. As a source it
			// stays the connector itself.
			return allowPathway && endpoint is Connector ? this.Machines.GetPathwayInput(location, in tile) : endpoint;
		}
		IAutomatable? connectedEndpoint = this.Factory.GetForTile(location, in tile);
		return connectedEndpoint is null && allowPathway ? this.Machines.GetPathwayInput(location, in tile) : connectedEndpoint;
	}

	/// <summary>Model a pathway network as one logical storage, so its internal wire travel cannot falsely trip the hop limit.</summary>
	private static bool AddPathwayDestinationEdges(Dictionary<RouteNode, HashSet<RouteNode>> graph, IAutomatable destination, ref int edgeCount)
	{
		if (destination is not PathwayInputEndpoint pathway)
			return true;
		RouteNode pathwayNode = ToNode(pathway.Location, pathway);
		// Each storage the pathway reaches is one hop from the pathway node, whatever the wire
		// length; each edge still counts toward the 64-edge budget.
		foreach (IContainer container in pathway.Destinations)
		{
			if (!AddEdge(graph, pathwayNode, ToNode(container.Location, container), ref edgeCount))
				return false;
		}
		return true;
	}

	/// <summary>The hopper's source and target offsets, based on its rotation.</summary>
	private static bool TryGetHopperFlow(Chest hopper, out Vector2 sourceOffset, out Vector2 targetOffset)
	{
		// The checks run in a fixed order, so if several rotation flags are set, left wins over
		// up, and up wins over right.
		if (hopper.modData.GetValueOrDefault("RotatableHoppers.LeftHopper") == "true")
		{
			targetOffset = new Vector2(-1, 0);
			sourceOffset = new Vector2(1, 0);
		}
		else if (hopper.modData.GetValueOrDefault("RotatableHoppers.UpHopper") == "true")
		{
			targetOffset = new Vector2(0, -1);
			sourceOffset = new Vector2(0, 1);
		}
		else if (hopper.modData.GetValueOrDefault("RotatableHoppers.RightHopper") == "true")
		{
			targetOffset = new Vector2(1, 0);
			sourceOffset = new Vector2(-1, 0);
		}
		else if (hopper.SpecialChestType == Chest.SpecialChestTypes.AutoLoader)
		{
			targetOffset = new Vector2(0, 1);
			sourceOffset = new Vector2(0, -1);
		}
		else
		{
			targetOffset = sourceOffset = Vector2.Zero;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Accepts offsets of one or two tiles on a single axis; any diagonal or longer offset returns
	/// null.
	/// </summary>
	private static RelayDirection? GetDirection(Vector2 offset)
	{
		if (offset is { X: 0, Y: -2 } or { X: 0, Y: -1 })
			return RelayDirection.Up;
		if (offset is { X: 2, Y: 0 } or { X: 1, Y: 0 })
			return RelayDirection.Right;
		if (offset is { X: 0, Y: 2 } or { X: 0, Y: 1 })
			return RelayDirection.Down;
		if (offset is { X: -2, Y: 0 } or { X: -1, Y: 0 })
			return RelayDirection.Left;
		return null;
	}

	/// <summary>Find owners with at least one configured device.</summary>
	private IEnumerable<long> FindLogisticsOwners()
	{
		foreach (GameLocation location in CommonHelper.GetLocations().Distinct())
		{
			foreach (StardewValley.Object value in location.Objects.Values)
			{
				long ownerId = GetDeviceOwner(value);
				if (ownerId != 0)
					yield return ownerId;
			}
		}
	}

	/// <summary>
	/// Returns 0 for anything that is not a relay, a router or a hopper with a resolved flow, so
	/// plain chests never count as logistics.
	/// </summary>
	private static long GetDeviceOwner(StardewValley.Object value)
	{
		if (NetworkRelayContract.IsDevice(value.QualifiedItemId))
			return NetworkRelayContract.ReadOwnerId(value.modData);
		if (ItemRouterContract.IsRouter(value.QualifiedItemId))
			return ItemRouterContract.ReadOwnerId(value.modData);
		return value is Chest hopper && TryGetHopperFlow(hopper, out _, out _) ? LogisticsSafetyContract.ReadHopperOwnerId(hopper.modData) : 0;
	}

	/// <summary>Apply a safety status on the host and every client.</summary>
	private void PublishSafetyStatus(long ownerId, RouteSafetyResult fault)
	{
		// The local HUD message is shown before broadcasting; clients show their own copy when the
		// message arrives.
		ShowSafetyMessage(ownerId, fault);
		if (Context.IsMultiplayer)
			this.Helper.Multiplayer.SendMessage(new SafetyStatusMessage { OwnerId = ownerId, Fault = fault }, NetworkRelayManager.SafetyMessageType, new[] { this.Helper.ModRegistry.ModID });
	}

	private void ApplySafetyStatus(long ownerId, RouteSafetyResult fault, bool showMessage)
	{
		if (fault == RouteSafetyResult.Safe)
		{
			this.DisabledOwners.Remove(ownerId);
			this.SafetyFaults.Remove(ownerId);
		}
		else
		{
			this.DisabledOwners.Add(ownerId);
			this.SafetyFaults[ownerId] = fault;
		}
		this.DisabledTileCache.Clear();
		if (showMessage)
			ShowSafetyMessage(ownerId, fault);
	}

	private static void ShowSafetyMessage(long ownerId, RouteSafetyResult fault)
	{
		// Only the affected owner and the host see the message, so other farmhands are not told
		// about someone else's pause.
		if (!Context.IsWorldReady || (Game1.player.UniqueMultiplayerID != ownerId && !Context.IsMainPlayer))
			return;
		// Falls back to the numeric ID when the owner is offline.
		string playerName = Game1.getOnlineFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == ownerId)?.Name ?? ownerId.ToString();
		Game1.addHUDMessage(new HUDMessage(fault == RouteSafetyResult.Safe ? $"Logistics restored for {playerName}." : $"Logistics paused for {playerName}: {DescribeFault(fault)} Fix the Hopper, Router, or Relay layout.", fault == RouteSafetyResult.Safe ? HUDMessage.newQuest_type : HUDMessage.error_type));
	}

	private static string DescribeFault(RouteSafetyResult fault)
	{
		return (fault switch
		{
			RouteSafetyResult.Cycle => "a route loops back on itself.",
			RouteSafetyResult.HopLimitExceeded => $"a route exceeds {NetworkRelayManager.MaximumSafeRouteHops} hops.",
			RouteSafetyResult.NodeBudgetExceeded => $"a route exceeds {NetworkRelayManager.MaximumSafetyNodes} devices.",
			RouteSafetyResult.EdgeBudgetExceeded => $"the topology exceeds {NetworkRelayManager.MaximumSafetyEdges} connections.",
			RouteSafetyResult.RuleBudgetExceeded => $"the topology exceeds {NetworkRelayManager.MaximumItemRouteClasses} item-route classes.",
			_ => "the topology is unsafe."
		});
	}

	private static bool AddEdge(Dictionary<RouteNode, HashSet<RouteNode>> graph, RouteNode source, RouteNode destination, ref int edgeCount)
	{
		if (!graph.TryGetValue(source, out HashSet<RouteNode>? destinations))
			graph[source] = destinations = [];
		// Duplicate edges are not counted, so the same link added twice uses the budget only once;
		// the 65th distinct edge fails.
		if (destinations.Add(destination) && ++edgeCount > NetworkRelayManager.MaximumSafetyEdges)
			return false;
		return true;
	}

	private static RouteNode ToNode(GameLocation location, IAutomatable endpoint)
		=> new(location, endpoint.TileArea);

	/// <summary>Set a device's role, channel, direction, and owner.</summary>
	public bool ConfigureDevice(GameLocation location, Vector2 tile, RelayDeviceRole role, RelayChannel channel, RelayDirection direction, long ownerId)
	{
		if (!Context.IsWorldReady || !Context.IsMainPlayer || !TryGetDevice(location, tile, out StardewValley.Object? device))
			return false;
            // The instance ID is kept across reconfiguration, so an open menu still matches the
            // same placed object.
            EnsureInstanceId(device);
		NetworkRelayContract.ConfigureDevice(device.modData, role, channel, direction, ownerId);
            this.Invalidate();
		return true;
	}

	/// <summary>Preserve old devices, assign a default sender, and immobilize a newly placed device.</summary>
	public void InitializeDevice(GameLocation location, Vector2 tile, StardewValley.Object device, bool newlyPlaced = false)
	{
		if (!Context.IsWorldReady || !Context.IsMainPlayer || !NetworkRelayContract.IsDevice(device.QualifiedItemId))
			return;
		// A newly placed object always gets a new ID, so a remote menu left open for an earlier
		// object on the tile cannot edit it.
		EnsureInstanceId(device, newlyPlaced);
		bool locked = LogisticsRemovalPolicy.NormalizeLocked(newlyPlaced, LogisticsSafetyContract.IsRemovalLocked(device.modData));
		if (newlyPlaced)
			device.modData.Remove(LogisticsSafetyContract.RemovalLockedKey);
		device.modData.Remove(LogisticsSafetyContract.LegacyRemovalAllowedKey);
		device.bigCraftable.Value = true;
		device.Fragility = LogisticsRemovalPolicy.GetFragility(locked);
		// A device that is already configured keeps its settings; only the lock and fragility
		// state are refreshed.
		if (NetworkRelayContract.IsConfigured(device.modData))
			return;
		// Points at the first adjacent tile, in enum order, that works as a sender target; if none
		// does it faces down.
		RelayDirection firstTarget = Directions.Where(candidate => NetworkRelayManager.IsEndpointForRole(RelayDeviceRole.Sender, this.GetTarget(location, tile, candidate))).Cast<RelayDirection?>().FirstOrDefault() ?? RelayDirection.Down;
		// New devices default to sender on the red channel, owned by the farmhouse owner, the
		// location's stored owner or the placer, in that order.
		NetworkRelayContract.ConfigureDevice(device.modData, RelayDeviceRole.Sender, RelayChannel.Red, firstTarget, NetworkRelayManager.GetOwnerId(location, device));
		this.Invalidate();
	}

	/// <summary>Initialize relays loaded from earlier save data.</summary>
	public void NormalizeExistingDevices()
	{
		if (!Context.IsWorldReady || !Context.IsMainPlayer)
			return;
		foreach (GameLocation location in CommonHelper.GetLocations().Distinct())
		{
			foreach ((Vector2 tile, StardewValley.Object device) in location.Objects.Pairs)
				this.InitializeDevice(location, tile, device);
		}
		this.Invalidate();
	}

	/// <summary>Show the settings menu to the relay owner or host.</summary>
	public bool TryOpenMenu(GameLocation location, Vector2 tile)
	{
		if (!TryGetDevice(location, tile, out StardewValley.Object? device))
			return false;
		// Initializes first so that an unconfigured relay opened straight from the world gets
		// defaults before the permission check reads its owner.
		this.InitializeDevice(location, tile, device);
		if (!RelayEditPolicy.CanEdit(Game1.player.UniqueMultiplayerID, NetworkRelayContract.ReadOwnerId(device.modData), Game1.MasterPlayer.UniqueMultiplayerID))
		{
			Game1.showRedMessage("Only the relay owner or host can change its settings.");
			return true;
		}
		Game1.activeClickableMenu = new RelayDeviceMenu(this, location, tile, device);
		return true;
	}

	/// <summary>Validate a setting change locally or send it to the host.</summary>
	public bool RequestSetting(GameLocation location, Vector2 tile, StardewValley.Object device, RelaySetting setting, int value)
	{
		// The client rejects the edit if it has left the location, the tile now holds another
		// object, or it lacks permission; the host checks these again.
		if (!Context.IsWorldReady || Game1.player.currentLocation != location || location.Objects.GetValueOrDefault(tile) != device || !RelayEditPolicy.CanEdit(Game1.player.UniqueMultiplayerID, NetworkRelayContract.ReadOwnerId(device.modData), Game1.MasterPlayer.UniqueMultiplayerID) || !device.modData.TryGetValue(InstanceKey, out string? instance))
			return false;
		// The save ID and instance ID let the host reject requests aimed at another world or at a
		// replaced device.
		var request = new RelayEditRequest { SaveId = Game1.uniqueIDForThisGame, Location = location.NameOrUniqueName, Tile = tile, Instance = instance, Setting = setting, Value = value };
		if (Context.IsMainPlayer)
			return this.ApplySetting(request, Game1.player);
		this.Helper.Multiplayer.SendMessage(request, NetworkRelayManager.EditRequestType, new[] { this.Helper.ModRegistry.ModID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
		// On a client, true means only that the request was sent, not that the host applied it.
		return true;
	}

	/// <summary>Apply a verified client request on the host.</summary>
	public void ReceiveSetting(ModMessageReceivedEventArgs e)
	{
		if (!Context.IsWorldReady || !Context.IsMainPlayer || e.Type != NetworkRelayManager.EditRequestType || e.FromModID != this.Helper.ModRegistry.ModID)
			return;
		// A message from a player who is no longer online is dropped without being applied.
		Farmer? sender = Game1.getOnlineFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID);
		if (sender is not null)
			this.ApplySetting(e.ReadAs<RelayEditRequest>(), sender);
	}

	/// <summary>Validate and apply an edit after comparing the sender to the device's current owner.</summary>
	private bool ApplySetting(RelayEditRequest request, Farmer player)
	{
		GameLocation? location = player.currentLocation;
		// The sender must stand within three tiles of the device (squared distance at most 9), so
		// a menu kept open after walking away cannot edit it.
		if (request.SaveId != Game1.uniqueIDForThisGame || location?.NameOrUniqueName != request.Location || Vector2.DistanceSquared(player.Tile, request.Tile) > 9
			|| !TryGetDevice(location, request.Tile, out StardewValley.Object? device) || device.modData.GetValueOrDefault(InstanceKey) != request.Instance
			|| !RelayEditPolicy.CanEdit(player.UniqueMultiplayerID, NetworkRelayContract.ReadOwnerId(device.modData), Game1.MasterPlayer.UniqueMultiplayerID))
			return false;
		// Lock changes never touch topology, so they return early without invalidating the safety
		// audit.
		if (request.Setting == RelaySetting.Removal && request.Value is 0 or 1)
		{
			bool lockDevice = request.Value == 1;
			bool changed = LogisticsSafetyContract.IsRemovalLocked(device.modData) != lockDevice;
			LogisticsSafetyContract.ApplyManualRemovalLock(device.modData, lockDevice);
			device.Fragility = LogisticsRemovalPolicy.GetFragility(lockDevice);
			return changed;
		}
		var current = new RelayConfiguration(
			(int)NetworkRelayContract.ReadRole(device.modData),
			(int)NetworkRelayContract.ReadChannel(device.modData),
			(int)NetworkRelayContract.ReadDirection(device.modData));
		if (!RelayEditPolicy.TryApply(current, request.Setting, request.Value, out RelayConfiguration next))
			return false;
		// A no-op edit returns false before the device is reconfigured, so no audit is forced.
		if (next == current)
			return false;
		// The device's existing owner is passed through, so an edit by the host does not take over
		// a farmhand's relay.
		bool changedTopology = this.ConfigureDevice(location, request.Tile, (RelayDeviceRole)next.Role, (RelayChannel)next.Channel, (RelayDirection)next.Direction, NetworkRelayContract.ReadOwnerId(device.modData));
		if (LogisticsRemovalPolicy.ShouldLockAfterConfigurationChange(changedTopology))
		{
			// Rerouting a lockable device must not become a safety-free relocation path.
			LogisticsSafetyContract.ApplyManualRemovalLock(device.modData, true);
			device.Fragility = LogisticsRemovalPolicy.GetFragility(true);
		}
		return changedTopology;
	}

	private static void EnsureInstanceId(StardewValley.Object device, bool replace = false)
	{
		// Any missing or non-GUID value is replaced, so older saves gain an ID the first time the
		// device is seen.
		if (replace || !Guid.TryParse(device.modData.GetValueOrDefault(NetworkRelayManager.InstanceKey), out _))
			device.modData[NetworkRelayManager.InstanceKey] = Guid.NewGuid().ToString("N");
	}

	/// <summary>Protocol-shaped status for a relay device tile.</summary>
	public IDictionary<string, string> GetStatus(GameLocation location, Vector2 tile)
	{
		if (!TryGetDevice(location, tile, out StardewValley.Object? device))
			return new Dictionary<string, string>(StringComparer.Ordinal) { ["State"] = "NOT_FOUND" };
		RelayDirection direction = NetworkRelayContract.ReadDirection(device.modData);
		IAutomatable? target = this.GetTarget(location, tile, direction);
		RelayDeviceRole role = NetworkRelayContract.ReadRole(device.modData);
		long ownerId = NetworkRelayContract.ReadOwnerId(device.modData);
		return new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["State"] = this.IsOwnerDisabled(ownerId) ? "PAUSED_UNSAFE_TOPOLOGY" : NetworkRelayContract.IsConfigured(device.modData) && NetworkRelayManager.IsEndpointForRole(role, target) ? "READY" : "DISCONNECTED",
			["Role"] = role.ToString(),
			["Channel"] = NetworkRelayContract.ReadChannel(device.modData).ToString(),
			["Direction"] = direction.ToString(),
			["OwnerId"] = ownerId.ToString(),
			["Target"] = NetworkRelayManager.DescribeTarget(target)
		};
	}

	/// <summary>Describe the target in the currently selected direction, including why a router input is not directly usable as a relay recipient.</summary>
	public string DescribeTarget(GameLocation location, Vector2 deviceTile, RelayDirection direction)
	{
		IAutomatable? target = this.GetTarget(location, deviceTile, direction);
		if (target is not null)
			return DescribeTarget(target);
		Vector2 directTile = deviceTile + GetOffset(direction);
		// When no target resolves but a router is there, explains which input side the router must
		// use for this relay to reach it.
		return location.Objects.TryGetValue(directTile, out StardewValley.Object? value) && ItemRouterContract.IsRouter(value.QualifiedItemId) ? $"Fjord Router (input is {ItemRouterContract.ReadInput(value.modData)}; set it to {ItemRouterContract.Opposite(direction)})" : NetworkRelayManager.DescribeTarget(null);
	}

	/// <summary>Forget cached endpoints after relays change.</summary>
	public void Invalidate()
	{
            this.CachedEndpoints = null;
            this.SafetyDirty = true;
		// Zeroing the countdown and setting the dirty flag make the next safety check run at once
		// instead of waiting for the rescan interval.
		this.SafetyCountdown = 0;
            this.DisabledTileCache.Clear();
	}

	/// <summary>Find complete configured pairs in safe iteration order.</summary>
	private IEnumerable<RelayEndpoint> FindEndpoints()
	{
		foreach (GameLocation location in CommonHelper.GetLocations().Distinct())
		{
			foreach ((Vector2 tile, StardewValley.Object value) in location.Objects.Pairs)
			{
				// Unconfigured devices and devices without a valid target are left out, so the
				// cached list holds only usable endpoints.
				if (!NetworkRelayContract.IsDevice(value.QualifiedItemId) || !NetworkRelayContract.IsConfigured(value.modData))
					continue;
				RelayDirection direction = NetworkRelayContract.ReadDirection(value.modData);
				IAutomatable? target = this.GetTarget(location, tile, direction);
				RelayDeviceRole role = NetworkRelayContract.ReadRole(value.modData);
				if (NetworkRelayManager.IsEndpointForRole(role, target))
					yield return new RelayEndpoint(location, tile, target!, role, new RelayNetwork(NetworkRelayContract.ReadOwnerId(value.modData), NetworkRelayContract.ReadChannel(value.modData)));
			}
		}
	}

	/// <summary>Resolve the automation target one tile away.</summary>
	private IAutomatable? GetTarget(GameLocation location, Vector2 deviceTile, RelayDirection direction)
	{
		Vector2 tile = deviceTile + GetOffset(direction);
		if (location.Objects.TryGetValue(tile, out StardewValley.Object value))
		{
			if (NetworkRelayContract.IsDevice(value.QualifiedItemId))
				return null;
			// A router is entered from the side facing the relay.
			if (ItemRouterContract.IsRouter(value.QualifiedItemId))
				return this.Routers.GetInputEndpoint(location, tile, ItemRouterContract.Opposite(direction));
			IAutomatable? target = this.Factory.GetFor(value, location, in tile);
			// A connector is resolved to the pathway network it belongs to.
			return target is Connector ? this.Machines.GetPathwayInput(location, in tile) : target;
		}
		IAutomatable? tileTarget = this.Factory.GetForTile(location, in tile);
		// With no object on the tile, a bare pathway tile can still serve as a target.
		return tileTarget ?? this.Machines.GetPathwayInput(location, in tile);
	}

	/// <summary>Get the complete stacks a sender can provide without consuming anything from the world yet.</summary>
	private IEnumerable<ITrackedStack> GetSendableStacks(IAutomatable target)
	{
		// Container stacks are read lazily, so the caller must materialize them before moving
		// items.
		if (target is IContainer container && !container.IsLocked && NetworkRelayContract.IsOutputEnabled(container.ModData))
			return container.Where(stack => stack.Count > 0);
		if (target is IMachine machine && machine.GetState() == MachineState.Done)
		{
			ITrackedStack? output = machine.GetOutput();
			// A finished machine with empty output provides nothing.
			if (output is { Count: > 0 })
				return new[] { output };
		}
		return Array.Empty<ITrackedStack>();
	}

	/// <summary>Whether the target may provide an item.</summary>
	private static bool CanSend(IAutomatable target)
		=> target switch
		{
			IContainer container => !container.IsLocked && NetworkRelayContract.IsOutputEnabled(container.ModData),
			IMachine machine => machine.GetState() == MachineState.Done,
			_ => false,
		};

	/// <summary>Whether the endpoint may accept an item, including Router routing and existing queued transfers.</summary>
	private static bool CanReceive(IAutomatable target)
		=> target switch
		{
			IContainer container => !container.IsLocked && NetworkRelayContract.IsInputEnabled(container.ModData),
			IMachine machine => machine.GetState() == MachineState.Empty,
			ItemRouterManager.RouterInputEndpoint => true,
			PathwayInputEndpoint pathway => pathway.CanReceive,
			_ => false,
		};

	/// <summary>Transfer a complete stack into one endpoint.</summary>
	private bool TransferInto(IAutomatable target, ITrackedStack stack)
	{
		if (stack.Count <= 0)
			return false;
		switch (target)
		{
			// Container storage may be partial; returning false lets later receivers take the
			// rest.
			case IContainer container:
				if (!container.IsLocked && NetworkRelayContract.IsInputEnabled(container.ModData))
					container.Store(stack);
				return false;
			case IMachine machine when machine.GetState() == MachineState.Empty:
				// The machine reads its input from a one-stack storage, so it can only consume
				// from the relay's budgeted stack.
				machine.SetInput(new SingleStackStorage(stack));
				break;
			case ItemRouterManager.RouterInputEndpoint router when this.Routers.CanReceive(router):
				this.Routers.Route(router, stack);
				// Only a router hand-off returns true, which ends the receiver loop for this
				// stack.
				return true;
			case PathwayInputEndpoint pathway when pathway.CanReceive:
				pathway.TryPush(stack);
				break;
		}
		return false;
	}

	/// <summary>A storage wrapper containing exactly the relay's captured stack.</summary>
	private sealed class SingleStackStorage(ITrackedStack stack) : IStorage
	{
		private readonly ITrackedStack Stack = stack;
		public IContainer[] InputContainers { get; } = Array.Empty<IContainer>();
		public IContainer[] OutputContainers { get; } = Array.Empty<IContainer>();

		public bool HasLockedContainers() => false;
		public IEnumerable<ITrackedStack> GetItems()
		{
			if (this.Stack.Count > 0)
				yield return this.Stack;
		}

		public bool TryGetIngredient(Func<ITrackedStack, bool> predicate, int count, [NotNullWhen(true)] out IConsumable? consumable)
		{
			// Succeeds only if the one held stack covers the full count and passes the predicate.
			if (this.Stack.Count >= count && predicate(this.Stack))
			{
				consumable = new Consumable(this.Stack, count);
				return true;
			}
			consumable = null;
			return false;
		}

		public bool TryGetIngredient(IRecipe[] recipes, [NotNullWhen(true)] out IConsumable? consumable, [NotNullWhen(true)] out IRecipe? recipe)
		{
			foreach (IRecipe candidate in recipes)
			{
				if (candidate.AcceptsInput(this.Stack) && this.Stack.Count >= candidate.InputCount)
				{
					recipe = candidate;
					consumable = new Consumable(this.Stack, candidate.InputCount);
					return true;
				}
			}
			consumable = null;
			recipe = null;
			return false;
		}

		public bool TryConsume(Func<ITrackedStack, bool> predicate, int count)
		{
			if (!this.TryGetIngredient(predicate, count, out IConsumable? consumable))
				return false;
			consumable.Reduce();
			return true;
		}

		/// <summary>
		/// Pushing back always fails, so a machine cannot return items into the relay's stack.
		/// </summary>
		public bool TryPush(ITrackedStack item) => false;
	}

    /// <summary>Whether the endpoints are the exact same adjacent container or machine.</summary>
    private static bool IsSameTarget(RelayEndpoint left, RelayEndpoint right)
        => left.Location == right.Location && left.Target.TileArea == right.Target.TileArea;

    /// <summary>Use stable ordering so duplicate receivers cannot spread one source by dictionary or directory order.</summary>
    private static IOrderedEnumerable<RelayEndpoint> Order(IEnumerable<RelayEndpoint> endpoints)
        => endpoints.OrderBy(endpoint => endpoint.Location.NameOrUniqueName, StringComparer.Ordinal).ThenBy(endpoint => endpoint.DeviceTile.Y).ThenBy(endpoint => endpoint.DeviceTile.X);

    /// <summary>The tile offset for a relay direction.</summary>
    internal static Vector2 GetOffset(RelayDirection direction)
        => direction switch
        {
            RelayDirection.Up => new Vector2(0, -1),
            RelayDirection.Right => new Vector2(1, 0),
            RelayDirection.Down => new Vector2(0, 1),
            RelayDirection.Left => new Vector2(-1, 0),
            _ => Vector2.Zero,
        };

    /// <summary>Get the relay object at a tile when it belongs to this network.</summary>
    private static bool TryGetDevice(GameLocation location, Vector2 tile, [NotNullWhen(true)] out StardewValley.Object? device)
    {
        // An empty tile gives null, so a missing object is never mistaken for a device.
        device = location.Objects.GetValueOrDefault(tile);
        return device is not null && NetworkRelayContract.IsDevice(device.QualifiedItemId);
    }

    /// <summary>Resolve the player who owns a machine or relay.</summary>
    private static long GetOwnerId(GameLocation location, StardewValley.Object device)
    {
        if (location is FarmHouse { owner: not null } house)
            return house.owner.UniqueMultiplayerID;
        // A location owner ID that is absent or does not parse is ignored.
        if (long.TryParse(location.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long locationOwner))
            return locationOwner;
        // An unowned device falls back to the host.
        return device.owner.Value == 0 ? Game1.MasterPlayer.UniqueMultiplayerID : device.owner.Value;
    }

    /// <summary>Describe the target used by the status screen.</summary>
    private static string DescribeTarget(IAutomatable? target)
        => target switch
        {
            IContainer container => container.Name + " (" + container.TypeId + ")",
            IMachine machine => machine.MachineTypeID,
            ItemRouterManager.RouterInputEndpoint => "Fjord Router",
            PathwayInputEndpoint => "Pathway network",
            _ => "No compatible object in that direction",
        };

    /// <summary>Whether an automatable object is one of this mod's supported destinations.</summary>
    private static bool IsEndpoint(IAutomatable? target)
        => target is IContainer or IMachine or ItemRouterManager.RouterInputEndpoint or PathwayInputEndpoint;

    /// <summary>Whether this flow relation can safely drive or accept items from the selected target.</summary>
    private static bool IsEndpointForRole(RelayDeviceRole role, IAutomatable? target)
    {
        // A pathway network may only be used as a receiver.
        return NetworkRelayManager.IsEndpoint(target) && (role == RelayDeviceRole.Receiver || target is not PathwayInputEndpoint);
    }
}
