/*
 * Exposes automation controls to other mods and runs a self-test suite against them. Most public
 * methods check raw ints against enums, or check host and argument rules, and then forward the
 * call to the MachineManager, NetworkRelayManager or ItemRouterManager given to the constructor.
 * The test lifecycle is Preflight, Setup, Update, Verify and Cleanup. Any suite id other than
 * "automation" is passed to HostedAutomationModules. For "automation", every fixture runs inside
 * Setup and Verify only reports. The fixtures place chests, kegs, relays, routers and pathway
 * floors on free tiles of the farm, farmhouse or cellar, and each records a flag and any failure
 * message through Assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.GameData;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Shops;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Pathoschild.Stardew.Automate.Framework.Machines;
using Pathoschild.Stardew.Automate.Framework.Machines.Objects;
using Pathoschild.Stardew.Automate.Framework.Storage;
using Pathoschild.Stardew.Automate.Hosting;
using Pathoschild.Stardew.Common;
using DalroVel.Automation;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>
/// All fixture results live in the fields below. Setup resets them at its start, Verify reads them,
/// and Cleanup clears only the failure list, so the flags keep their last values until the next
/// Setup.
/// </summary>
public class WelraRixApi : IWelraRixApi
{
	/// <summary>
	/// Used only as the logger argument when machine groups are built straight from the factory.
	/// </summary>
	private readonly IMonitor Monitor;
	private readonly MachineManager MachineManager;
	private readonly NetworkRelayManager RelayManager;
	private readonly ItemRouterManager RouterManager;
	private readonly HostedAutomationModules HostedModules;
	/// <summary>
	/// Counts every Assert call, whether or not it passes, so Verify can report how many checks
	/// ran.
	/// </summary>
	private int AssertionsRun;
	/// <summary>
	/// Number of the two farmhouse fixture kegs holding output after one Automate pass; 2 means
	/// both started.
	/// </summary>
	private int FarmhouseMachinesStarted;
	/// <summary>
	/// Each flag from here on holds the outcome of one fixture check. Setup sets them all to false
	/// and Verify renders each with ToString.
	/// </summary>
	private bool FarmhousePotExcluded;
	private bool TextSignsIgnored;
	private bool BigStoneChestAutomated;
	private bool SignedOwnerIdPersisted;
	private bool RelayItemsRemovableByDefault;
	private bool RelaySpriteValid;
	private bool RelayRecipesValid;
	private bool RelayRecipesKnown;
	private bool RouterRecipeValid;
	private bool RouterRecipeKnown;
	private bool RouterSpriteValid;
	private bool RouterPlacementAutoOriented;
	private bool RouterStrictRouting;
	private bool PathwayDataValid;
	private bool PathwayRecipeValid;
	private bool PathwaySoldByRobin;
	private bool PathwayUnlockedWithFurnace;
	private bool PathwayNetworkConnected;
	private bool RouterPathwayInjection;
	private bool RelayPathwayInjection;
	private bool HopperPathwayInjection;
	private bool LogisticsDevicesDoNotBridgePathways;
	private bool WeatheredFloorVanilla;
	private bool UpgradedKegOverridesValid;
	private bool PrismaticOnly5Valid;
	private bool PrismaticOnly405Valid;
	private bool BusyLowerTierFallbackValid;
	private bool OutdoorAutomationDisabled;
	private bool OutdoorRelayTransfer;
	private bool LogisticsCircuitBreakerTripped;
	private bool LogisticsOwnerWideShutdown;
	private bool RelayGenerationBarrier;
	private bool LogisticsCircuitRecovery;
	private bool FridgeRejectedMachineOutput;
	/// <summary>
	/// Holds the messages of failed checks and of fixtures that threw inside their own try block;
	/// when it is empty, Verify reports PASSED.
	/// </summary>
	private readonly List<string> ValidationFailures = [];
	/// <summary>
	/// Keyed by fruit count from the keg table, with whether that scenario matched. Verify prints
	/// the entries sorted by key as count:result.
	/// </summary>
	private readonly Dictionary<int, bool> KegPriorityScenarios = [];
	/// <summary>
	/// Stays "not-run" until the farmhouse fixture finishes, then holds the location name and strip
	/// origin as name@x,y.
	/// </summary>
	private string FarmhouseFixture = "not-run";
	/// <summary>
	/// Same format as FarmhouseFixture, filled in by the upgraded-keg priority fixture once all its
	/// scenarios have run.
	/// </summary>
	private string KegPriorityFixture = "not-run";

	/// <summary>
	/// Internal, so only this assembly creates the API. It only stores its collaborators.
	/// </summary>
	internal WelraRixApi(IMonitor monitor, MachineManager machineManager, NetworkRelayManager relayManager, ItemRouterManager routerManager, HostedAutomationModules hostedModules)
	{
		this.Monitor = monitor;
		this.MachineManager = machineManager;
		this.RelayManager = relayManager;
		this.RouterManager = routerManager;
		this.HostedModules = hostedModules;
	}

	/// <summary>
	/// Besides queuing a machine rescan for the location, it marks relay manager state invalid, so
	/// relay handling is refreshed together with machine groups.
	/// </summary>
	public void QueueReload(GameLocation location)
	{
		this.MachineManager.QueueReload(location);
		this.RelayManager.Invalidate();
	}

	/// <summary>
	/// Takes raw ints so callers need not reference the enums. Enum.IsDefined rejects any value
	/// that is not declared, for example role 99, and returns false before the cast, which on its
	/// own would accept any int.
	/// </summary>
	public bool ConfigureRelayDevice(GameLocation location, Vector2 tile, int role, int channel, int direction, long ownerId)
	{
		if (!Enum.IsDefined(typeof(RelayDeviceRole), role) || !Enum.IsDefined(typeof(RelayChannel), channel) || !Enum.IsDefined(typeof(RelayDirection), direction))
			return false;

		return this.RelayManager.ConfigureDevice(location, tile, (RelayDeviceRole)role, (RelayChannel)channel, (RelayDirection)direction, ownerId);
	}

	public IDictionary<string, string> GetRelayDevice(GameLocation location, Vector2 tile)
	{
		return this.RelayManager.GetStatus(location, tile);
	}

	/// <summary>
	/// A null location makes the null-conditional lookup yield null, so the method returns false
	/// instead of throwing. Otherwise the placed object's qualified id decides.
	/// </summary>
	public bool IsItemRouter(GameLocation location, Vector2 tile)
	{
		StardewValley.Object? routerObject = location?.Objects.GetValueOrDefault(tile);
		return routerObject is not null && ItemRouterContract.IsRouter(routerObject.QualifiedItemId);
	}

	/// <summary>
	/// An undefined direction returns 0, meaning nothing was routed. Otherwise it passes through
	/// the router manager's count of routed items.
	/// </summary>
	public int RouteItem(GameLocation location, Vector2 routerTile, int inputDirection, Item item, int count)
	{
		if (!Enum.IsDefined(typeof(RelayDirection), inputDirection))
			return 0;

		return this.RouterManager.RouteItem(location, routerTile, (RelayDirection)inputDirection, item, count);
	}

	public bool IsPathwayInput(GameLocation location, Vector2 tile)
	{
		return this.MachineManager.GetPathwayInput(location, tile) is not null;
	}

	/// <summary>
	/// Only the host may push. A null item, a count of zero or less, or a tile with no
	/// PathwayInputEndpoint returns 0 without touching the network.
	/// </summary>
	public int PushToPathway(GameLocation location, Vector2 tile, Item item, int count)
	{
		if (!Context.IsMainPlayer
			|| item is null
			|| count <= 0
			|| this.MachineManager.GetPathwayInput(location, tile) is not PathwayInputEndpoint input)
		{
			return 0;
		}

		// Offers at most the item's stack: a count of 10 on a stack of 4 wraps 4. The wrapper
		// holds its own item from getOne, and TryPush lowers that wrapper's count as the network
		// accepts items.
		var stack = new ApiTrackedStack(item, Math.Min(count, item.Stack));
		int offered = stack.Count;
		input.TryPush(stack);
		// The result is what the network took: offering 4 and having 1 left returns 3. This method
		// never writes item.Stack, so the caller must remove the returned amount from its own
		// item.
		return offered - stack.Count;
	}

	public bool IsLogisticsDeviceDisabled(GameLocation location, Vector2 tile)
	{
		return this.RelayManager.IsDeviceDisabled(location, tile);
	}

	public IReadOnlyList<Vector2> GetDisabledLogisticsTiles(GameLocation location)
	{
		return this.RelayManager.GetDisabledDeviceTiles(location);
	}

	/// <summary>
	/// Only passes a request to the relay manager; when it takes effect is up to that manager.
	/// </summary>
	public void InvalidateLogisticsSafety()
	{
		this.RelayManager.RequestSafetyInvalidation();
	}

	/// <summary>
	/// Builds a tile-to-state map limited to tileArea from the machines of every group GetForApi
	/// returns. A machine that only partly overlaps adds just the tiles inside the area. For
	/// example, a 2-tile-wide machine at x 4-5 with an area starting at x 5 adds only x 5.
	/// </summary>
	public IDictionary<Vector2, int> GetMachineStates(GameLocation location, Rectangle tileArea)
	{
		var states = new Dictionary<Vector2, int>();
		foreach (IMachine machine in this.MachineManager.GetForApi(location).SelectMany(group => group.Machines))
		{
			if (!machine.TileArea.Intersects(tileArea))
				continue;

			// The state is stored as its int value. If two machines cover one tile, the one
			// iterated later overwrites the earlier entry.
			int state = (int)machine.GetState();
			foreach (Vector2 tile in machine.TileArea.GetTiles())
			{
				if (tileArea.Contains((int)tile.X, (int)tile.Y))
					states[tile] = state;
			}
		}
		return states;
	}

	/// <summary>
	/// Finds the group that holds a workbench covering workbenchPosition and returns that group's
	/// chests. When no group matches, the result is an empty list.
	/// </summary>
	public List<Chest> GetChestsInNetwork(GameLocation location, Vector2 workbenchPosition)
	{
		var chests = new List<Chest>();
		// ToList takes a snapshot of the groups before scanning them.
		foreach (var group in this.MachineManager.GetForApi(location).ToList())
		{
			bool isWorkbenchNetwork = false;
			foreach (var machine in group.Machines)
			{
				// A workbench may appear directly or inside a MachineWrapper; any other machine is
				// skipped.
				if (machine is not WorkbenchMachine && (machine is not MachineWrapper wrapped || wrapped.Machine is not WorkbenchMachine))
					continue;

				if (machine.TileArea.Contains((int)workbenchPosition.X, (int)workbenchPosition.Y))
				{
					isWorkbenchNetwork = true;
					break;
				}
			}

			if (!isWorkbenchNetwork)
				continue;

			// Only ChestContainer entries are returned; other container kinds in the same group
			// are left out.
			foreach (IContainer container in group.Containers)
			{
				if (container is ChestContainer chest)
					chests.Add(chest.SourceChest);
			}
			// Stops after the first matching group, so a position covered in two groups yields
			// only the first group's chests.
			break;
		}
		return chests;
	}

	/// <summary>
	/// Lists the built-in suite first, then the hosted ones. The ordinal Distinct drops a hosted id
	/// that repeats "automation" or another hosted id.
	/// </summary>
	public IReadOnlyList<string> GetTestSuiteIds()
	{
		return new[] { "automation" }
			.Concat(this.HostedModules.GetTestSuiteIds())
			.Distinct(StringComparer.Ordinal)
			.ToArray();
	}

	/// <summary>
	/// Other suites report their own dependencies through the hosted modules; the built-in suite
	/// declares only "world".
	/// </summary>
	public IReadOnlyList<string> GetTestDependencies(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
			return this.HostedModules.GetTestDependencies(suiteId);

		return ["world"];
	}

	/// <summary>
	/// For the built-in suite, READY needs both a loaded world and the main player; if either is
	/// missing, the result is FAILED.
	/// </summary>
	public IDictionary<string, string> Preflight(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
			return this.HostedModules.Invoke(suiteId, "Preflight");

		bool ready = Context.IsWorldReady && Context.IsMainPlayer;
		return ValidationResult(ready ? "READY" : "FAILED", ready ? "WelraRix policy fixtures can run." : "A host-loaded save is required.");
	}

	/// <summary>
	/// All fixture work happens here, not in Update. State is reset first so a rerun cannot inherit
	/// old flags, then the scope checks and the fixtures run in a fixed order.
	/// </summary>
	public IDictionary<string, string> Setup(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
			return this.HostedModules.Invoke(suiteId, "Setup");

		// Every flag and counter goes back to its unset value, and both fixture strings return to
		// "not-run", before any check runs.
		this.ValidationFailures.Clear();
		this.AssertionsRun = 0;
		this.FarmhouseMachinesStarted = 0;
		this.FarmhousePotExcluded = false;
		this.TextSignsIgnored = false;
		this.BigStoneChestAutomated = false;
		this.SignedOwnerIdPersisted = false;
		this.RelayItemsRemovableByDefault = false;
		this.RelaySpriteValid = false;
		this.RelayRecipesValid = false;
		this.RelayRecipesKnown = false;
		this.RouterRecipeValid = false;
		this.RouterRecipeKnown = false;
		this.RouterSpriteValid = false;
		this.RouterPlacementAutoOriented = false;
		this.RouterStrictRouting = false;
		this.PathwayDataValid = false;
		this.PathwayRecipeValid = false;
		this.PathwaySoldByRobin = false;
		this.PathwayUnlockedWithFurnace = false;
		this.PathwayNetworkConnected = false;
		this.RouterPathwayInjection = false;
		this.RelayPathwayInjection = false;
		this.HopperPathwayInjection = false;
		this.LogisticsDevicesDoNotBridgePathways = false;
		this.WeatheredFloorVanilla = false;
		this.UpgradedKegOverridesValid = false;
		this.KegPriorityScenarios.Clear();
		this.PrismaticOnly5Valid = false;
		this.PrismaticOnly405Valid = false;
		this.BusyLowerTierFallbackValid = false;
		this.OutdoorAutomationDisabled = false;
		this.OutdoorRelayTransfer = false;
		this.LogisticsCircuitBreakerTripped = false;
		this.LogisticsOwnerWideShutdown = false;
		this.RelayGenerationBarrier = false;
		this.LogisticsCircuitRecovery = false;
		this.FridgeRejectedMachineOutput = false;
		this.FarmhouseFixture = "not-run";
		this.KegPriorityFixture = "not-run";

		// Static scope rules, checked without placing anything: the farmhouse and cellar types
		// allow full networks, both shed names count as player sheds, the listed other building
		// names do not, and the outdoor farm allows no full network.
		this.Assert(AutomationScope.AllowsIntrinsicFullNetworkType(typeof(StardewValley.Locations.FarmHouse)), "farmhouse rejected full networks");
		this.Assert(AutomationScope.AllowsIntrinsicFullNetworkType(typeof(StardewValley.Locations.Cellar)), "cellar rejected full networks");
		this.Assert(AutomationScope.IsPlayerShed("Shed") && AutomationScope.IsPlayerShed("Big Shed"), "shed type rejected full networks");
		this.Assert(!AutomationScope.IsPlayerShed("Greenhouse") && !AutomationScope.IsPlayerShed("Barn") && !AutomationScope.IsPlayerShed("Big Coop") && !AutomationScope.IsPlayerShed("garnovex.HomesteadFarmhands_Aquarium"), "a prohibited building type accepted full networks");
		this.Assert(!AutomationScope.AllowsFullNetworks(Game1.getFarm()), "the outdoor farm accepted a full automation network");
		// The order matters. ValidateFarmhouseNetwork raises the house to level 3 and leaves its
		// fixture in place, so later farmhouse fixtures search for free tiles on the upgraded map
		// around it, and the Text Sign fixture looks up the cellar named by that house. None of
		// these calls is wrapped here, so an exception from one stops the rest.
		this.ValidateOutdoorAutomationBoundary();
		this.ValidateComplexRelayRouterRoutes();
		this.ValidateFarmhouseNetwork();
		this.ValidateFridgeOutputFilter();
		this.ValidateRelayRecipes();
		this.ValidatePathwayRegistration();
		this.ValidatePathwayInjection();
		this.ValidateUpgradedKegOverrides();
		this.ValidateUpgradedKegInputPriority();
		this.ValidateRelayDeviceContract();
		this.ValidateRouterContract();
		this.ValidateTextSignsAreInert();
		// RUNNING only means the fixtures were evaluated; pass or fail is decided in Verify from
		// the recorded failures.
		return ValidationResult("RUNNING", "WelraRix location, entity, indoor-network, and outdoor-relay fixtures were evaluated.");
	}

	/// <summary>
	/// The built-in suite has no per-tick work, so it always answers READY.
	/// </summary>
	public IDictionary<string, string> Update(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
			return this.HostedModules.Invoke(suiteId, "Update");

		return ValidationResult("READY", "WelraRix suite is ready to verify.");
	}

	/// <summary>
	/// Builds the report from the stored results. State is PASSED only when no failure was
	/// recorded, and bool fields show as True or False through ToString.
	/// </summary>
	public IDictionary<string, string> Verify(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
			return this.HostedModules.Invoke(suiteId, "Verify");

		return new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["State"] = this.ValidationFailures.Count == 0 ? "PASSED" : "FAILED",
			["Assertions"] = this.AssertionsRun.ToString(),
			["FarmhouseFixture"] = this.FarmhouseFixture,
			["FarmhouseMachinesStarted"] = this.FarmhouseMachinesStarted.ToString(),
			["FarmhouseGardenPotExcluded"] = this.FarmhousePotExcluded.ToString(),
			["TextSignsIgnored"] = this.TextSignsIgnored.ToString(),
			["BigStoneChestAutomated"] = this.BigStoneChestAutomated.ToString(),
			["SignedOwnerIdPersisted"] = this.SignedOwnerIdPersisted.ToString(),
			["RelayItemsRemovableByDefault"] = this.RelayItemsRemovableByDefault.ToString(),
			["RelaySpriteValid"] = this.RelaySpriteValid.ToString(),
			["RelayRecipesValid"] = this.RelayRecipesValid.ToString(),
			["RelayRecipesKnown"] = this.RelayRecipesKnown.ToString(),
			["RouterRecipeValid"] = this.RouterRecipeValid.ToString(),
			["RouterRecipeKnown"] = this.RouterRecipeKnown.ToString(),
			["RouterSpriteValid"] = this.RouterSpriteValid.ToString(),
			["RouterPlacementAutoOriented"] = this.RouterPlacementAutoOriented.ToString(),
			["RouterStrictRouting"] = this.RouterStrictRouting.ToString(),
			["PathwayDataValid"] = this.PathwayDataValid.ToString(),
			["PathwayRecipeValid"] = this.PathwayRecipeValid.ToString(),
			["PathwaySoldByRobin"] = this.PathwaySoldByRobin.ToString(),
			["PathwayUnlockedWithFurnace"] = this.PathwayUnlockedWithFurnace.ToString(),
			["PathwayNetworkConnected"] = this.PathwayNetworkConnected.ToString(),
			["RouterPathwayInjection"] = this.RouterPathwayInjection.ToString(),
			["RelayPathwayInjection"] = this.RelayPathwayInjection.ToString(),
			["HopperPathwayInjection"] = this.HopperPathwayInjection.ToString(),
			["LogisticsDevicesDoNotBridgePathways"] = this.LogisticsDevicesDoNotBridgePathways.ToString(),
			["WeatheredFloorVanilla"] = this.WeatheredFloorVanilla.ToString(),
			["UpgradedKegOverridesValid"] = this.UpgradedKegOverridesValid.ToString(),
			["KegPriorityScenarios"] = string.Join(", ", this.KegPriorityScenarios.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}:{pair.Value}")),
			["KegPriorityPrismaticOnly5"] = this.PrismaticOnly5Valid.ToString(),
			["KegPriorityPrismaticOnly405"] = this.PrismaticOnly405Valid.ToString(),
			["KegPriorityBusyLowerTierFallback"] = this.BusyLowerTierFallbackValid.ToString(),
			["KegPriorityFixture"] = this.KegPriorityFixture,
			["OutdoorAutomationDisabled"] = this.OutdoorAutomationDisabled.ToString(),
			["OutdoorRelayTransfer"] = this.OutdoorRelayTransfer.ToString(),
			["LogisticsCircuitBreakerTripped"] = this.LogisticsCircuitBreakerTripped.ToString(),
			["LogisticsOwnerWideShutdown"] = this.LogisticsOwnerWideShutdown.ToString(),
			["RelayGenerationBarrier"] = this.RelayGenerationBarrier.ToString(),
			["LogisticsCircuitRecovery"] = this.LogisticsCircuitRecovery.ToString(),
			["FridgeRejectedMachineOutput"] = this.FridgeRejectedMachineOutput.ToString(),
			["Failures"] = string.Join("; ", this.ValidationFailures),
			["Message"] = this.ValidationFailures.Count == 0 ? "WelraRix 2.0 scope assertions passed." : string.Join("; ", this.ValidationFailures)
		};
	}

	/// <summary>
	/// Checks that storing a machine output through the automation container on the fridge tile
	/// leaves the fridge unchanged.
	/// </summary>
	private void ValidateFridgeOutputFilter()
	{
		// Not caught here or in Setup, so a missing farmhouse or fridge aborts all remaining
		// fixtures.
		StardewValley.Locations.FarmHouse house = Utility.getHomeOfFarmer(Game1.player)
			?? throw new InvalidOperationException("The host farmhouse couldn't be resolved for fridge-output validation.");
		Chest fridge = house.GetFridge(false)
			?? throw new InvalidOperationException("The host farmhouse didn't expose a kitchen fridge for output validation.");

		// Resolves whatever automatable the manager assigns to the fridge tile. Only a
		// ChestContainer gets the Store attempt below.
		IAutomatable fridgeAutomatable = this.MachineManager
			.GetDefaultForTile(house, house.fridgePosition.ToVector2());
		Item ironBar = ItemRegistry.Create("(O)335");
		TrackedItem output = new(ironBar);
		// Counts matching slots, not items, before and after the store, so any stack added to the
		// fridge changes the number.
		int beforeCount = fridge.Items.Count(item => item?.QualifiedItemId == ironBar.QualifiedItemId);
		if (fridgeAutomatable is ChestContainer outputContainer)
			outputContainer.Store(output);
		int afterCount = fridge.Items.Count(item => item?.QualifiedItemId == ironBar.QualifiedItemId);
		// Passes only when the fridge tile is a ChestContainer, the tracked output still holds its
		// single item and the fridge has the same number of matching slots. A non-chest
		// automatable fails the check.
		this.FridgeRejectedMachineOutput = fridgeAutomatable is ChestContainer && output.Count == 1 && beforeCount == afterCount;
		this.Assert(this.FridgeRejectedMachineOutput, "a filtered furnace output was inserted directly into the kitchen fridge");
	}

	private void ValidateUpgradedKegOverrides()
	{
		// Copies the overrides into a case-insensitive dictionary so the lookups below ignore the
		// casing of the configured ids.
		var overrides = new Dictionary<string, Framework.Models.ModConfigMachine>(this.MachineManager.GetMachineOverrides(), StringComparer.OrdinalIgnoreCase);
		var expectedPriorities = new (string IdEnding, int Priority)[]
		{
			("garnovexWelraRixMachinesKegCopper", 60),
			("garnovexWelraRixMachinesKegIron", 70),
			("garnovexWelraRixMachinesKegGold", 80),
			("garnovexWelraRixMachinesKegIridium", 90),
			("garnovexWelraRixMachinesKegPrismatic", 100)
		};

		// Each of the five id endings must be present, enabled and at exactly its priority (for
		// example the Iron entry at 70), and no key may start with "CFUpgradedKegsCP".
		this.UpgradedKegOverridesValid = expectedPriorities.All(item =>
			overrides.TryGetValue(item.IdEnding, out var config) && config.Enabled && config.Priority == item.Priority)
			&& !overrides.Keys.Any(id => id.StartsWith("CFUpgradedKegsCP", StringComparison.OrdinalIgnoreCase));
		this.Assert(this.UpgradedKegOverridesValid, "upgraded-keg priorities did not target the Fjord-owned machine IDs");
	}

	/// <summary>
	/// Runs the fruit-count table against six kegs, then three special layouts. Every layout goes
	/// through EvaluateUpgradedKegInputs, which rebuilds the same strip each time, and its placed
	/// objects stay in the house after this method returns.
	/// </summary>
	private void ValidateUpgradedKegInputPriority()
	{
		StardewValley.Locations.FarmHouse house = Utility.getHomeOfFarmer(Game1.player)
			?? throw new InvalidOperationException("The host farmhouse couldn't be resolved for upgraded-keg priority validation.");
		// Seven tiles: the chest at the origin and up to six kegs to its right.
		Vector2 origin = FindUnusedStrip(house, 7);
		var kegTypes = new (string Name, string QualifiedItemId)[]
		{
			("Vanilla", "(BC)12"),
			("Copper", "(BC)garnovex.WelraRix.Machines_Keg-Copper"),
			("Iron", "(BC)garnovex.WelraRix.Machines_Keg-Iron"),
			("Gold", "(BC)garnovex.WelraRix.Machines_Keg-Gold"),
			("Iridium", "(BC)garnovex.WelraRix.Machines_Keg-Iridium"),
			("Prismatic", "(BC)garnovex.WelraRix.Machines_Keg-Prismatic")
		};

		// Each row pairs a fruit count with the keg stacks expected after one Automate pass, and
		// the rows cover both ends of each tier, such as 10 in Copper and 11 in Iron. Above 400,
		// Prismatic takes 400 and the remainder is expected where the smaller rows place that
		// amount: 405 expects 400 Prismatic plus 5 Copper.
		foreach ((int fruitCount, (string Name, int ExpectedStack)[] expected) in new (int, (string, int)[])[]
		{
			(1, [("Vanilla", 1)]),
			(5, [("Copper", 5)]),
			(10, [("Copper", 10)]),
			(11, [("Iron", 11)]),
			(50, [("Iron", 50)]),
			(51, [("Gold", 51)]),
			(100, [("Gold", 100)]),
			(101, [("Iridium", 101)]),
			(200, [("Iridium", 200)]),
			(201, [("Prismatic", 201)]),
			(399, [("Prismatic", 399)]),
			(400, [("Prismatic", 400)]),
			(401, [("Prismatic", 400), ("Vanilla", 1)]),
			(402, [("Prismatic", 400), ("Copper", 2)]),
			(405, [("Prismatic", 400), ("Copper", 5)])
		})
		{
			(Dictionary<string, StardewValley.Object> machines, Chest chest, IMachineGroup? group) = this.EvaluateUpgradedKegInputs(fruitCount, kegTypes, null, house, origin);
			// A keg listed in the expectation must hold exactly that stack; a keg not listed must
			// be empty.
			var expectedByKeg = expected.ToDictionary(pair => pair.Name, pair => pair.ExpectedStack, StringComparer.Ordinal);
			// Also requires a group containing every keg and an emptied chest, so leftover fruit
			// fails the row even when every keg matched.
			bool passed = group is not null && chest.Items.All(item => item is null)
				&& kegTypes.All(type => expectedByKeg.TryGetValue(type.Name, out int expectedStack)
					? machines[type.Name].heldObject.Value?.Stack == expectedStack
					: machines[type.Name].heldObject.Value is null);
			// This is an indexed write, so a repeated fruit count would overwrite its earlier
			// result.
			this.KegPriorityScenarios[fruitCount] = passed;
			string expectation = string.Join(" + ", expected.Select(pair => $"{pair.ExpectedStack} {pair.Name}"));
			this.Assert(passed, $"{fruitCount} fruit did not route as {expectation}");
		}

		// Five identical Prismatic kegs, named Prismatic1 to Prismatic5, test how input splits
		// among equal kegs.
		var prismaticOnlyTypes = Enumerable.Range(1, 5)
			.Select(index => ($"Prismatic{index}", "(BC)garnovex.WelraRix.Machines_Keg-Prismatic"))
			.ToArray();
		(Dictionary<string, StardewValley.Object> prismaticMachines, Chest prismaticChest, IMachineGroup? prismaticGroup) = this.EvaluateUpgradedKegInputs(5, prismaticOnlyTypes, null, house, origin);
		// Exactly one keg must take all 5 fruit, and the other four must stay empty.
		this.PrismaticOnly5Valid = prismaticGroup is not null
			&& prismaticChest.Items.All(item => item is null)
			&& prismaticMachines.Values.Count(machine => machine.heldObject.Value?.Stack == 5) == 1
			&& prismaticMachines.Values.Count(machine => machine.heldObject.Value is not null) == 1;
		this.Assert(this.PrismaticOnly5Valid,
			"5 fruit were not processed when only Prismatic Kegs were available");

		(Dictionary<string, StardewValley.Object> prismaticOnlyMachines, Chest prismaticOnlyChest, IMachineGroup? prismaticOnlyGroup) = this.EvaluateUpgradedKegInputs(405, prismaticOnlyTypes, null, house, origin);
		// Nonempty stacks are sorted so the check does not depend on which Prismatic keg got which
		// share. [5, 400] means one full keg and one keg with the remainder.
		int[] prismaticOnlyStacks = prismaticOnlyMachines.Values
			.Select(machine => machine.heldObject.Value?.Stack ?? 0)
			.Where(stack => stack > 0)
			.OrderBy(stack => stack)
			.ToArray();
		this.PrismaticOnly405Valid = prismaticOnlyGroup is not null
			&& prismaticOnlyChest.Items.All(item => item is null)
			&& prismaticOnlyStacks.SequenceEqual([5, 400]);
		this.Assert(this.PrismaticOnly405Valid,
			"405 fruit did not route as 400 and 5 when only Prismatic Kegs were available");

		// Vanilla and Gold start busy, each given a held object and 100 minutes, and only Iridium
		// is free.
		var busyLowerTierTypes = new[]
		{
			("Vanilla", "(BC)12"),
			("Gold", "(BC)garnovex.WelraRix.Machines_Keg-Gold"),
			("Iridium", "(BC)garnovex.WelraRix.Machines_Keg-Iridium")
		};
		(Dictionary<string, StardewValley.Object> busyMachines, Chest busyChest, IMachineGroup? busyGroup) = this.EvaluateUpgradedKegInputs(5, busyLowerTierTypes, new HashSet<string>(new[] { "Vanilla", "Gold" }, StringComparer.Ordinal), house, origin);
		// The busy kegs must still hold their one-item stack with 100 minutes left, so they were
		// not touched, while Iridium takes all 5 fruit.
		this.BusyLowerTierFallbackValid = busyGroup is not null
			&& busyChest.Items.All(item => item is null)
			&& busyMachines["Vanilla"].heldObject.Value?.Stack == 1
			&& busyMachines["Vanilla"].MinutesUntilReady == 100
			&& busyMachines["Gold"].heldObject.Value?.Stack == 1
			&& busyMachines["Gold"].MinutesUntilReady == 100
			&& busyMachines["Iridium"].heldObject.Value?.Stack == 5;
		this.Assert(this.BusyLowerTierFallbackValid,
			"5 fruit did not route to the empty Iridium Keg while the only smaller kegs were processing");
		// Recorded only after all scenarios ran; an exception earlier leaves "not-run".
		this.KegPriorityFixture = $"{house.NameOrUniqueName}@{origin.X},{origin.Y}";
	}

	/// <summary>
	/// Each try block records the exception message as a failure. The flag then stays false, so the
	/// Assert below adds a second message for the same problem.
	/// </summary>
	private void ValidateRelayRecipes()
	{
		try
		{
			Dictionary<string, string> recipes = DataLoader.CraftingRecipes(Game1.content);
			// The relay recipe must match, and the names "Fjord Sender" and "Fjord Receiver" must
			// be absent from the recipe data.
			this.RelayRecipesValid = IsRelayRecipeValid(recipes, "Fjord Relay", "(BC)garnovex.WelraRix_Relay")
				&& !recipes.ContainsKey("Fjord Sender")
				&& !recipes.ContainsKey("Fjord Receiver");
		}
		catch (Exception exception)
		{
			this.ValidationFailures.Add($"relay recipes couldn't be constructed through Stardew's crafting API: {exception.Message}");
		}
		this.Assert(this.RelayRecipesValid, "the Fjord Relay recipe was missing, had the wrong ingredients, or didn't craft the correct big craftable");
		// Whether the player knows the recipe is checked separately from whether the recipe data
		// is valid, so each gets its own failure.
		this.RelayRecipesKnown = Game1.player.craftingRecipes.ContainsKey("Fjord Relay");
		this.Assert(this.RelayRecipesKnown, "the test player had not learned the Fjord Relay crafting recipe");

		try
		{
			Dictionary<string, string> recipes = DataLoader.CraftingRecipes(Game1.content);
			// The router uses the same ingredient and big-craftable rules as the relay, with only
			// the output id changed.
			this.RouterRecipeValid = IsRelayRecipeValid(recipes, "Fjord Router", "(BC)garnovex.WelraRix_Router");
		}
		catch (Exception exception)
		{
			this.ValidationFailures.Add($"router recipe couldn't be constructed through Stardew's crafting API: {exception.Message}");
		}
		this.Assert(this.RouterRecipeValid, "the Fjord Router recipe was missing, malformed, or crafted the wrong big craftable");
		this.RouterRecipeKnown = Game1.player.craftingRecipes.ContainsKey("Fjord Router");
		this.Assert(this.RouterRecipeKnown, "the test player had not learned the Fjord Router crafting recipe");
	}

	private void ValidateRouterContract()
	{
		// The data entry must point at the Router texture with sprite index 0.
		bool routerDataValid = Game1.bigCraftableData.TryGetValue("garnovex.WelraRix_Router", out BigCraftableData? routerDefinition)
			&& routerDefinition.Texture == "Mods/garnovex.WelraRix/Router" && routerDefinition.SpriteIndex == 0;
		Texture2D routerTexture = Game1.content.Load<Texture2D>("Mods/garnovex.WelraRix/Router");
		Color[] routerPixels = new Color[routerTexture.Width * routerTexture.Height];
		routerTexture.GetData(routerPixels);
		// Counts visible bluish pixels: opaque, blue at least 100 and more than 20 above red, and
		// green more than 10 above red. The check below needs at least 30 of them.
		int routerGlowPixels = routerPixels.Count(pixel => pixel.A > 0 && pixel.B >= 100 && pixel.B > pixel.R + 20 && pixel.G > pixel.R + 10);
		// The widest row, measured in opaque pixels. A zero-height texture gives 0 instead of
		// calling Max on an empty sequence, which would throw.
		int routerWidestRow = routerTexture.Height == 0
			? 0
			: Enumerable.Range(0, routerTexture.Height)
				.Max(y => Enumerable.Range(0, routerTexture.Width).Count(x => routerPixels[y * routerTexture.Width + x].A > 0));
		// Counts the rows with at least one opaque pixel; the check below wants 26 to 31 of the 32
		// rows.
		int routerVisibleRows = Enumerable.Range(0, routerTexture.Height)
			.Count(y => Enumerable.Range(0, routerTexture.Width).Any(x => routerPixels[y * routerTexture.Width + x].A > 0));
		Texture2D routerGlowTexture = Game1.content.Load<Texture2D>("Mods/garnovex.WelraRix/RouterGlow");
		Color[] routerGlowPixelData = new Color[routerGlowTexture.Width * routerGlowTexture.Height];
		routerGlowTexture.GetData(routerGlowPixelData);
		// Requires a 16x32 sprite with both transparent and opaque pixels, a row at least 12
		// pixels wide and an opaque pixel in the last row, so the sprite reaches the bottom edge.
		// The glow mask must also be 16x32 with at least 30 opaque pixels.
		this.RouterSpriteValid = routerDataValid
			&& routerTexture.Width == 16
			&& routerTexture.Height == 32
			&& routerPixels.Any(pixel => pixel.A == 0)
			&& routerPixels.Any(pixel => pixel.A > 0)
			&& routerGlowPixels >= 30
			&& routerWidestRow >= 12
			&& routerVisibleRows >= 26
			&& routerVisibleRows <= 31
			&& Enumerable.Range(0, routerTexture.Width)
				.Any(x => routerPixels[(routerTexture.Height - 1) * routerTexture.Width + x].A > 0)
			&& routerGlowTexture.Width == 16
			&& routerGlowTexture.Height == 32
			&& routerGlowPixelData.Count(pixel => pixel.A > 0) >= 30;
		this.Assert(this.RouterSpriteValid, "the Fjord Router data, full-height front anchor, or cyan pulse mask was invalid");

		GameLocation location = Game1.getFarm();
		// Takes a free 3x3 block on the farm; adding (1,1) puts the router at its center, so all
		// four of its neighbours are inside the block.
		Vector2 origin = FindUnusedRectangle(location, 3, 3) + new Vector2(1, 1);
		Vector2 leftTile = origin + new Vector2(-1, 0);
		Vector2 rightTile = origin + new Vector2(1, 0);
		Vector2 outputTile = origin + new Vector2(0, 1);
		// Saves what was on the four used tiles before placement. The finally block restores them,
		// and a tile that was empty is removed.
		Dictionary<Vector2, StardewValley.Object?> originalObjects = [];
		foreach (Vector2 tile in new[] { origin, leftTile, rightTile, outputTile })
			originalObjects[tile] = location.Objects.GetValueOrDefault(tile);

		try
		{
			var router = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Router");
			var receiver = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var hopsChest = new Chest(true, rightTile, "130");
			var defaultOutputChest = new Chest(true, outputTile, "130");
			location.Objects[origin] = router;
			location.Objects[leftTile] = receiver;
			location.Objects[rightTile] = hopsChest;
			location.Objects[outputTile] = defaultOutputChest;
			// The receiver sits left of the router, facing Right toward it, and is set up before
			// the router is initialized, so auto-orientation has exactly one adjacent incoming
			// receiver to face.
			this.RelayManager.InitializeDevice(location, leftTile, receiver, true);
			this.RelayManager.ConfigureDevice(location, leftTile, RelayDeviceRole.Receiver, RelayChannel.Red, RelayDirection.Right, Game1.player.UniqueMultiplayerID);
			this.RouterManager.InitializeRouter(location, origin, router, true);
			// Expected orientation: input from the Left, where the receiver is, and default output
			// straight through to the Right.
			this.RouterPlacementAutoOriented = ItemRouterContract.ReadInput(router.modData) == RelayDirection.Left
				&& ItemRouterContract.ReadDefaultOutput(router.modData) == RelayDirection.Right;
			this.Assert(this.RouterPlacementAutoOriented,
				"a newly placed Router did not face its one adjacent incoming receiver or choose straight-through output");
			// Overrides the orientation: input from above, default output down to the lower chest,
			// and an explicit rule sending (O)304 Right to the hops chest.
			ItemRouterContract.SetInput(router.modData, RelayDirection.Up);
			ItemRouterContract.SetDefaultOutput(router.modData, RelayDirection.Down);
			ItemRouterContract.SetRule(router.modData, "(O)304", RelayDirection.Right);

			// 9 of (O)304 must follow the rule to the right, and 4 of (O)24 must take the default
			// route down.
			int hops = this.RouterManager.RouteItem(location, origin, RelayDirection.Up, ItemRegistry.Create("(O)304", 9), 9);
			int parsnips = this.RouterManager.RouteItem(location, origin, RelayDirection.Up, ItemRegistry.Create("(O)24", 4), 4);
			// With the rule target's chest input turned off, 2 more (O)304 must be refused
			// outright, returning 0, rather than falling back to the default chest.
			NetworkRelayContract.SetChestInputEnabled(hopsChest.modData, false);
			int spilled = this.RouterManager.RouteItem(location, origin, RelayDirection.Up, ItemRegistry.Create("(O)304", 2), 2);
			// Also checks that the router stays removable and unlocked, that the right chest holds
			// exactly 9, and that the lower chest holds exactly 4 of (O)24 and no (O)304.
			this.RouterStrictRouting = hops == 9 && parsnips == 4 && spilled == 0
				&& router.Fragility == StardewValley.Object.fragility_Removable && !LogisticsSafetyContract.IsRemovalLocked(router.modData)
				&& hopsChest.Items.Sum(item => item?.QualifiedItemId == "(O)304" ? item.Stack : 0) == 9
				&& defaultOutputChest.Items.Sum(item => item?.QualifiedItemId == "(O)24" ? item.Stack : 0) == 4
				&& defaultOutputChest.Items.All(item => item?.QualifiedItemId != "(O)304");
			this.Assert(this.RouterStrictRouting, "the Fjord Router did not separate Hops from its default route or spilled a blocked explicit route");
		}
		finally
		{
			// Restores every saved tile, including the router's own, so the farm returns to its
			// state before the fixture.
			foreach ((Vector2 tile, StardewValley.Object? value) in originalObjects)
			{
				if (value is null)
					location.Objects.Remove(tile);
				else
					location.Objects[tile] = value;
			}
		}
	}

	/// <summary>
	/// Checks both the raw slash-separated recipe text and the game's parsed CraftingRecipe for the
	/// same name, and both must agree; a missing name returns false at once.
	/// </summary>
	private static bool IsRelayRecipeValid(IReadOnlyDictionary<string, string> recipeData, string recipeName, string expectedQualifiedItemId)
	{
		if (!recipeData.TryGetValue(recipeName, out string? recipeText))
			return false;

		string[] fields = recipeText.Split('/');
		var recipe = new CraftingRecipe(recipeName);
		// Field 0 must equal the exact ingredient string, and field 2 must be the id without its
		// 4-character type prefix: "(BC)garnovex.WelraRix_Relay" becomes
		// "garnovex.WelraRix_Relay". Field 3 must read "true" in any case. Text with fewer than 4
		// fields fails before any indexing.
		return fields.Length >= 4
			&& fields[0] == "335 2 338 2 787 1"
			&& fields[2] == expectedQualifiedItemId[4..]
			&& string.Equals(fields[3], "true", StringComparison.OrdinalIgnoreCase)
			&& recipe.bigCraftable
			&& recipe.recipeList.Count == 3
			&& recipe.recipeList.TryGetValue("335", out int ironAmount) && ironAmount == 2
			&& recipe.recipeList.TryGetValue("338", out int refinedQuartzAmount) && refinedQuartzAmount == 2
			&& recipe.recipeList.TryGetValue("787", out int batteryAmount) && batteryAmount == 1
			&& recipe.createItem().QualifiedItemId == expectedQualifiedItemId;
	}

	private void ValidatePathwayInjection()
	{
		StardewValley.Locations.FarmHouse house = Utility.getHomeOfFarmer(Game1.player)
			?? throw new InvalidOperationException("The host farmhouse couldn't be resolved for pathway injection validation.");
		var reserved = new HashSet<Vector2>();
		// Three non-overlapping patterns share the reserved set. The first is a 3x3 block around
		// the router, the second two vertical tiles for the sender and its chest, and the third
		// three vertical tiles with the hopper between two pathway tiles.
		Vector2 router = FindUnusedPattern(house, Enumerable.Range(0, 3).SelectMany(y => Enumerable.Range(0, 3).Select(x => new Vector2(x, y))).ToArray(), reserved);
		Vector2 relay = FindUnusedPattern(house, [Vector2.Zero, new Vector2(0, 1)], reserved);
		Vector2 hopper = FindUnusedPattern(house, [Vector2.Zero, new Vector2(0, 1), new Vector2(0, 2)], reserved);
		Vector2 senderTile = relay;
		Vector2 senderChestTile = relay + new Vector2(0, 1);
		// Inside the 3x3 block, the upper pathway is row 0 and the router and receiver sit in row
		// 1 at columns 0 and 1. The lower pathway is row 2, and the pathway chest sits at column 2
		// of row 2, touching only the lower pathway.
		Vector2 upperLink = router + new Vector2(0, 1);
		Vector2 lowerLink = router + new Vector2(1, 1);
		Vector2 hopperTile = hopper + new Vector2(0, 1);
		Vector2 pathwayChestTile = router + new Vector2(2, 2);
		Vector2[] upperPathway = [router, router + new Vector2(1, 0)];
		Vector2[] lowerPathway = [router + new Vector2(0, 2), router + new Vector2(1, 2)];
		// The two tiles around the hopper get pathway floors that must stay in separate networks.
		Vector2[] unrelatedPathway = [hopper, hopper + new Vector2(0, 2)];
		// Objects and terrain on every used tile are saved first. The finally block puts them back
		// and reloads, so the fixture leaves no groups behind.
		var originalObjects = new Dictionary<Vector2, StardewValley.Object?>();
		foreach (Vector2 tile in new[] { senderChestTile, senderTile, upperLink, lowerLink, hopperTile, pathwayChestTile })
			originalObjects[tile] = house.Objects.GetValueOrDefault(tile);
		var originalTerrain = new Dictionary<Vector2, TerrainFeature?>();
		foreach (Vector2 tile in upperPathway.Concat(lowerPathway).Concat(unrelatedPathway))
			originalTerrain[tile] = house.terrainFeatures.GetValueOrDefault(tile);

		try
		{
			var senderChest = new Chest(true, senderChestTile, "130");
			senderChest.addItem(ItemRegistry.Create("(O)388", 4));
			var pathwayChest = new Chest(true, pathwayChestTile, "130");
			var senderObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var receiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var automationRouter = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Router");
			var hopperObject = new Chest(true, hopperTile, "130") { SpecialChestType = Chest.SpecialChestTypes.AutoLoader };
			// The shared fixture tag marks every placed object, so these objects can be told apart
			// from the player's own.
			foreach (StardewValley.Object automatedObject in new StardewValley.Object[] { senderChest, pathwayChest, senderObject, receiverObject, automationRouter, hopperObject })
				automatedObject.modData["dortatro.validation/fixture"] = "pathway-injection";
			house.Objects[senderChestTile] = senderChest;
			house.Objects[pathwayChestTile] = pathwayChest;
			house.Objects[senderTile] = senderObject;
			house.Objects[lowerLink] = receiverObject;
			house.Objects[upperLink] = automationRouter;
			house.Objects[hopperTile] = hopperObject;

			foreach (Vector2 tile in upperPathway.Concat(lowerPathway).Concat(unrelatedPathway))
			{
				var floor = new Flooring("garnovex.WelraRix_PathwayFloor");
				floor.modData["dortatro.validation/fixture"] = "pathway-injection";
				house.terrainFeatures[tile] = floor;
			}
			// The house is reloaded after placement so the pathway floors and chest form the
			// groups the injection calls look up.
			this.MachineManager.QueueReload(house);
			this.MachineManager.ReloadQueuedLocations();

			// The router takes input from above (the upper pathway) and sends its default output
			// down into the lower pathway, which leads to the pathway chest. All 3 of (O)390 must
			// arrive there.
			this.RouterManager.InitializeRouter(house, upperLink, automationRouter, true);
			ItemRouterContract.SetInput(automationRouter.modData, RelayDirection.Up);
			ItemRouterContract.SetDefaultOutput(automationRouter.modData, RelayDirection.Down);
			int routedPath = this.RouterManager.RouteItem(house, upperLink, RelayDirection.Up,
				ItemRegistry.Create("(O)390", 3), 3);
			this.RouterPathwayInjection = routedPath == 3
				&& pathwayChest.Items.Sum(item => item?.QualifiedItemId == "(O)390" ? item.Stack : 0) == 3;
			this.Assert(this.RouterPathwayInjection,
				"a Router output pointing at a Pathway did not inject into that local storage network");

			// The sender above its chest and the receiver at lowerLink share this owner id and the
			// White channel. Both face Down: the sender toward its chest and the receiver toward
			// the lower pathway.
			long ownerId = long.MinValue + 20260916;
			this.RelayManager.ConfigureDevice(house, relay, RelayDeviceRole.Sender, RelayChannel.White,
				RelayDirection.Down, ownerId);
			this.RelayManager.ConfigureDevice(house, lowerLink, RelayDeviceRole.Receiver, RelayChannel.White,
				RelayDirection.Down, ownerId);
			// One pass must empty the sender chest and deliver all 4 of (O)388 to the pathway
			// chest.
			this.RelayManager.TransferAll();
			this.RelayPathwayInjection = senderChest.Items.All(item => item is null)
				&& pathwayChest.Items.Sum(item => item?.QualifiedItemId == "(O)388" ? item.Stack : 0) == 4;
			this.Assert(this.RelayPathwayInjection,
				"a Relay receiver pointing at a Pathway did not inject into that local storage network");

			// Goes through the public PushToPathway, with its host and count checks, onto the last
			// lower pathway tile, which is the one beside the pathway chest.
			int directionalInserted = this.PushToPathway(house, lowerPathway[^1],
				ItemRegistry.Create("(O)382", 5), 5);
			this.HopperPathwayInjection = directionalInserted == 5
				&& pathwayChest.Items.Sum(item => item?.QualifiedItemId == "(O)382" ? item.Stack : 0) == 5;
			this.Assert(this.HopperPathwayInjection,
				"the directional Hopper pathway API did not inject into that local storage network");

			// Groups are built fresh from the factory rather than read from the manager, so the
			// check reflects the tiles as placed now.
			IMachineGroup[] houseGroups = this.MachineManager.Factory.GetMachineGroups(house, this.Monitor).ToArray();
			string locationKey = this.MachineManager.Factory.GetLocationKey(house);
			// True when some group lists both tiles under this location's key.
			bool SameGroup(Vector2 upper, Vector2 lower)
				=> houseGroups.Any(group => group.GetTiles(locationKey).Contains(upper) && group.GetTiles(locationKey).Contains(lower));
			// Each pair sits on opposite sides of a router, receiver or hopper. No group may
			// contain both tiles of a pair, which would mean that device had joined the two floors
			// into one network.
			this.LogisticsDevicesDoNotBridgePathways = !SameGroup(upperPathway[0], lowerPathway[0])
				&& !SameGroup(upperPathway[1], lowerPathway[1])
				&& !SameGroup(unrelatedPathway[0], unrelatedPathway[1]);
			this.Assert(this.LogisticsDevicesDoNotBridgePathways,
				"a Router, Relay, or directional Hopper physically bridged the separate Pathway networks on opposite sides");
		}
		finally
		{
			foreach ((Vector2 tile, StardewValley.Object? value) in originalObjects)
			{
				if (value is null)
					house.Objects.Remove(tile);
				else
					house.Objects[tile] = value;
			}
			foreach ((Vector2 tile, TerrainFeature? floor) in originalTerrain)
			{
				if (floor is null)
					house.terrainFeatures.Remove(tile);
				else
					house.terrainFeatures[tile] = floor;
			}
			this.MachineManager.QueueReload(house);
			this.MachineManager.ReloadQueuedLocations();
			this.RelayManager.Invalidate();
		}
	}

	private void ValidatePathwayRegistration()
	{
		// One try block covers every check, so an exception records one failure and skips the
		// rest. Flags not reached stay false, and their asserts are not counted.
		try
		{
			// The item and floor data must point at each other, and the item and floor textures
			// must load at 16x16 and 64x64.
			this.PathwayDataValid = Game1.objectData.TryGetValue("garnovex.WelraRix_Pathway", out ObjectData? item)
				&& Game1.floorPathData.TryGetValue("garnovex.WelraRix_PathwayFloor", out FloorPathData? floor)
				&& item.Name == "Fjord Pathway"
				&& item.Texture == "Mods/garnovex.WelraRix/PathwayItem"
				&& floor.ItemId == "garnovex.WelraRix_Pathway"
				&& floor.Texture == "Mods/garnovex.WelraRix/PathwayFloor"
				&& ItemRegistry.Exists("(O)garnovex.WelraRix_Pathway")
				&& Game1.content.Load<Texture2D>("Mods/garnovex.WelraRix/PathwayItem") is { Width: 16, Height: 16 }
				&& Game1.content.Load<Texture2D>("Mods/garnovex.WelraRix/PathwayFloor") is { Width: 64, Height: 64 };
			this.Assert(this.PathwayDataValid,
				"the dedicated Fjord Pathway object/floor data or textures were not registered correctly");

			// A missing recipe leaves PathwayRecipeValid false instead of throwing.
			if (DataLoader.CraftingRecipes(Game1.content).TryGetValue("Fjord Pathway", out string? recipeData))
			{
				string[] fields = recipeData.Split('/');
				var recipe = new CraftingRecipe("Fjord Pathway");
				// Expects two ingredients, one each of 378 and 380. The recipe must not be a big
				// craftable, and it must craft the qualified pathway object.
				this.PathwayRecipeValid = fields.Length >= 4
					&& fields[0] == "378 1 380 1"
					&& fields[2] == "garnovex.WelraRix_Pathway"
					&& string.Equals(fields[3], "false", StringComparison.OrdinalIgnoreCase)
					&& !recipe.bigCraftable
					&& recipe.recipeList.Count == 2
					&& recipe.recipeList.TryGetValue("378", out int copperAmount) && copperAmount == 1
					&& recipe.recipeList.TryGetValue("380", out int ironAmount) && ironAmount == 1
					&& recipe.createItem().QualifiedItemId == "(O)garnovex.WelraRix_Pathway";
			}
			this.Assert(this.PathwayRecipeValid,
				"the Fjord Pathway recipe was not one Copper Ore plus one Iron Ore for one tile");

			// Looks for a recipe entry in the "Carpenter" shop data that sells the pathway recipe
			// at a price of 500.
			this.PathwaySoldByRobin = DataLoader.Shops(Game1.content).TryGetValue("Carpenter", out ShopData? shop)
				&& shop.Items.Any(item => item.IsRecipe
					&& item.ItemId == "(O)garnovex.WelraRix_Pathway"
					&& item.Price == 500);
			this.Assert(this.PathwaySoldByRobin, "Robin's Carpenter shop did not sell the Fjord Pathway recipe");

			// TryAdd grants the Furnace recipe and leaves an existing entry alone. The unlock
			// helper must then report success, and the pathway recipe must be present.
			Game1.player.craftingRecipes.TryAdd("Furnace", 0);
			this.PathwayUnlockedWithFurnace = ModEntry.EnsurePathwayRecipeUnlocked(Game1.player)
				&& Game1.player.craftingRecipes.ContainsKey("Fjord Pathway");
			this.Assert(this.PathwayUnlockedWithFurnace, "learning the Furnace recipe did not unlock the Fjord Pathway recipe");

			// Object 331 and floor 2 must keep their own name and textures rather than the pathway
			// ones.
			this.WeatheredFloorVanilla = Game1.objectData.TryGetValue("331", out ObjectData? weatheredFloor)
				&& Game1.floorPathData.TryGetValue("2", out FloorPathData? weatheredPath)
				&& weatheredFloor.Name == "Weathered Floor"
				&& weatheredFloor.Texture != "Mods/garnovex.WelraRix/PathwayItem"
				&& weatheredPath.Texture != "Mods/garnovex.WelraRix/PathwayFloor";
			this.Assert(this.WeatheredFloorVanilla,
				"vanilla Weathered Floor data was still renamed, reskinned, or replaced");
		}
		catch (Exception exception)
		{
			this.ValidationFailures.Add($"Fjord Pathway registration couldn't be validated: {exception.Message}");
		}
	}

	private void ValidateRelayDeviceContract()
	{
		long currentPlayerId = Game1.player.UniqueMultiplayerID;
		// Turns the player id into a negative one: a negative id stays as it is, 12345 becomes
		// -12345, and 0 becomes -1. The stored owner is therefore always negative, which exercises
		// signed storage.
		long signedPlayerId = currentPlayerId < 0
			? currentPlayerId
			: currentPlayerId > 0
				? -currentPlayerId
				: -1;
		// Configures a fresh item's modData only, without placing the item, and every field read
		// back must match.
		StardewValley.Object device = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
		NetworkRelayContract.ConfigureDevice(device.modData, RelayDeviceRole.Receiver, RelayChannel.Purple, RelayDirection.Left, signedPlayerId);
		this.SignedOwnerIdPersisted = NetworkRelayContract.IsConfigured(device.modData)
			&& NetworkRelayContract.ReadOwnerId(device.modData) == signedPlayerId
			&& NetworkRelayContract.ReadRole(device.modData) == RelayDeviceRole.Receiver
			&& NetworkRelayContract.ReadChannel(device.modData) == RelayChannel.Purple
			&& NetworkRelayContract.ReadDirection(device.modData) == RelayDirection.Left;
		this.Assert(this.SignedOwnerIdPersisted, "relay mode/channel/direction settings did not persist with a valid signed Stardew player ID");

		// A fresh relay must be a removable big craftable with removal unlocked, and the removal
		// policy must map the locked state to indestructible.
		this.RelayItemsRemovableByDefault = device.bigCraftable.Value
			&& device.Fragility == StardewValley.Object.fragility_Removable
			&& !LogisticsSafetyContract.IsRemovalLocked(device.modData)
			&& LogisticsRemovalPolicy.GetFragility(true) == StardewValley.Object.fragility_Indestructable;
		this.Assert(this.RelayItemsRemovableByDefault, "the fresh Fjord Relay was not removable with removal locked off");

		// Exactly one relay entry at sprite 0, with no separate sender or receiver entries.
		bool dataExists = Game1.bigCraftableData.TryGetValue("garnovex.WelraRix_Relay", out BigCraftableData? itemData)
			&& itemData.Texture == "Mods/garnovex.WelraRix/RelayDevices"
			&& itemData.SpriteIndex == 0
			&& !Game1.bigCraftableData.ContainsKey("garnovex.WelraRix_Sender")
			&& !Game1.bigCraftableData.ContainsKey("garnovex.WelraRix_Receiver");
		Texture2D texture = Game1.content.Load<Texture2D>("Mods/garnovex.WelraRix/RelayDevices");
		Color[] pixels = new Color[texture.Width * texture.Height];
		texture.GetData(pixels);
		// Requires a 16x32 sprite with some transparency whose opaque pixels form one 4-connected
		// shape.
		this.RelaySpriteValid = dataExists
			&& texture.Width == 16
			&& texture.Height == 32
			&& pixels.Any(pixel => pixel.A == 0)
			&& HasSingleOpaqueComponent(pixels, texture.Width, texture.Height);
		this.Assert(this.RelaySpriteValid, "the Fjord Relay sprite was missing, invalid, or still contained two squeezed device frames");
	}

	/// <summary>
	/// Flood-fills the opaque pixels using 4-neighbour adjacency. Returns false when nothing is
	/// opaque, or as soon as a second fill would be needed.
	/// </summary>
	private static bool HasSingleOpaqueComponent(Color[] pixels, int width, int height)
	{
		// Indices are row-major, index = y * width + x, and the division and modulo below turn an
		// index back into x and y.
		var unvisited = Enumerable.Range(0, pixels.Length).Where(index => pixels[index].A > 0).ToHashSet();
		if (unvisited.Count == 0)
			return false;

		int components = 0;
		Queue<int> queue = [];
		while (unvisited.Count > 0)
		{
			components++;
			// A second start means some opaque pixel was not reached from the first, so the sprite
			// has at least two separate shapes, such as two frames split by a transparent column.
			if (components > 1)
				return false;
			int start = unvisited.First();
			unvisited.Remove(start);
			queue.Enqueue(start);
			while (queue.Count > 0)
			{
				int index = queue.Dequeue();
				int x = index % width;
				int y = index / width;
				// Diagonal neighbours are not joined, so two pixels that touch only at a corner
				// count as separate shapes.
				foreach ((int nextX, int nextY) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
				{
					if (nextX >= 0 && nextY >= 0 && nextX < width && nextY < height)
					{
						int next = nextY * width + nextX;
						// Remove returns true only for opaque pixels not yet visited, which marks
						// a pixel and filters it in one step.
						if (unvisited.Remove(next))
							queue.Enqueue(next);
					}
				}
			}
		}
		return true;
	}

	private void ValidateFarmhouseNetwork()
	{
		StardewValley.Locations.FarmHouse house = Utility.getHomeOfFarmer(Game1.player)
			?? throw new InvalidOperationException("The host farmhouse couldn't be resolved for WelraRix validation.");
		// Raises the house to level 3 first; this changes the map, so free tiles are searched only
		// afterwards.
		UpgradeHouseFully(house, Game1.player);
		// Removes objects left by earlier runs of this fixture and of the keg fixture, found by
		// their fixture tags. Both fixtures leave their objects in place when they finish.
		var staleFixtureKeys = house.objects.Pairs
			.Where(pair => pair.Value.modData.GetValueOrDefault("dortatro.validation/fixture") is "automate-farmhouse" or "automate-garden-pot-exclusion" or "upgraded-keg-priority")
			.Select(pair => pair.Key)
			.ToArray();
		foreach (Vector2 staleKey in staleFixtureKeys)
			house.objects.Remove(staleKey);
		var stalePathwayTiles = house.terrainFeatures.Pairs
			.Where(pair => pair.Value.modData.GetValueOrDefault("dortatro.validation/fixture") == "automate-farmhouse-pathway")
			.Select(pair => pair.Key)
			.ToArray();
		foreach (Vector2 stalePathwayTile in stalePathwayTiles)
			house.terrainFeatures.Remove(stalePathwayTile);

		// A strip of 8 tiles: chest at 0, pathway at 1-2, keg at 3, pathway at 4-5, keg at 6 and
		// pot at 7. The kegs connect only through pathway floors, and the pot sits next to the
		// second keg.
		Vector2 stripOrigin = FindUnusedStrip(house, 8);
		Vector2[] pathwayTiles =
		[
			stripOrigin + new Vector2(1, 0),
			stripOrigin + new Vector2(2, 0),
			stripOrigin + new Vector2(4, 0),
			stripOrigin + new Vector2(5, 0)
		];
		Vector2 firstKegTile = stripOrigin + new Vector2(3, 0);
		Vector2 secondKegTile = stripOrigin + new Vector2(6, 0);
		Vector2 potTile = stripOrigin + new Vector2(7, 0);

		var chest = new Chest(true, stripOrigin, "BigStoneChest");
		chest.modData["dortatro.validation/fixture"] = "automate-farmhouse";
		// Two of (O)613, one for each keg.
		chest.addItem(ItemRegistry.Create("(O)613", 2));
		StardewValley.Object firstKeg = ItemRegistry.Create<StardewValley.Object>("(BC)12");
		StardewValley.Object secondKeg = ItemRegistry.Create<StardewValley.Object>("(BC)12");
		var pot = new IndoorPot(potTile);
		firstKeg.modData["dortatro.validation/fixture"] = "automate-farmhouse";
		secondKeg.modData["dortatro.validation/fixture"] = "automate-farmhouse";
		pot.modData["dortatro.validation/fixture"] = "automate-garden-pot-exclusion";
		house.objects[stripOrigin] = chest;
		house.objects[firstKegTile] = firstKeg;
		house.objects[secondKegTile] = secondKeg;
		house.objects[potTile] = pot;
		foreach (Vector2 pathwayTile in pathwayTiles)
		{
			var floor = new Flooring("garnovex.WelraRix_PathwayFloor");
			floor.modData["dortatro.validation/fixture"] = "automate-farmhouse-pathway";
			house.terrainFeatures[pathwayTile] = floor;
		}

		// Groups are built straight from the factory rather than through a queued reload.
		IMachineGroup[] groups = this.MachineManager.Factory.GetMachineGroups(house, this.Monitor).ToArray();
		// The fixture group is the first one whose machines cover both keg tiles.
		IMachineGroup? fixtureGroup = groups.FirstOrDefault(group =>
			group.Machines.Any(machine => machine.TileArea.Contains((int)firstKegTile.X, (int)firstKegTile.Y))
			&& group.Machines.Any(machine => machine.TileArea.Contains((int)secondKegTile.X, (int)secondKegTile.Y)));
		this.Assert(fixtureGroup is not null,
			"the upgraded farmhouse Big Stone Chest and two separated kegs didn't form one Fjord Pathway network");
		// Every pathway tile must be in that group's tile set for this location.
		this.PathwayNetworkConnected = fixtureGroup is not null
			&& pathwayTiles.All(fixtureGroup.GetTiles(this.MachineManager.Factory.GetLocationKey(house)).Contains);
		this.Assert(this.PathwayNetworkConnected,
			"the visible Fjord Pathway tiles were not included in the farmhouse automation network");
		// Checked across all groups, so the pot must join none of them.
		this.FarmhousePotExcluded = groups.All(group =>
			group.Machines.All(machine => !machine.TileArea.Contains((int)potTile.X, (int)potTile.Y)));
		this.Assert(this.FarmhousePotExcluded, "a real garden pot joined the upgraded farmhouse WelraRix network");

		if (fixtureGroup is not null)
		{
			// The group must have exactly one container, the Big Stone Chest, reporting the
			// chest's actual capacity.
			this.BigStoneChestAutomated = fixtureGroup.Containers.Length == 1
				&& fixtureGroup.Containers[0].TypeId == "(BC)BigStoneChest"
				&& fixtureGroup.Containers[0].GetCapacity() == chest.GetActualCapacity();
			this.Assert(this.BigStoneChestAutomated,
				"the upgraded farmhouse network didn't recognize the Big Stone Chest at its actual capacity");

			// One Automate pass must fill both kegs from the two items and leave the chest empty.
			fixtureGroup.Automate();
			this.FarmhouseMachinesStarted = new[] { firstKeg, secondKeg }.Count(machine => machine.heldObject.Value is not null);
			this.Assert(this.FarmhouseMachinesStarted == 2,
				"the upgraded farmhouse network didn't consume chest fruit into both kegs");
			this.Assert(chest.Items.All(item => item is null),
				"the upgraded farmhouse network didn't consume both chest inputs");
		}

		this.FarmhouseFixture = $"{house.NameOrUniqueName}@{stripOrigin.X},{stripOrigin.Y}";
	}

	private void ValidateTextSignsAreInert()
	{
		StardewValley.Locations.FarmHouse house = Utility.getHomeOfFarmer(Game1.player)
			?? throw new InvalidOperationException("The host farmhouse couldn't be resolved for the Text Sign regression fixture.");
		// The cellar is looked up by the name the house reports. If it is missing, one failed
		// assert is recorded and the fixture is skipped.
		GameLocation? cellar = Game1.getLocationFromName(house.GetCellarName());
		if (cellar is null)
		{
			this.Assert(false, "the fully upgraded farmhouse cellar couldn't be resolved for the Text Sign regression fixture");
			return;
		}

		// Both locations get the same 2x2 layout: keg at the origin, chest to its right, and sign
		// below the chest, with identical text on both signs.
		Vector2 houseOrigin = FindUnusedBlock(house);
		Vector2 cellarOrigin = FindUnusedBlock(cellar);
		Vector2 houseChest = houseOrigin + new Vector2(1, 0);
		Vector2 houseSign = houseOrigin + new Vector2(1, 1);
		Vector2 cellarChest = cellarOrigin + new Vector2(1, 0);
		Vector2 cellarSign = cellarOrigin + new Vector2(1, 1);
		try
		{
			var firstMachine = ItemRegistry.Create<StardewValley.Object>("(BC)12");
			var secondMachine = ItemRegistry.Create<StardewValley.Object>("(BC)12");
			var firstSign = ItemRegistry.Create<StardewValley.Object>("(BC)TextSign");
			var secondSign = ItemRegistry.Create<StardewValley.Object>("(BC)TextSign");
			firstSign.signText.Value = "retired-sign-network";
			secondSign.signText.Value = "retired-sign-network";

			house.objects[houseOrigin] = firstMachine;
			house.objects[houseChest] = new Chest(true, houseChest, "130");
			house.objects[houseSign] = firstSign;
			cellar.objects[cellarOrigin] = secondMachine;
			cellar.objects[cellarChest] = new Chest(true, cellarChest, "130");
			cellar.objects[cellarSign] = secondSign;

			// Both locations are reloaded together so the active groups reflect the placed
			// objects.
			this.MachineManager.QueueReload([house, cellar]);
			this.MachineManager.ReloadQueuedLocations();
			string houseKey = this.MachineManager.Factory.GetLocationKey(house);
			string cellarKey = this.MachineManager.Factory.GetLocationKey(cellar);
			// Passes when no active group covers both keg tiles, each under its own location key.
			this.TextSignsIgnored = !this.MachineManager.GetActiveMachineGroups().Any(group =>
				group.GetTiles(houseKey).Contains(houseOrigin)
				&& group.GetTiles(cellarKey).Contains(cellarOrigin));
			this.Assert(this.TextSignsIgnored, "matching Text Signs merged separate farmhouse and cellar networks");
		}
		finally
		{
			// Removes only the three placed tiles in each location, which FindUnusedBlock found
			// empty, then reloads so the temporary groups are dropped.
			foreach (Vector2 tile in new[] { houseOrigin, houseChest, houseSign })
				house.objects.Remove(tile);
			foreach (Vector2 tile in new[] { cellarOrigin, cellarChest, cellarSign })
				cellar.objects.Remove(tile);
			this.MachineManager.QueueReload([house, cellar]);
			this.MachineManager.ReloadQueuedLocations();
		}
	}

	/// <summary>
	/// For the built-in suite, only the failure list is cleared; flags and fixture strings keep
	/// their values until the next Setup.
	/// </summary>
	public void Cleanup(string suiteId)
	{
		if (!string.Equals(suiteId, "automation", StringComparison.Ordinal))
		{
			this.HostedModules.InvokeVoid(suiteId, "Cleanup");
			return;
		}

		this.ValidationFailures.Clear();
	}

	/// <summary>
	/// On the outdoor farm, no machine group may form. A sender/receiver pair must still move the
	/// one fruit from the input chest to the chest three tiles away.
	/// </summary>
	private void ValidateOutdoorAutomationBoundary()
	{
		// Uses a strip of 5 farm tiles: input chest, sender facing Left toward it, receiver facing
		// Right toward the output chest, output chest, and a machine at the end that must not be
		// automated.
		GameLocation farm = Game1.getFarm();
		Vector2 strip = FindUnusedStrip(farm, 5);
		Vector2 sender = strip + new Vector2(1, 0);
		Vector2 receiver = strip + new Vector2(2, 0);
		Vector2 outputChestTile = strip + new Vector2(3, 0);
		Vector2 ignoredTile = strip + new Vector2(4, 0);
		// TryGetValue stores null for empty tiles, and the finally block turns each null into a
		// removal.
		var originalObjects = new Dictionary<Vector2, StardewValley.Object?>();
		foreach (Vector2 tile in new[] { strip, sender, receiver, outputChestTile, ignoredTile })
			originalObjects[tile] = farm.objects.TryGetValue(tile, out StardewValley.Object? value) ? value : null;

		try
		{
			var inputChest = new Chest(true, strip, "130");
			inputChest.addItem(ItemRegistry.Create("(O)613"));
			var outputChest = new Chest(true, outputChestTile, "130");
			var senderObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var receiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var ignoredMachine = ItemRegistry.Create<StardewValley.Object>("(BC)12");
			farm.objects[strip] = inputChest;
			farm.objects[sender] = senderObject;
			farm.objects[receiver] = receiverObject;
			farm.objects[outputChestTile] = outputChest;
			farm.objects[ignoredTile] = ignoredMachine;
			long ownerId = Game1.player.UniqueMultiplayerID;
			this.RelayManager.ConfigureDevice(farm, sender, RelayDeviceRole.Sender, RelayChannel.White, RelayDirection.Left, ownerId);
			this.RelayManager.ConfigureDevice(farm, receiver, RelayDeviceRole.Receiver, RelayChannel.White, RelayDirection.Right, ownerId);

			IMachineGroup[] groups = this.MachineManager.Factory.GetMachineGroups(farm, this.Monitor).ToArray();
			// Requires both no groups and ShouldScan false, so a scan that merely found nothing
			// would not pass.
			this.OutdoorAutomationDisabled = groups.Length == 0 && !this.MachineManager.Factory.ShouldScan(farm);
			this.Assert(this.OutdoorAutomationDisabled, "the outdoor farm still exposed an automatic machine group");

			// Relays still work outdoors: one pass must move the single (O)613 into the output
			// chest.
			this.RelayManager.TransferAll();
			this.OutdoorRelayTransfer = inputChest.Items.All(item => item is null)
				&& outputChest.Items.Any(item => item?.QualifiedItemId == "(O)613");
			this.Assert(this.OutdoorRelayTransfer, "the outdoor sender/receiver pair did not transfer an item between chests");
		}
		finally
		{
			foreach ((Vector2 tile, StardewValley.Object? value) in originalObjects)
			{
				if (value is null)
					farm.objects.Remove(tile);
				else
					farm.objects[tile] = value;
			}
			// Restoring objects comes first, then the relay manager is invalidated so its state no
			// longer includes the fixture devices.
			this.RelayManager.Invalidate();
		}
	}

	private void ValidateComplexRelayRouterRoutes()
	{
		GameLocation location = Game1.getFarm();
		var reservedTiles = new HashSet<Vector2>();
		// Four patterns are reserved one after another so they never overlap, and loopPattern is
		// used twice.
		Vector2[] loopPattern = [new(0, 0), new(0, 1), new(1, 1), new(1, 2)];
		Vector2 redLoop = FindUnusedPattern(location, loopPattern, reservedTiles);
		Vector2 blueLoop = FindUnusedPattern(location, loopPattern, reservedTiles);
		Vector2 orangeBlock = FindUnusedPattern(location,
			[new(1, 0), new(1, 1), new(0, 1), new(2, 1), new(2, 2)],
			reservedTiles);
		Vector2 deviceBlock = FindUnusedPattern(location, [new(0, 0), new(0, 1)], reservedTiles);

		// Each loop has its receiver above the router, its chest right of the router, and the next
		// color's sender below that chest. The orange block has its receiver above the router, the
		// orange chest to the left, the source chest to the right and the red sender below the
		// source chest.
		Vector2 redReceiver = redLoop;
		Vector2 redRouter = redLoop + new Vector2(0, 1);
		Vector2 redChest = redLoop + new Vector2(1, 1);
		Vector2 blueSender = redLoop + new Vector2(1, 2);
		Vector2 blueReceiver = blueLoop;
		Vector2 blueRouter = blueLoop + new Vector2(0, 1);
		Vector2 blueChest = blueLoop + new Vector2(1, 1);
		Vector2 orangeSender = blueLoop + new Vector2(1, 2);
		Vector2 orangeReceiver = orangeBlock + new Vector2(1, 0);
		Vector2 orangeRouter = orangeBlock + new Vector2(1, 1);
		Vector2 orangeChest = orangeBlock + new Vector2(0, 1);
		Vector2 sourceChest = orangeBlock + new Vector2(2, 1);
		Vector2 redSender = orangeBlock + new Vector2(2, 2);
		// A second red receiver with its own chest below it.
		Vector2 extraRedReceiver = deviceBlock;
		Vector2 extraRedChest = deviceBlock + new Vector2(0, 1);
		var originalObjects = new Dictionary<Vector2, StardewValley.Object?>();
		foreach (Vector2 tile in new[]
				 {
					redReceiver, redRouter, redChest, blueSender,
					blueReceiver, blueRouter, blueChest, orangeSender,
					orangeReceiver, orangeRouter, orangeChest, sourceChest, redSender,
					extraRedReceiver, extraRedChest
				})
		{
			originalObjects[tile] = location.Objects.GetValueOrDefault(tile);
		}

		// Sums the stacks of one id across all slots of a chest.
		int ChestCount(Chest chest, string itemId)
			=> chest.Items.Sum(item => item?.QualifiedItemId == itemId ? item.Stack : 0);

		try
		{
			var redChestObject = new Chest(true, redChest, "130");
			var blueChestObject = new Chest(true, blueChest, "130");
			var orangeChestObject = new Chest(true, orangeChest, "130");
			var sourceChestObject = new Chest(true, sourceChest, "130");
			var extraRedChestObject = new Chest(true, extraRedChest, "130");
			// The source chest starts with 7 of (O)304 and 5 of (O)24.
			sourceChestObject.addItem(ItemRegistry.Create("(O)304", 7));
			sourceChestObject.addItem(ItemRegistry.Create("(O)24", 5));
			var redRouterObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Router");
			var blueRouterObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Router");
			var orangeRouterObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Router");
			var redSenderObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var redReceiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var blueSenderObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var blueReceiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var orangeSenderObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var orangeReceiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			var extraRedReceiverObject = ItemRegistry.Create<StardewValley.Object>("(BC)garnovex.WelraRix_Relay");
			foreach ((Vector2 tile, StardewValley.Object automatedObject) in new (Vector2, StardewValley.Object)[]
					 {
						 (redChest, redChestObject),
						 (blueChest, blueChestObject),
						 (orangeChest, orangeChestObject),
						 (sourceChest, sourceChestObject),
						 (extraRedChest, extraRedChestObject),
						 (redRouter, redRouterObject),
						 (blueRouter, blueRouterObject),
						 (orangeRouter, orangeRouterObject),
						 (redSender, redSenderObject),
						 (redReceiver, redReceiverObject),
						 (blueSender, blueSenderObject),
						 (blueReceiver, blueReceiverObject),
						 (orangeSender, orangeSenderObject),
						 (orangeReceiver, orangeReceiverObject),
						 (extraRedReceiver, extraRedReceiverObject)
					 })
			{
				automatedObject.modData["dortatro.validation/fixture"] = "relay-router-cycle";
				location.Objects[tile] = automatedObject;
			}

			foreach ((Vector2 tile, StardewValley.Object router) in new (Vector2, StardewValley.Object)[]
					 {
						 (redRouter, redRouterObject),
						 (blueRouter, blueRouterObject),
						 (orangeRouter, orangeRouterObject)
					 })
			{
				this.RouterManager.InitializeRouter(location, tile, router, true);
			}
			// Each router sends the vegetables category toward its chest. The orange router also
			// sends (O)304 Right into the source chest, which closes a loop for that item: source,
			// red, blue, orange, source.
			ItemRouterContract.SetCategoryRule(redRouterObject.modData, "vegetables", RelayDirection.Right);
			ItemRouterContract.SetCategoryRule(blueRouterObject.modData, "vegetables", RelayDirection.Right);
			ItemRouterContract.SetCategoryRule(orangeRouterObject.modData, "vegetables", RelayDirection.Left);
			ItemRouterContract.SetRule(orangeRouterObject.modData, "(O)304", RelayDirection.Right);

			long ownerId = Game1.player.UniqueMultiplayerID;
			// Every sender faces Up into the chest above it, and every receiver faces Down into
			// the router or chest below it.
			this.RelayManager.ConfigureDevice(location, redSender, RelayDeviceRole.Sender, RelayChannel.Red, RelayDirection.Up, ownerId);
			this.RelayManager.ConfigureDevice(location, redReceiver, RelayDeviceRole.Receiver, RelayChannel.Red, RelayDirection.Down, ownerId);
			this.RelayManager.ConfigureDevice(location, extraRedReceiver, RelayDeviceRole.Receiver, RelayChannel.Red, RelayDirection.Down, ownerId);
			this.RelayManager.ConfigureDevice(location, blueSender, RelayDeviceRole.Sender, RelayChannel.Blue, RelayDirection.Up, ownerId);
			this.RelayManager.ConfigureDevice(location, blueReceiver, RelayDeviceRole.Receiver, RelayChannel.Blue, RelayDirection.Down, ownerId);
			this.RelayManager.ConfigureDevice(location, orangeSender, RelayDeviceRole.Sender, RelayChannel.Orange, RelayDirection.Up, ownerId);
			this.RelayManager.ConfigureDevice(location, orangeReceiver, RelayDeviceRole.Receiver, RelayChannel.Orange, RelayDirection.Down, ownerId);
			this.RelayManager.TransferAll();

			// When the breaker trips, the 7 Hops and 5 parsnips must still be in the source chest.
			this.LogisticsCircuitBreakerTripped = this.RelayManager.IsOwnerDisabled(ownerId)
				&& ChestCount(sourceChestObject, "(O)304") == 7
				&& ChestCount(sourceChestObject, "(O)24") == 5;
			// The breaker is per owner, so the (O)24, which has no looping route, must not move
			// either, and every destination chest stays empty.
			this.LogisticsOwnerWideShutdown = new[] { redChestObject, blueChestObject, orangeChestObject, extraRedChestObject }
				.All(chest => chest.Items.All(item => item is null));
			this.Assert(this.LogisticsCircuitBreakerTripped,
				"a three-color relay/router loop did not trip the owner's logistics circuit breaker");
			this.Assert(this.LogisticsOwnerWideShutdown,
				"an acyclic item moved while another route had disabled the owning player's logistics");

			// Removing the one return direction makes that route acyclic.
			ItemRouterContract.SetRule(orangeRouterObject.modData, "(O)304", null);
			// The rule change is followed by Invalidate and a fresh pass, after which the owner
			// must no longer be disabled.
			this.RelayManager.Invalidate();
			this.RelayManager.TransferAll();
			// After one pass, everything must sit in the red chest and nothing in the blue chest.
			bool recovered = !this.RelayManager.IsOwnerDisabled(ownerId)
				&& ChestCount(redChestObject, "(O)304") == 7
				&& ChestCount(redChestObject, "(O)24") == 5
				&& ChestCount(blueChestObject, "(O)304") == 0
				&& ChestCount(blueChestObject, "(O)24") == 0;
			// Orange must also be empty, because items received during a pass may not be forwarded
			// again in that same pass.
			this.RelayGenerationBarrier = recovered && orangeChestObject.Items.All(item => item is null);
			this.Assert(this.RelayGenerationBarrier,
				"a newly received item crossed more than one relay color in a single pass after circuit recovery");

			// The second pass moves the contents one stage on to blue, and the third to orange.
			// Source, red, blue and the extra red chest are then empty.
			this.RelayManager.TransferAll();
			bool recoveredSecondStage = ChestCount(blueChestObject, "(O)304") == 7
				&& ChestCount(blueChestObject, "(O)24") == 5
				&& orangeChestObject.Items.All(item => item is null);
			this.RelayManager.TransferAll();
			this.LogisticsCircuitRecovery = recovered && recoveredSecondStage
				&& ChestCount(orangeChestObject, "(O)304") == 7
				&& ChestCount(orangeChestObject, "(O)24") == 5
				&& new[] { sourceChestObject, redChestObject, blueChestObject, extraRedChestObject }
					.All(chest => chest.Items.All(item => item is null));
			this.Assert(this.LogisticsCircuitRecovery,
				"the owner's logistics did not recover and advance one stage per pass after the loop was removed");
		}
		finally
		{
			foreach ((Vector2 tile, StardewValley.Object? value) in originalObjects)
			{
				if (value is null)
					location.Objects.Remove(tile);
				else
					location.Objects[tile] = value;
			}
			this.RelayManager.Invalidate();
		}
	}

	/// <summary>
	/// Scans rows top to bottom and left to right, and returns the first horizontal run of free
	/// tiles of the given length. A tile is free when it has no object, terrain feature or
	/// furniture, has a Back tile and no Buildings tile, and, in a farmhouse, can be reached on
	/// foot. Since x stops before width - length, a width of 20 and a length of 7 give a last
	/// origin of 12, and that strip ends at 18.
	/// </summary>
	private static Vector2 FindUnusedStrip(GameLocation location, int length = 4)
	{
		// Only farmhouses get the walking check; other locations skip it.
		HashSet<Vector2>? reachable = location is StardewValley.Locations.FarmHouse
			? GetReachableTiles(location)
			: null;
		int width = location.Map.Layers[0].LayerWidth;
		int height = location.Map.Layers[0].LayerHeight;
		for (int y = 1; y < height - 1; y++)
		{
			for (int x = 1; x < width - length; x++)
			{
				Vector2 origin = new(x, y);
				bool available = Enumerable.Range(0, length).All(offset =>
				{
					Vector2 tile = origin + new Vector2(offset, 0);
					// Furniture is tested at the tile's center in pixels, so tile 3 maps to 3 * 64
					// + 32 = 224.
					return !location.objects.ContainsKey(tile)
						&& !location.terrainFeatures.ContainsKey(tile)
						&& !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains((int)tile.X * Game1.tileSize + 32, (int)tile.Y * Game1.tileSize + 32))
						&& (reachable is null || reachable.Contains(tile))
						&& location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
						&& location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null;
				});
				if (available)
					return origin;
			}
		}
		// No fit throws, and since no caller catches this, Setup stops at that fixture.
		throw new InvalidOperationException($"No {length}-tile strip was available for the WelraRix fixture.");
	}

	/// <summary>
	/// Applies the same tile tests as FindUnusedStrip to a full rectangle, without the farmhouse
	/// walking check. The bound y &lt; mapHeight - rectangleHeight keeps the block at least one row
	/// inside the bottom edge.
	/// </summary>
	private static Vector2 FindUnusedRectangle(GameLocation location, int rectangleWidth, int rectangleHeight)
	{
		int mapWidth = location.Map.Layers[0].LayerWidth;
		int mapHeight = location.Map.Layers[0].LayerHeight;
		for (int y = 1; y < mapHeight - rectangleHeight; y++)
		{
			for (int x = 1; x < mapWidth - rectangleWidth; x++)
			{
				Vector2 origin = new(x, y);
				bool available = Enumerable.Range(0, rectangleHeight)
					.SelectMany(row => Enumerable.Range(0, rectangleWidth).Select(column => origin + new Vector2(column, row)))
					.All(tile => !location.Objects.ContainsKey(tile)
						&& !location.terrainFeatures.ContainsKey(tile)
						&& !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains((int)tile.X * Game1.tileSize + 32, (int)tile.Y * Game1.tileSize + 32))
						&& location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
						&& location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null);
				if (available)
					return origin;
			}
		}
		throw new InvalidOperationException(
			$"No {rectangleWidth}-by-{rectangleHeight} block was available for the complex relay/router fixture.");
	}

	/// <summary>
	/// Tries each interior origin and accepts the first one where every offset tile is in bounds,
	/// not yet reserved and free by the usual tests. On success, all of its tiles join reserved, so
	/// the next call with the same set picks a spot that does not overlap.
	/// </summary>
	private static Vector2 FindUnusedPattern(
		GameLocation location,
		IReadOnlyList<Vector2> offsets,
		HashSet<Vector2> reserved)
	{
		int width = location.Map.Layers[0].LayerWidth;
		int height = location.Map.Layers[0].LayerHeight;
		for (int y = 1; y < height - 1; y++)
		{
			for (int x = 1; x < width - 1; x++)
			{
				Vector2 origin = new(x, y);
				Vector2[] tiles = offsets.Select(offset => origin + offset).ToArray();
				// Offsets can reach past the map edge, so each tile is bounds-checked before the
				// layer lookup.
				bool available = tiles.All(tile =>
					tile.X >= 0 && tile.Y >= 0 && tile.X < width && tile.Y < height
					&& !reserved.Contains(tile)
					&& !location.Objects.ContainsKey(tile)
					&& !location.terrainFeatures.ContainsKey(tile)
					&& !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains(
						(int)tile.X * Game1.tileSize + 32,
						(int)tile.Y * Game1.tileSize + 32))
					&& location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
					&& location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null);
				if (available)
				{
					reserved.UnionWith(tiles);
					return origin;
				}
			}
		}

		throw new InvalidOperationException(
			$"No non-destructive {offsets.Count}-tile pattern was available for the complex relay/router fixture.");
	}

	/// <summary>
	/// Finds a free 2x2 block using the object, furniture, reachability and layer tests; unlike the
	/// other searches, it does not test terrain features.
	/// </summary>
	private static Vector2 FindUnusedBlock(GameLocation location)
	{
		HashSet<Vector2>? reachable = location is StardewValley.Locations.FarmHouse
			? GetReachableTiles(location)
			: null;
		int width = location.Map.Layers[0].LayerWidth;
		int height = location.Map.Layers[0].LayerHeight;
		for (int y = 1; y < height - 2; y++)
		{
			for (int x = 1; x < width - 2; x++)
			{
				Vector2 origin = new(x, y);
				var tiles = new[]
				{
					origin,
					origin + new Vector2(1, 0),
					origin + new Vector2(0, 1),
					origin + new Vector2(1, 1)
				};
				bool available = tiles.All(tile =>
					!location.objects.ContainsKey(tile)
					&& !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains((int)tile.X * Game1.tileSize + 32, (int)tile.Y * Game1.tileSize + 32))
					&& (reachable is null || reachable.Contains(tile))
					&& location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
					&& location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null);
				if (available)
					return origin;
			}
		}

		throw new InvalidOperationException($"No two-by-two block was available in {location.NameOrUniqueName} for the Text Sign regression fixture.");
	}

	/// <summary>
	/// Advances one level at a time up to 3, moving objects for the next layout before switching
	/// the map. A house already at level 3 or above is left untouched.
	/// </summary>
	private static void UpgradeHouseFully(StardewValley.Locations.FarmHouse house, Farmer owner)
	{
		while (owner.HouseUpgradeLevel < 3)
		{
			int nextLevel = owner.HouseUpgradeLevel + 1;
			house.moveObjectsForHouseUpgrade(nextLevel);
			owner.HouseUpgradeLevel = nextLevel;
			house.setMapForUpgradeLevel(nextLevel);
		}
	}

	/// <summary>
	/// A breadth-first walk from the farmhouse entry and kitchen standing spot plus every warp
	/// tile. Off-map or impassable tiles stop the walk there, and Add filters out tiles already
	/// seen.
	/// </summary>
	private static HashSet<Vector2> GetReachableTiles(GameLocation location)
	{
		Queue<Vector2> pending = new();
		var reachable = new HashSet<Vector2>();
		if (location is StardewValley.Locations.FarmHouse house)
		{
			pending.Enqueue(house.getEntryLocation().ToVector2());
			pending.Enqueue(house.getKitchenStandingSpot().ToVector2());
		}
		foreach (StardewValley.Warp warp in location.warps)
			pending.Enqueue(new Vector2(warp.X, warp.Y));

		while (pending.Count > 0)
		{
			Vector2 tile = pending.Dequeue();
			if (!location.isTileOnMap(tile) || !location.isTilePassable(tile) || !reachable.Add(tile))
				continue;
			pending.Enqueue(tile + new Vector2(1, 0));
			pending.Enqueue(tile + new Vector2(-1, 0));
			pending.Enqueue(tile + new Vector2(0, 1));
			pending.Enqueue(tile + new Vector2(0, -1));
		}
		return reachable;
	}

	/// <summary>
	/// Every call counts as a run assertion, and only a false condition adds its message to the
	/// failure list.
	/// </summary>
	private void Assert(bool condition, string failure)
	{
		this.AssertionsRun++;
		if (!condition)
			this.ValidationFailures.Add(failure);
	}

	/// <summary>
	/// The minimal two-key result used by Preflight, Setup and Update.
	/// </summary>
	private static IDictionary<string, string> ValidationResult(string state, string message)
		=> new Dictionary<string, string>(StringComparer.Ordinal) { ["State"] = state, ["Message"] = message };

	/// <summary>
	/// Rebuilds the keg strip from scratch and runs one automation pass. The first seven tiles from
	/// origin are cleared, which covers the chest plus up to six kegs, the most any caller passes.
	/// </summary>
	private (Dictionary<string, StardewValley.Object> Machines, Chest Chest, IMachineGroup? Group) EvaluateUpgradedKegInputs(
		int fruitCount,
		(string Name, string QualifiedItemId)[] placedKegs,
		IReadOnlySet<string>? busyKegs,
		StardewValley.Locations.FarmHouse house,
		Vector2 origin)
	{
		foreach (int index in Enumerable.Range(0, 7))
			house.objects.Remove(origin + new Vector2(index, 0));

		var chest = new Chest(true, origin, "BigStoneChest");
		chest.modData["dortatro.validation/fixture"] = "upgraded-keg-priority";
		// All the fruit goes into one Big Stone Chest at the origin.
		chest.addItem(ItemRegistry.Create("(O)613", fruitCount));
		house.objects[origin] = chest;

		var machines = new Dictionary<string, StardewValley.Object>(StringComparer.Ordinal);
		var machineTiles = new Vector2[placedKegs.Length];
		for (int index = 0; index < placedKegs.Length; index++)
		{
			(string name, string qualifiedItemId) = placedKegs[index];
			Vector2 tile = origin + new Vector2(index + 1, 0);
			var keg = ItemRegistry.Create<StardewValley.Object>(qualifiedItemId);
			keg.modData["dortatro.validation/fixture"] = "upgraded-keg-priority";
			// A busy keg is preloaded with a held (O)348, 100 minutes left and not ready, so the
			// caller can see whether it was left alone.
			if (busyKegs?.Contains(name) == true)
			{
				keg.heldObject.Value = ItemRegistry.Create<StardewValley.Object>("(O)348");
				keg.MinutesUntilReady = 100;
				keg.readyForHarvest.Value = false;
			}
			house.objects[tile] = keg;
			machineTiles[index] = tile;
			machines[name] = keg;
		}

		// Uses the first group whose machines cover every keg tile. When the kegs did not form one
		// group, this is null and no automation runs.
		IMachineGroup? group = this.MachineManager.Factory.GetMachineGroups(house, Monitor)
			.FirstOrDefault(candidate => machineTiles.All(
				tile => candidate.Machines.Any(machine => machine.TileArea.Contains((int)tile.X, (int)tile.Y))));
		group?.Automate();
		// The kegs are returned by name so callers can read heldObject and MinutesUntilReady on
		// each one.
		return (machines, chest, group);
	}

	/// <summary>
	/// A minimal ITrackedStack over one item from getOne whose Stack is the offered count. Reduce
	/// and Take lower that count, and PushToPathway reads it back to learn how much was accepted.
	/// </summary>
	private sealed class ApiTrackedStack : ITrackedStack
	{
		private Item Value;
		public Item Sample => this.Value;
		public string Type => this.Value.QualifiedItemId;
		public int Count => this.Value.Stack;

		public ApiTrackedStack(Item sample, int count)
		{
			this.Value = sample.getOne();
			this.Value.Stack = count;
		}

		public void Reduce(int count)
		{
			// A negative count is treated as 0, and the stack never drops below 0: a stack of 3
			// reduced by 5 becomes 0.
			this.Value.Stack = Math.Max(0, this.Value.Stack - Math.Max(0, count));
		}

		public Item? Take(int count)
		{
			// Clamps to the range 0 to Count: with 5 left, Take(8) returns 5 and leaves 0, while
			// Take(0) or a negative count returns null.
			int taken = Math.Min(this.Count, Math.Max(0, count));
			if (taken <= 0)
				return null;

			// The taken items come back as a new item from getOne carrying the taken stack.
			var item = this.Value.getOne();
			item.Stack = taken;
			this.Reduce(taken);
			return item;
		}
	}
}
