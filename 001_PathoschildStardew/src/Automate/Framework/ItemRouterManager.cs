/*
 * Places, configures and forwards items through item routers, whose whole configuration lives in
 * the placed object's modData. The host normalizes routers by giving each an instance id, a
 * removal lock, fragility, an owner and possibly an automatic input side. Setting changes go
 * through RequestSetting: the host applies them directly, while a farmhand sends a mod message
 * that the host handles in ReceiveSetting. ApplySetting then re-checks the save, location,
 * distance, instance id and edit permission before changing anything. Routing resolves an output
 * side from the router's rules, inspects the adjacent tile, and hands the stack to a container, an
 * empty machine or a pathway input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Common;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using DalroVel.Automation;
using Object = StardewValley.Object;

namespace Pathoschild.Stardew.Automate.Framework
{
    /// <summary>Owns placed item-router runtime state and ordinary inventory forwarding.</summary>
    internal sealed class ItemRouterManager
    {
        /// <summary>Runtime async settings request type.</summary>
        internal const string EditRequestType = "FjordRouterSettingRequest";

        /// <summary>Per-object instance marker for a placed router.</summary>
        private const string InstanceKey = "exampledev.WelraRix/RouterInstance";
        /// <summary>
        /// Wraps the object on an output tile as an automatable so the router can decide whether it
        /// can accept items.
        /// </summary>
        private readonly IAutomationFactory Factory;
        /// <summary>
        /// Supplies pathway inputs for empty output tiles and for tiles whose object resolves to a
        /// connector.
        /// </summary>
        private readonly MachineManager Machines;
        /// <summary>
        /// Provides the multiplayer messaging and the mod id used to address and filter setting
        /// requests.
        /// </summary>
        private readonly IModHelper Helper;

        /// <summary>Raised when a router's configuration changes.</summary>
        public Action ConfigurationChanged { get; set; }

        /// <summary>Whether routing is disabled for the given owner.</summary>
        public Func<long, bool> IsOwnerDisabled { get; set; }

        public ItemRouterManager(IAutomationFactory factory, MachineManager machines, IModHelper helper)
        {
            this.Factory = factory;
            this.Machines = machines;
            this.Helper = helper;
        }

        /// <summary>
        /// Runs only on the host once the world is ready, passing every object in every location
        /// through InitializeRouter, which skips anything that isn't a router. Distinct keeps a
        /// location listed twice from being processed twice.
        /// </summary>
        public void NormalizeExistingRouters()
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return;
            foreach (StardewValley.GameLocation location in CommonHelper.GetLocations().Distinct())
            {
                foreach ((Microsoft.Xna.Framework.Vector2 tile, Object value) in location.Objects.Pairs)
                    InitializeRouter(location, tile, value);
            }
        }

        /// <summary>
        /// Host-only normalization of a single router. It can run repeatedly on the same object:
        /// the instance id and configuration are only created when missing, unless newlyPlaced
        /// forces a fresh id.
        /// </summary>
        public void InitializeRouter(StardewValley.GameLocation location, Microsoft.Xna.Framework.Vector2 tile, Object value, bool newlyPlaced = false)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer || !ItemRouterContract.IsRouter(value.QualifiedItemId))
                return;
            // The "N" format is 32 hex digits with no hyphens. ApplySetting compares requests
            // against this value, so a request aimed at a router that has been replaced on the
            // same tile is rejected.
            if (newlyPlaced || !Guid.TryParse(value.modData.GetValueOrDefault(InstanceKey), out _))
                value.modData[InstanceKey] = Guid.NewGuid().ToString("N");
            // The stored lock is read before any keys are removed, so the normalized lock state
            // and the fragility can still reflect it.
            bool storedRemovalLock = LogisticsSafetyContract.IsRemovalLocked(value.modData);
            bool removalLocked = LogisticsRemovalPolicy.NormalizeLocked(newlyPlaced, storedRemovalLock);
            // A freshly placed router drops any stored lock key, and the legacy key is removed in
            // every case.
            if (newlyPlaced)
                value.modData.Remove(LogisticsSafetyContract.RemovalLockedKey);
            value.modData.Remove(LogisticsSafetyContract.LegacyRemovalAllowedKey);
            value.bigCraftable.Value = true;
            value.Fragility = LogisticsRemovalPolicy.GetFragility(removalLocked);
            // Owner and auto-input are set only once, on the first initialization that finds the
            // router unconfigured.
            if (!ItemRouterContract.IsConfigured(value.modData))
            {
                long owner = GetOwnerId(location, value);
                ItemRouterContract.Configure(value.modData, owner);
                // Automatic input detection happens only at placement. The default output goes to
                // the opposite side, so items pass straight through the router unless a rule
                // redirects them.
                if (newlyPlaced && FindAutomaticInput(location, tile, owner) is { } inputSide)
                {
                    ItemRouterContract.SetInput(value.modData, inputSide);
                    ItemRouterContract.SetDefaultOutput(value.modData, ItemRouterContract.Opposite(inputSide));
                    // This path only runs on the host, so the message appears only when the host
                    // owns the router.
                    if (Game1.player.UniqueMultiplayerID == owner)
                        Game1.addHUDMessage(new HUDMessage($"Router input set to {inputSide} to match the adjacent receiver.", HUDMessage.newQuest_type));
                }
            }
        }

        /// <summary>
        /// A side counts as a candidate when the neighbour on that side is a configured relay
        /// device with the same owner, the Receiver role, and a direction pointing back at the
        /// router, which is the opposite of the candidate side. Choosing among several candidates
        /// is left to the placement policy, and a null result means no input is set.
        /// </summary>
        private static RelayDirection? FindAutomaticInput(StardewValley.GameLocation location, Vector2 routerTile, long ownerId)
        {
            var candidates = new List<RelayDirection>();
            foreach (RelayDirection candidate in Enum.GetValues<RelayDirection>())
            {
                var neighbourTile = routerTile + NetworkRelayManager.GetOffset(candidate);
                if (location.Objects.TryGetValue(neighbourTile, out Object value)
                    && NetworkRelayContract.IsDevice(value.QualifiedItemId)
                    && NetworkRelayContract.IsConfigured(value.modData)
                    && NetworkRelayContract.ReadOwnerId(value.modData) == ownerId
                    && NetworkRelayContract.ReadRole(value.modData) == RelayDeviceRole.Receiver
                    && NetworkRelayContract.ReadDirection(value.modData) == ItemRouterContract.Opposite(candidate))
                {
                    candidates.Add(candidate);
                }
            }
            return RouterPlacementPolicy.SelectAutomaticInput(candidates.Select(candidate => (int)candidate)) is int selected
                ? (RelayDirection)selected
                : null;
        }

        /// <summary>
        /// Returns true whenever the tile holds a router, even when permission is refused, so the
        /// caller treats the click as handled. Initialization beforehand lets the host read an
        /// owner for routers that are not yet configured.
        /// </summary>
        public bool TryOpenMenu(StardewValley.GameLocation location, Vector2 tile)
        {
            if (!TryGetRouter(location, tile, out Object router))
                return false;
            InitializeRouter(location, tile, router);
            long ownerId = ItemRouterContract.ReadOwnerId(router.modData);
            if (!RelayEditPolicy.CanEdit(Game1.player.UniqueMultiplayerID, ownerId, Game1.MasterPlayer.UniqueMultiplayerID))
            {
                Game1.showRedMessage("Only the router owner or host can change its settings.");
                return true;
            }
            Game1.activeClickableMenu = new ItemRouterMenu(this, location, tile, router);
            return true;
        }
        /// <summary>
        /// For Input and Default the request value is a direction. For rule kinds, -1 clears the
        /// rule. For Removal, 0 unlocks and 1 locks.
        /// </summary>
        internal enum RouterEditKind
        {
            Input,
            Default,
            CategoryRule,
            ItemRule,
            Removal
        }
        /// <summary>
        /// Message payload. SaveId, Location, Tile and Instance together identify one router.
        /// RuleId carries a qualified item id or a category key.
        /// </summary>
        private sealed class RouterEditRequest
        {
            public ulong SaveId { get; set; }
            public string Location { get; set; } = "";
            public Vector2 Tile { get; set; }
            public string Instance { get; set; } = "";
            public RouterEditKind Kind { get; set; }
            public int Value { get; set; }
            public string? RuleId { get; set; }
        }
        /// <summary>
        /// The checks against the local player's current location and the exact object guard
        /// against a menu whose router has since moved or been replaced.
        /// </summary>
        public bool RequestSetting(StardewValley.GameLocation location, Vector2 tile, Object router, RouterEditKind kind, int value, string? ruleId = null)
        {
            // A settings view may outlive its opening frame. Never apply or transmit a request
            // unless its exact local/host target still resolves and remains editable.
            if (!Context.IsWorldReady || Game1.player.currentLocation != location || location.Objects.GetValueOrDefault(tile) != router)
                return false;
            long owner = ItemRouterContract.ReadOwnerId(router.modData);
            if (!RelayEditPolicy.CanEdit(Game1.player.UniqueMultiplayerID, owner, Game1.MasterPlayer.UniqueMultiplayerID))
                return false;
            // Routers without an instance id, such as ones the host has not initialized yet,
            // cannot be edited.
            if (!router.modData.TryGetValue(InstanceKey, out string? instance))
                return false;
            var request = new RouterEditRequest { SaveId = Game1.uniqueIDForThisGame, Location = location.NameOrUniqueName, Tile = tile, Instance = instance, Kind = kind, Value = value, RuleId = ruleId };
            // The host returns whether the setting actually changed. A farmhand returns true as
            // soon as the message is sent, before the host has validated it.
            if (Context.IsMainPlayer)
                return ApplySetting(request, Game1.player);
            // The message is addressed to this mod on the host only.
            Helper.Multiplayer.SendMessage(request, EditRequestType, new[] { Helper.ModRegistry.ModID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
            return true;
        }

        /// <summary>
        /// Ignored unless this is the host and the message has this mod's type and sender. The
        /// sender must be an online farmer because ApplySetting validates against that farmer's own
        /// location and tile.
        /// </summary>
        public void ReceiveSetting(ModMessageReceivedEventArgs e)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer || e.Type != EditRequestType || e.FromModID != Helper.ModRegistry.ModID)
                return;
            var player = Game1.getOnlineFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID);
            if (player is not null)
                ApplySetting(e.ReadAs<RouterEditRequest>(), player);
        }
        private bool ApplySetting(RouterEditRequest request, StardewValley.Farmer player)
        {
            StardewValley.GameLocation location = player.currentLocation;
            // The request is accepted only for the same save, the sender's current location, and a
            // tile within squared distance 9, i.e. 3 tiles, of the sender. For example, a player
            // at (10,10) may edit (12,12) at distance 8 or (13,10) at distance 9, but not (13,11)
            // at distance 10. The router must still carry the same instance id, and the sender
            // must still be allowed to edit it.
            if (request.SaveId != Game1.uniqueIDForThisGame || location?.NameOrUniqueName != request.Location || Vector2.DistanceSquared(player.Tile, request.Tile) > 9f || !TryGetRouter(location, request.Tile, out Object router) || router.modData.GetValueOrDefault(InstanceKey) != request.Instance
                || !RelayEditPolicy.CanEdit(player.UniqueMultiplayerID, ItemRouterContract.ReadOwnerId(router.modData), Game1.MasterPlayer.UniqueMultiplayerID))
                return false;
            // A Removal request with 0 or 1 only toggles the lock, without the fingerprint check
            // or ConfigurationChanged. Any other Removal value reaches the switch's default arm
            // and changes nothing.
            if (request.Kind is RouterEditKind.Removal && request.Value is 0 or 1)
                return SetRemovalLocked(router, request.Value == 1);
            // Comparing fingerprints before and after means a setter that reports success without
            // altering the stored values does not count as a change.
            string before = GetConfigurationFingerprint(router);
            // Rule kinds with -1 clear the rule. Every other value must be a defined direction,
            // and the rule id must pass validation. Any other combination yields false.
            bool changed = request.Kind switch
            {
                RouterEditKind.Input when Enum.IsDefined(typeof(RelayDirection), request.Value) => ItemRouterContract.SetInput(router.modData, (RelayDirection)request.Value),
                RouterEditKind.Default when Enum.IsDefined(typeof(RelayDirection), request.Value) => ItemRouterContract.SetDefaultOutput(router.modData, (RelayDirection)request.Value),
                RouterEditKind.ItemRule when request.Value == -1 && IsValidItemRule(request.RuleId) => ItemRouterContract.SetRule(router.modData, request.RuleId!, null),
                RouterEditKind.ItemRule when IsValidItemRule(request.RuleId) && Enum.IsDefined(typeof(RelayDirection), request.Value) => ItemRouterContract.SetRule(router.modData, request.RuleId!, (RelayDirection)request.Value),
                RouterEditKind.CategoryRule when request.Value == -1 && IsValidCategoryRule(request.RuleId) => ItemRouterContract.SetCategoryRule(router.modData, request.RuleId!, null),
                RouterEditKind.CategoryRule when IsValidCategoryRule(request.RuleId) && Enum.IsDefined(typeof(RelayDirection), request.Value) => ItemRouterContract.SetCategoryRule(router.modData, request.RuleId!, (RelayDirection)request.Value),
                _ => false
            };
            // When the stored values really changed and the policy asks for it, the router is
            // locked against removal and listeners are told the configuration changed.
            bool contractsChanged = changed && before != GetConfigurationFingerprint(router);
            if (LogisticsRemovalPolicy.ShouldLockAfterConfigurationChange(contractsChanged))
            {
                SetRemovalLocked(router, true);
                ConfigurationChanged?.Invoke();
            }
            return contractsChanged;
        }
        /// <summary>
        /// Missing keys join as empty segments, so the fingerprint always has four
        /// newline-separated parts.
        /// </summary>
        private static string GetConfigurationFingerprint(Object router) => string.Join(
            '\n',
            router.modData.GetValueOrDefault(ItemRouterContract.InputKey),
            router.modData.GetValueOrDefault(ItemRouterContract.DefaultOutputKey),
            router.modData.GetValueOrDefault(ItemRouterContract.RulesKey),
            router.modData.GetValueOrDefault(ItemRouterContract.CategoryRulesKey));
        /// <summary>
        /// Returns whether the lock state differed, but writes the lock and fragility either way.
        /// </summary>
        private static bool SetRemovalLocked(Object router, bool locked)
        {
            bool changed = LogisticsSafetyContract.IsRemovalLocked(router.modData) != locked;
            LogisticsSafetyContract.ApplyManualRemovalLock(router.modData, locked);
            router.Fragility = LogisticsRemovalPolicy.GetFragility(locked);
            return changed;
        }
        /// <summary>
        /// The key must equal one of the known category keys exactly.
        /// </summary>
        private static bool IsValidCategoryRule(string? key)
            => key is not null && RouterItemCategoryPolicy.Categories.Any(category => category.Key == key);
        /// <summary>
        /// The id must round-trip to the same qualified id, so an id that does not match the
        /// created item's qualified id is rejected. The item must be a non-big-craftable Object
        /// that isn't furniture. Any exception while creating the item means the rule is invalid.
        /// </summary>
        private static bool IsValidItemRule(string? itemId)
        {
            if (string.IsNullOrWhiteSpace(itemId))
                return false;
            try
            {
                Item item = ItemRegistry.Create(itemId);
                return item.QualifiedItemId == itemId && item is Object { bigCraftable.Value: false } and not Furniture;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lazily scans every location on each enumeration and yields configured routers owned by
        /// ownerId, with their currently stored input side.
        /// </summary>
        internal IEnumerable<RouterInputEndpoint> GetOwnedRouters(long ownerId)
        {
            foreach (StardewValley.GameLocation location in CommonHelper.GetLocations().Distinct())
            foreach ((Vector2 tile, Object value) in location.Objects.Pairs)
            {
                if (ItemRouterContract.IsRouter(value.QualifiedItemId)
                    && ItemRouterContract.IsConfigured(value.modData)
                    && ItemRouterContract.ReadOwnerId(value.modData) == ownerId)
                {
                    yield return new RouterInputEndpoint(location, tile, value, ItemRouterContract.ReadInput(value.modData));
                }
            }
        }

        /// <summary>
        /// Returns null when the tile has no router, the router is unconfigured, or it listens on a
        /// different side than inputSide.
        /// </summary>
        public RouterInputEndpoint? GetInputEndpoint(StardewValley.GameLocation location, Vector2 tile, RelayDirection inputSide)
        {
            if (!TryGetRouter(location, tile, out Object router)
                || !ItemRouterContract.IsConfigured(router.modData)
                || ItemRouterContract.ReadInput(router.modData) != inputSide)
            {
                return null;
            }

            return new RouterInputEndpoint(location, tile, router, inputSide);
        }

        /// <summary>
        /// Re-checks the input side at transfer time, because the configuration may have changed
        /// after the endpoint was created.
        /// </summary>
        public bool CanReceive(RouterInputEndpoint endpoint)
        {
            return Context.IsMainPlayer
                && ItemRouterContract.IsConfigured(endpoint.Router.modData)
                && ItemRouterContract.ReadInput(endpoint.Router.modData) == endpoint.InputSide;
        }

        /// <summary>Move up to the requested count of an item through the router, returning the number moved.</summary>
        public int RouteItem(StardewValley.GameLocation location, Vector2 routerTile, RelayDirection inputSide, StardewValley.Item item, int count)
        {
            // The routed amount is capped at the item's stack. For example, count 10 on a stack of
            // 5 requests 5, and if the destination takes 3, then 3 is returned. Routing works on a
            // separate copy, so the caller's item is not reduced here.
            if (!Context.IsMainPlayer || item is null || count <= 0)
                return 0;
            var remaining = new DetachedTrackedStack(item, Math.Min(count, item.Stack));
            int requested = remaining.Count;
            Route(location, routerTile, inputSide, remaining);
            return requested - remaining.Count;
        }

        /// <summary>
        /// The router tile is the top-left corner of the endpoint's 1x1 tile area.
        /// </summary>
        public void Route(RouterInputEndpoint endpoint, ITrackedStack stack)
            => Route(endpoint.Location, new Vector2(endpoint.TileArea.X, endpoint.TileArea.Y), endpoint.InputSide, stack);

        /// <summary>
        /// Every precondition is rechecked before moving anything. When IsOwnerDisabled is unset,
        /// the owner is treated as enabled.
        /// </summary>
        private void Route(StardewValley.GameLocation location, Vector2 routerTile, RelayDirection inputSide, ITrackedStack stack)
        {
            if (stack.Count <= 0
                || !TryGetRouter(location, routerTile, out Object router)
                || !ItemRouterContract.IsConfigured(router.modData)
                || ItemRouterContract.ReadInput(router.modData) != inputSide
                || (IsOwnerDisabled?.Invoke(ItemRouterContract.ReadOwnerId(router.modData)) ?? false))
                return;
            if (!TryResolveDestination(location, routerTile, router, stack.Sample, out IAutomatable? destination))
                return;
            // A locked or input-disabled container, a machine that isn't empty, or a pathway that
            // can't receive leaves the stack untouched, so nothing counts as moved.
            switch (destination)
            {
                case IContainer container when !container.IsLocked && NetworkRelayContract.IsInputEnabled(container.ModData):
                    container.Store(stack);
                    break;
                case IContainer:
                    break;
                // The machine pulls its input from a storage wrapper around the routed stack, so
                // whatever it consumes comes straight out of that stack.
                case IMachine machine when machine.GetState() == MachineState.Empty:
                    machine.SetInput(new SingleStackStorage(stack));
                    break;
                case PathwayInputEndpoint pathway when pathway.CanReceive:
                    pathway.TryPush(stack);
                    break;
            }
        }

        /// <summary>
        /// Resolves by item id alone, using the "other" category key.
        /// </summary>
        internal bool TryGetRouteEdge(RouterInputEndpoint router, string? itemId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IAutomatable? destination)
            => TryGetRouteEdge(router, itemId, "other", out destination);

        internal bool TryGetRouteEdge(RouterInputEndpoint router, string? itemId, string categoryKey, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IAutomatable? destination)
            => TryResolveDestination(router.Location, router.Tile, router.Router, itemId, categoryKey, out destination);

        /// <summary>
        /// The category key comes from the item's category and whether it has the forage_item tag.
        /// </summary>
        private bool TryResolveDestination(StardewValley.GameLocation location, Vector2 routerTile, Object router, StardewValley.Item item, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IAutomatable? destination)
            => TryResolveDestination(location, routerTile, router, item.QualifiedItemId, RouterItemCategoryPolicy.GetKey(item.Category, item.HasContextTag("forage_item")), out destination);

        /// <summary>
        /// The policy resolves the output side from the input side, default output, item rules and
        /// category rules. A null result means the item has no route.
        /// </summary>
        private bool TryResolveDestination(StardewValley.GameLocation location, Vector2 routerTile, Object router, string? itemId, string categoryKey, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IAutomatable? destination)
        {
            destination = null;
            // Directions are cast to int for the policy, and keys are compared ordinally.
            var itemRules = ItemRouterContract.ReadRules(router.modData).ToDictionary(pair => pair.Key, pair => (int)pair.Value, StringComparer.Ordinal);
            var categoryRules = ItemRouterContract.ReadCategoryRules(router.modData).ToDictionary(pair => pair.Key, pair => (int)pair.Value, StringComparer.Ordinal);
            if (RouterRoutingPolicy.Resolve((int)ItemRouterContract.ReadInput(router.modData), (int)ItemRouterContract.ReadDefaultOutput(router.modData), itemRules, categoryRules, itemId, categoryKey) is not int rawDirection)
                return false;
            var direction = (RelayDirection)rawDirection;
            var outputTile = routerTile + NetworkRelayManager.GetOffset(direction);
            if (location.Objects.TryGetValue(outputTile, out Object target))
            {
                // Outputs into another router or a relay device are refused, so items never pass
                // directly from one router into such a device.
                if (ItemRouterContract.IsRouter(target.QualifiedItemId) || NetworkRelayContract.IsDevice(target.QualifiedItemId))
                    return false;
                destination = Factory.GetFor(target, location, outputTile);
                if (destination is Connector)
                    destination = Machines.GetPathwayInput(location, outputTile);
            }
            else
            {
                // An empty output tile can still feed a pathway network when one starts there.
                destination = Machines.GetPathwayInput(location, outputTile);
            }
            // Only containers, machines and pathway inputs count as routable destinations.
            return destination is IContainer or IMachine or PathwayInputEndpoint;
        }

        /// <summary>
        /// Text for the settings view. It uses the same tile checks as destination resolution, so
        /// what is shown matches where items would go.
        /// </summary>
        public string DescribeOutput(StardewValley.GameLocation location, Vector2 routerTile, RelayDirection output)
        {
            var outputTile = routerTile + NetworkRelayManager.GetOffset(output);
            if (!location.Objects.TryGetValue(outputTile, out Object value))
                return Machines.GetPathwayInput(location, outputTile) is null ? "Nothing connected" : "Pathway network";
            if (ItemRouterContract.IsRouter(value.QualifiedItemId) || NetworkRelayContract.IsDevice(value.QualifiedItemId))
                return "Unsupported device";

            var destination = Factory.GetFor(value, location, outputTile);
            if (destination is Connector)
                destination = Machines.GetPathwayInput(location, outputTile);

            return destination switch
            {
                IContainer container => container.Name,
                IMachine machine => machine.MachineTypeID,
                PathwayInputEndpoint => "Pathway network",
                _ => "Unsupported object"
            };
        }

        private static bool TryGetRouter(StardewValley.GameLocation location, Vector2 tile, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Object? router)
        {
            router = location.Objects.GetValueOrDefault(tile);
            return router is not null && ItemRouterContract.IsRouter(router.QualifiedItemId);
        }

        /// <summary>
        /// Owner priority: the farmhouse owner, then an owner id parsed from the location's
        /// modData, then the object's owner field, where 0 falls back to the host.
        /// </summary>
        private static long GetOwnerId(StardewValley.GameLocation location, Object router)
        {
            if (location is FarmHouse { owner: not null } house)
                return house.owner.UniqueMultiplayerID;
            if (long.TryParse(location.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long owner))
                return owner;
            return router.owner.Value == 0 ? Game1.MasterPlayer.UniqueMultiplayerID : router.owner.Value;
        }

        internal sealed record RouterInputEndpoint(StardewValley.GameLocation Location, Vector2 Tile, Object Router, RelayDirection InputSide) : IAutomatable
        {
            /// <summary>
            /// Routers always occupy a single tile, so the area is 1x1 at Tile.
            /// </summary>
            public Rectangle TileArea { get; } = new((int)Tile.X, (int)Tile.Y, 1, 1);
        }
        /// <summary>
        /// Holds its own single-item copy sized to the requested count, so reductions affect only
        /// this copy.
        /// </summary>
        private sealed class DetachedTrackedStack : ITrackedStack
        {
            private Item? Value;
            public Item? Sample => Value;
            public string Type => Value!.QualifiedItemId;
            public int Count => Value!.Stack;
            public DetachedTrackedStack(Item sample, int count) { Value = sample.getOne(); Value.Stack = count; }
            /// <summary>
            /// Negative counts are ignored and the stack never goes below zero. For example, a
            /// stack of 5 becomes 0 after Reduce(8) and stays 5 after Reduce(-2).
            /// </summary>
            public void Reduce(int count) => Value!.Stack = Math.Max(0, Value.Stack - Math.Max(0, count));
            public Item? Take(int count)
            {
                // The take is clamped to what remains. For example, Take(4) on 3 returns a new
                // item of 3 and leaves 0, while Take(0) returns null.
                int actual = Math.Min(Count, Math.Max(0, count));
                if (actual <= 0)
                    return null;
                Item split = Value!.getOne();
                split.Stack = actual;
                Reduce(actual);
                return split;
            }
        }

        /// <summary>
        /// Presents the one routed stack as a machine's input storage, with no containers. TryPush
        /// refuses everything, so machine output can't be placed into it.
        /// </summary>
        private sealed class SingleStackStorage : IStorage
        {
            private readonly ITrackedStack Stack;
            public IContainer[] InputContainers { get; } = Array.Empty<IContainer>();
            public IContainer[] OutputContainers { get; } = Array.Empty<IContainer>();

            public SingleStackStorage(ITrackedStack stack)
            {
                this.Stack = stack;
            }

            public bool HasLockedContainers()
            {
                return false;
            }

            public IEnumerable<ITrackedStack> GetItems()
            {
                if (Stack.Count > 0)
                    yield return Stack;
            }

            /// <summary>
            /// The consumable wraps the shared routed stack, so reducing it consumes from the
            /// routed items.
            /// </summary>
            public bool TryGetIngredient(Func<ITrackedStack, bool> predicate, int count, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IConsumable? consumable)
            {
                if (Stack.Count >= count && predicate(Stack))
                {
                    consumable = new Consumable(Stack, count);
                    return true;
                }

                consumable = null;
                return false;
            }

            /// <summary>
            /// The first recipe, in array order, that accepts the stack and has enough input wins.
            /// </summary>
            public bool TryGetIngredient(IRecipe[] recipes, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IConsumable? consumable, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IRecipe? recipe)
            {
                foreach (IRecipe current in recipes)
                {
                    if (current.AcceptsInput(Stack) && Stack.Count >= current.InputCount)
                    {
                        recipe = current;
                        consumable = new Consumable(Stack, current.InputCount);
                        return true;
                    }
                }

                recipe = null;
                consumable = null;
                return false;
            }

            /// <summary>
            /// Consumes only when the whole requested count is available and matches the predicate.
            /// </summary>
            public bool TryConsume(Func<ITrackedStack, bool> predicate, int count)
            {
                if (!TryGetIngredient(predicate, count, out IConsumable? consumable))
                    return false;

                consumable.Reduce();
                return true;
            }

            public bool TryPush(ITrackedStack item)
            {
                return false;
            }
        }
    }
}
