/*
 * Builds four test rigs in the host's farmhouse, one per hopper direction, and later checks that
 * each moved the expected items. SetupValidationFixture first checks that the world is ready, the
 * caller is the host and both filtering options are on. It then removes old tagged chests and, for
 * each direction, flood-fills the reachable tiles to find a free three-tile line. On that line it
 * places a source chest, a hopper and an output chest, and hands the hopper to the mod. The
 * fixtures list and location are shared state, so VerifyValidationFixture is only meaningful after
 * a setup call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Objects;

namespace RotatableHoppers;

public sealed class HopperValidationApi
{
    /// <summary>
    /// Key written into each fixture chest's modData, with its direction as the value, so the next
    /// setup can find and delete leftovers from an earlier run.
    /// </summary>
    private const string FixtureKey = "dortatro.validation/hopper-fixture";
    private readonly ModEntry mod;
    private readonly List<HopperFixture> fixtures = [];
    private GameLocation? location;

    internal HopperValidationApi(ModEntry mod) => this.mod = mod;

    public IDictionary<string, string> SetupValidationFixture(string suiteId)
    {
        // Cleared before the guard checks, so a failed setup leaves verification with zero
        // fixtures, and it then reports FAILED.
        this.fixtures.Clear();
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return Result("FAILED", "Directional hopper validation requires the host to load a disposable save.");
        if (!this.mod.IsFilteringEnabled)
            return Result("FAILED", "Rotatable Hoppers filtering is disabled in config.json.");
        if (!this.mod.IsBatchFilteringEnabled)
            return Result("FAILED", "Rotatable Hoppers filter-stack batching is disabled in config.json.");

        GameLocation spawn = Utility.getHomeOfFarmer(Game1.player) ?? throw new InvalidOperationException("The host farmhouse was unavailable for directional hopper validation.");
        this.location = spawn;
        // ToArray takes a copy of the keys before removing, so the objects collection is not
        // modified while it is being enumerated.
        foreach (Vector2 stale in spawn.objects.Pairs.Where(pair => pair.Value.modData.ContainsKey(FixtureKey)).Select(pair => pair.Key).ToArray())
            spawn.objects.Remove(stale);

        // Tiles used by earlier directions are reserved so that later lines never overlap them.
        HashSet<Vector2> reserved = [];
        foreach (string direction in new[] { "Right", "Left", "Down", "Up" })
        {
            Vector2 axis = direction is "Right" or "Left" ? new(1, 0) : new(0, 1);
            Vector2 center = FindReachableLine(spawn, axis, reserved);
            // Worked example: for Right with center (5,7), the source is (4,7) and the target is
            // (6,7). For Up the axis is (0,1), so the source is (5,8) and the target is (5,6).
            Vector2 sourceTile = direction is "Right" or "Down" ? center - axis : center + axis;
            Vector2 targetTile = direction is "Right" or "Down" ? center + axis : center - axis;
            reserved.UnionWith([sourceTile, center, targetTile]);

            // The source starts with 51 parsnips and 5 wood. Passing needs two 25-item batches
            // moved (50 items), 1 parsnip left, and the wood never moved.
            Chest source = new(true, sourceTile, "130") { Name = $"Hopper Test {direction} SOURCE (51 parsnips; 1 should remain)" };
            source.addItem(ItemRegistry.Create("(O)24", 51));
            source.addItem(ItemRegistry.Create("(O)388", 5));
            Chest hopper = new(true, center, "275") { Name = $"Hopper Test {direction} FILTER (25-parsnip batches)" };
            hopper.SpecialChestType = Chest.SpecialChestTypes.AutoLoader;
            hopper.ParentSheetIndex = 275;
            hopper.bigCraftable.Value = true;
            hopper.owner.Value = Game1.player.UniqueMultiplayerID;
            DalroVel.Automation.LogisticsSafetyContract.SetHopperOwnerId(hopper.modData, Game1.player.UniqueMultiplayerID);
            this.mod.InitializeRemovalForValidation(hopper);
            hopper.addItem(ItemRegistry.Create("(O)24", 25));
            // Down gets no direction flag; each of the other three directions gets its own modData
            // flag.
            if (direction != "Down") hopper.modData[$"RotatableHoppers.{direction}Hopper"] = "true";
            Chest target = new(true, targetTile, "130") { Name = $"Hopper Test {direction} OUTPUT (parsnip)" };

            foreach (Chest part in new[] { source, hopper, target })
                part.modData[FixtureKey] = direction;
            spawn.objects[sourceTile] = source;
            spawn.objects[center] = hopper;
            spawn.objects[targetTile] = target;
            // Called only after all three chests are placed, so processing can see the source and
            // target next to the hopper.
            this.mod.ProcessForValidation(direction, hopper, spawn, center);
            this.fixtures.Add(new(direction, sourceTile, center, targetTile, source, hopper, target));
        }

        return Result("READY", $"Placed four accessible directional hopper fixtures in {spawn.NameOrUniqueName}; each 25-parsnip filter moves 50 from a source of 51, leaves one parsnip plus rejected wood, and keeps its filter stack.");
    }

    public IDictionary<string, string> VerifyValidationFixture(string suiteId)
    {
        int passed = this.fixtures.Count(FixturePassed);
        // Reference equality checks that the same chest objects still sit on their tiles, not just
        // that some object does.
        bool retained = this.location is not null && this.fixtures.Count == 4 && this.fixtures.All(fixture =>
            this.location.objects.GetValueOrDefault(fixture.SourceTile) == fixture.Source
            && this.location.objects.GetValueOrDefault(fixture.HopperTile) == fixture.Hopper
            && this.location.objects.GetValueOrDefault(fixture.TargetTile) == fixture.Target);
        // Each hopper must have removable fragility and no removal lock, so a player can pick it
        // up afterwards.
        bool removable = this.fixtures.Count == 4 && this.fixtures.All(fixture =>
            fixture.Hopper.Fragility == StardewValley.Object.fragility_Removable && !DalroVel.Automation.LogisticsSafetyContract.IsRemovalLocked(fixture.Hopper.modData));
        // Batch filtering is checked again because the config could have changed between setup and
        // verify.
        bool success = this.mod.IsBatchFilteringEnabled && passed == 4 && retained && removable;
        return new Dictionary<string, string>
        {
            ["State"] = success ? "PASSED" : "FAILED",
            ["Message"] = success
                ? "All four visible directional hoppers moved two complete 25-parsnip batches, left one parsnip plus rejected wood, and preserved their 25-item filter stacks."
                : $"Directional hopper gameplay validation passed {passed}/4 fixtures.",
            ["FixtureLocation"] = this.location?.NameOrUniqueName ?? "none",
            ["DirectionsPassed"] = $"{passed}/4",
            ["FilteringConfigured"] = this.mod.IsFilteringEnabled.ToString(),
            ["BatchFilteringConfigured"] = this.mod.IsBatchFilteringEnabled.ToString(),
            ["FixturesRetainedForInspection"] = retained.ToString(),
            ["RemovableByDefault"] = removable.ToString(),
            ["FixtureTiles"] = string.Join("; ", this.fixtures.Select(fixture => $"{fixture.Direction}={fixture.SourceTile.X},{fixture.SourceTile.Y}>{fixture.HopperTile.X},{fixture.HopperTile.Y}>{fixture.TargetTile.X},{fixture.TargetTile.Y}"))
        };
    }

    private static bool FixturePassed(HopperFixture fixture)
    {
        // Sums stack sizes per item ID across non-null slots, so split stacks still count.
        // Expected totals: source 51−50=1 parsnip and 5 wood, hopper still holds its 25-item
        // filter stack, target has 50 parsnips and no wood.
        int sourceWood = fixture.Source.Items.Where(item => item?.QualifiedItemId == "(O)388").Sum(item => item!.Stack);
        int sourceParsnips = fixture.Source.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item!.Stack);
        int hopperParsnips = fixture.Hopper.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item!.Stack);
        int targetParsnips = fixture.Target.Items.Where(item => item?.QualifiedItemId == "(O)24").Sum(item => item!.Stack);
        int targetWood = fixture.Target.Items.Where(item => item?.QualifiedItemId == "(O)388").Sum(item => item!.Stack);
        return sourceParsnips == 1 && sourceWood == 5 && hopperParsnips == 25 && targetParsnips == 50 && targetWood == 0;
    }

    /// <summary>
    /// Sorts reachable tiles by Manhattan distance to the kitchen standing spot (or to (0,0)
    /// outside a farmhouse), breaking ties by Y and then X. It returns the first center whose two
    /// neighbours along the axis are also reachable, unreserved and open. For example, with the
    /// kitchen spot at (10,5), the tile (11,5) is tried before (12,5). Reachability is recomputed
    /// on every call.
    /// </summary>
    private static Vector2 FindReachableLine(GameLocation location, Vector2 axis, ISet<Vector2> reserved)
    {
        HashSet<Vector2> reachable = GetReachableTiles(location);
        Point preference = location is FarmHouse house ? house.getKitchenStandingSpot() : Point.Zero;
        foreach (Vector2 tile in reachable.OrderBy(tile => Math.Abs(tile.X - preference.X) + Math.Abs(tile.Y - preference.Y)).ThenBy(tile => tile.Y).ThenBy(tile => tile.X))
        {
            Vector2[] cells = [tile - axis, tile, tile + axis];
            if (cells.All(cell => reachable.Contains(cell) && !reserved.Contains(cell) && IsOpen(location, cell)))
                return tile;
        }

        throw new InvalidOperationException($"No accessible three-tile farmhouse line was available for all directional hopper fixtures.");
    }

    /// <summary>
    /// A tile counts as open when it has no object, has a Back-layer tile, has no Buildings-layer
    /// tile, and its pixel center (tile × tileSize + 32) lies inside no furniture bounding box.
    /// </summary>
    private static bool IsOpen(GameLocation location, Vector2 tile) =>
        !location.objects.ContainsKey(tile)
        && location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
        && location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null
        && !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains((int)tile.X * Game1.tileSize + 32, (int)tile.Y * Game1.tileSize + 32));

    /// <summary>
    /// Breadth-first search from the entry, the kitchen spot and every warp. A tile is kept only if
    /// it is on the map and passable. reachable.Add returns false for repeats, which stops revisits
    /// and ends the loop.
    /// </summary>
    private static HashSet<Vector2> GetReachableTiles(GameLocation location)
    {
        Queue<Vector2> queue = new();
        HashSet<Vector2> reachable = [];
        if (location is FarmHouse house)
        {
            queue.Enqueue(house.getEntryLocation().ToVector2());
            queue.Enqueue(house.getKitchenStandingSpot().ToVector2());
        }

        foreach (Warp warp in location.warps) queue.Enqueue(new Vector2(warp.X, warp.Y));
        while (queue.Count > 0)
        {
            Vector2 tile = queue.Dequeue();
            if (!location.isTileOnMap(tile) || !location.isTilePassable(tile) || !reachable.Add(tile)) continue;
            queue.Enqueue(tile + new Vector2(1, 0));
            queue.Enqueue(tile + new Vector2(-1, 0));
            queue.Enqueue(tile + new Vector2(0, 1));
            queue.Enqueue(tile + new Vector2(0, -1));
        }

        return reachable;
    }

    /// <summary>
    /// Shape used by every early exit of setup, with only State and Message.
    /// </summary>
    private static Dictionary<string, string> Result(string state, string message) => new() { ["State"] = state, ["Message"] = message };

    /// <summary>
    /// Keeps the tiles and chest references so that verification can compare contents and positions
    /// against what setup placed.
    /// </summary>
    private sealed record HopperFixture(string Direction, Vector2 SourceTile, Vector2 HopperTile, Vector2 TargetTile, Chest Source, Chest Hopper, Chest Target);
}
