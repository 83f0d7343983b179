/*
 * Tests Rotatable Hoppers end to end inside the shared headless game of the "game" collection.
 * Each test builds lines of source, hopper and target on the farm or in the shed through Put, then
 * advances the clock with NextPass until the next ten-minute step and compares stack totals
 * through Count. Objects placed with Put, held buttons, an open menu and the player's location,
 * tile and tool are undone in Dispose, because every test runs against the same game. Changes that
 * Put can't track are undone in finally blocks so later tests start clean even after a failed
 * assertion: the update mode, pathway floors and lock keys left on held hoppers.
 */
using DalroVel.Automation;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Xunit;
using SObject = StardewValley.Object;

namespace WelraRix.Tests;

/// <summary>Rotatable Hoppers as a player meets them: on farm tiles x ≥ 40, y &lt; 60 and in the shed.</summary>
[Collection("game")]
public class HopperJobTests(GameFixture game) : IDisposable
{
    /// <summary>
    /// Prefix of the console command that sets an option on the mod's config page; a test appends
    /// the option and value, as in "Update Mode TickBased".
    /// </summary>
    private const string Page = "gmcm garnovex.WelraRix/RotatableHoppers ";
    /// <summary>
    /// Y grows downward, so Up is (0, -1); Line puts the source one step behind the hopper and the
    /// target one step ahead.
    /// </summary>
    private static readonly Dictionary<string, Vector2> Step = new() { ["Left"] = new(-1, 0), ["Up"] = new(0, -1), ["Right"] = new(1, 0), ["Down"] = new(0, 1) };
    /// <summary>
    /// Every object Put adds, so Dispose can take it away; left in place, it could feed hoppers in
    /// later tests.
    /// </summary>
    private readonly List<SObject> placed = new();
    /// <summary>
    /// Read in the constructor, and xUnit makes a new instance for each test, so Dispose restores
    /// the player as they were before this test.
    /// </summary>
    private readonly (GameLocation? Location, Vector2 Tile, int Tool) player = (Game1.player.currentLocation, Game1.player.Tile, Game1.player.CurrentToolIndex);

    /// <summary>Closes the menu, puts the player back and takes this test's objects away.</summary>
    public void Dispose()
    {
        Game1.activeClickableMenu?.exitThisMenu(false);
        // A modifier left held, such as LeftShift, would change how the next test places hoppers.
        game.Loader.HeldButtons.Clear();
        (Game1.player.currentLocation, Game1.player.Tile, Game1.player.CurrentToolIndex) = this.player;
        // Only removed if the tile still holds this same object, so an object the game replaced
        // there is left alone.
        foreach (SObject obj in this.placed)
            if (obj.Location?.objects.GetValueOrDefault(obj.TileLocation) == obj)
                obj.Location.objects.Remove(obj.TileLocation);
    }

    private T Put<T>(GameLocation location, Vector2 tile, T obj) where T : SObject
    {
        // The indexer overwrites whatever object already stood on the tile.
        location.objects[tile] = obj;
        this.placed.Add(obj);
        return obj;
    }

    /// <summary>A source, a hopper facing the direction and a target in a line through the hopper's tile.</summary>
    private void Line(GameLocation location, Vector2 tile, string direction, SObject source, Chest hopper, SObject? target)
    {
        // For tile (42, 32) facing Right: source at (41, 32), hopper at (42, 32), target at (43,
        // 32).
        this.Put(location, tile - Step[direction], source);
        this.Put(location, tile, hopper);
        if (target is not null)
            this.Put(location, tile + Step[direction], target);
    }

    private static Chest Chest(params Item[] items) => Fill(new Chest(true, Vector2.Zero, "130"), items);

    /// <summary>A hopper as the mod stores its direction; its items are its filters.</summary>
    private static Chest Hopper(string direction, params Item[] items)
    {
        Chest hopper = new(true, Vector2.Zero, "275");
        // Down is the default and is stored with no key; Left, for example, sets
        // "RotatableHoppers.LeftHopper".
        if (direction != "Down")
            hopper.modData[$"RotatableHoppers.{direction}Hopper"] = "true";
        return Fill(hopper, items);
    }

    private static Chest Fill(Chest chest, Item[] items)
    {
        foreach (Item item in items)
            chest.addItem(item);
        return chest;
    }

    private static SObject Keg() => new(Vector2.Zero, "12");
    private static Item Parsnips(int count, int quality = 0) => ItemRegistry.Create("(O)24", count, quality);
    private static Item Wheat(int count) => ItemRegistry.Create("(O)262", count);

    /// <summary>
    /// Sums the stacks of the item (parsnips by default) in the given quality; a quality below zero
    /// matches every quality, and empty slots are skipped.
    /// </summary>
    private static int Count(IEnumerable<Item?> items, string id = "(O)24", int quality = -1)
        => items.Where(i => i?.QualifiedItemId == id && (quality < 0 || i.Quality == quality)).Sum(i => i!.Stack);

    /// <summary>Runs the game until the clock's next ten minutes, when hoppers make their pass (Vanilla mode).</summary>
    private void NextPass()
    {
        // Stops on the first tick whose time differs from the start, so it runs exactly one clock
        // step.
        for (int time = Game1.timeOfDay; Game1.timeOfDay == time;)
            game.Tick();
    }

    [Fact]
    public void HoppersMoveItemsEveryTenGameMinutesOrEveryConfiguredTicks()
    {
        var lines = Step.Keys.Select(direction => (Direction: direction, Source: Chest(Parsnips(3)), Target: Chest())).ToArray();
        // Lines sit at x = 42, 46, 50 and 54, each using three tiles, so neighbouring lines never
        // touch.
        for (int i = 0; i < lines.Length; i++)
            this.Line(Game1.getFarm(), new Vector2(42 + 4 * i, 32), lines[i].Direction, lines[i].Source, Hopper(lines[i].Direction), lines[i].Target);
        // A target with room for only part of a stack takes that part, and only that part leaves the source.
        Chest partSource = Chest(Parsnips(20)), nearlyFull = Chest([.. Enumerable.Range(0, 35).Select(_ => Wheat(999)), Parsnips(990)]);
        // nearlyFull has 35 full wheat slots and 990 parsnips in its last slot; with a stack limit
        // of 999 only 9 fit, so 20 − 9 = 11 stay in the source.
        this.Line(Game1.getFarm(), new Vector2(42, 34), "Right", partSource, Hopper("Right"), nearlyFull);
        try
        {
            // Checked on every tick before the clock moves: in Vanilla mode nothing reaches a
            // target between ten-minute steps.
            for (int time = Game1.timeOfDay; Game1.timeOfDay == time; game.Tick())
                Assert.All(lines, line => Assert.Equal(0, Count(line.Target.Items)));
            Assert.All(lines, line => Assert.Equal((0, 3), (Count(line.Source.Items), Count(line.Target.Items))));
            Assert.Equal((11, 999), (Count(partSource.Items), Count(nearlyFull.Items)));

            // TickBased, chosen on the config page (which saves it): a pass every ten ticks.
            game.Loader.RunCommand(Page + "Update Mode TickBased");
            // CopyMods skips config.json, so this file exists only because the config page saved
            // it.
            Assert.Contains("TickBased", File.ReadAllText(Path.Combine(game.ModsDir, "WelraRix", "modules", "RotatableHoppers", "config.json")));
            foreach (var line in lines)
                line.Source.addItem(Parsnips(2));
            // Each target held 3 and its source gains 2, so one tick-based pass within ten ticks
            // brings every target to 5.
            game.Tick(10);
            Assert.All(lines, line => Assert.Equal(5, Count(line.Target.Items)));
        }
        finally
        {
            // Restores Vanilla mode even after a failed assertion, since the other tests time
            // their passes with NextPass.
            game.Loader.RunCommand(Page + "Update Mode Vanilla");
            game.Tick();
        }
    }

    [Fact]
    public void FilterStacksMoveOnlyWholeBatchesOfTheSameQuality()
    {
        Chest source = Chest(Parsnips(13), Parsnips(30, quality: 2), Parsnips(12)), hopper = Hopper("Right", Parsnips(10)), target = Chest();
        this.Line(Game1.getFarm(), new Vector2(42, 36), "Right", source, hopper, target);
        this.NextPass();
        // 13 + 12 normal parsnips make two batches of 10; the gold ones don't match the normal filter.
        Assert.Equal((5, 30), (Count(source.Items, quality: 0), Count(source.Items, quality: 2)));
        // The hopper's 10 filter parsnips stay in the hopper; they choose what moves but are not
        // moved themselves.
        Assert.Equal((20, 0, 10), (Count(target.Items, quality: 0), Count(target.Items, quality: 2), Count(hopper.Items)));
    }

    [Fact]
    public void HoppersPushIntoAndPullFromMachines()
    {
        Chest source = Chest(Wheat(3)), output = Chest();
        SObject empty = Keg(), done = Keg();
        // A keg holding finished Beer and marked ready, for the hopper to pull from.
        done.heldObject.Value = new SObject("346", 1);
        done.readyForHarvest.Value = true;
        this.Line(Game1.getFarm(), new Vector2(42, 40), "Right", source, Hopper("Right"), empty);
        this.Line(Game1.getFarm(), new Vector2(42, 42), "Right", done, Hopper("Right"), output);

        this.NextPass();
        // The empty keg takes one Wheat and starts Beer under the stub's Default_Wheat rule,
        // leaving 2 Wheat in the source.
        Assert.Equal(("(O)346", 2), (empty.heldObject.Value?.QualifiedItemId, Count(source.Items, "(O)262")));
        // The Beer pulled from the finished keg lands in the output chest, and the keg holds
        // nothing afterwards.
        Assert.Equal((1, null), (Count(output.Items, "(O)346"), done.heldObject.Value));
    }

    [Fact]
    public void HoppersFeedRoutersAndPathwaysInTheShed()
    {
        // First throws if the farm has no building whose interior is a Shed.
        GameLocation shed = Game1.getFarm().buildings.Select(b => b.indoors.Value).OfType<Shed>().First();
        Chest toRouter = Chest(Parsnips(7)), routed = Chest(), toPathway = Chest(Parsnips(4)), piped = Chest();
        // A Down hopper feeds a router's default input (Up), which sends it on out of its default output (Down).
        this.Line(shed, new Vector2(2, 4), "Down", toRouter, Hopper("Down"), (SObject)ItemRegistry.Create(ItemRouterContract.QualifiedItemId));
        // The router sits at (2, 5), so its Down output points at this chest at (2, 6).
        this.Put(shed, new Vector2(2, 6), routed);
        // A Right hopper feeds a pathway joined to a chest.
        this.Line(shed, new Vector2(6, 3), "Right", toPathway, Hopper("Right"), null);
        // The hopper at (6, 3) pushes into (7, 3); the path turns down to (7, 4), and the chest at
        // (8, 4) touches that second tile.
        Vector2[] pathway = [new(7, 3), new(7, 4)];
        foreach (Vector2 tile in pathway)
            shed.terrainFeatures[tile] = new Flooring("garnovex.WelraRix_PathwayFloor");
        this.Put(shed, new Vector2(8, 4), piped);
        try
        {
            this.NextPass();
            Assert.Equal((0, 7), (Count(toRouter.Items), Count(routed.Items)));
            Assert.Equal((0, 4), (Count(toPathway.Items), Count(piped.Items)));
        }
        finally
        {
            // Floors are terrain features that Dispose doesn't track, so they are removed here.
            foreach (Vector2 tile in pathway)
                shed.terrainFeatures.Remove(tile);
        }
    }

    [Fact]
    public void HoppersEmptyVaultsAndFillVaultsPastTheirSlots()
    {
        Farm farm = Game1.getFarm();
        Chest vault = Chest(Parsnips(30)), fromVault = Chest(), toVault = Chest(Parsnips(6)), fullVault = Chest();
        // 36 stacks of 999 Wood fill all 36 slots, so the chest alone has no room left.
        for (int i = 0; i < 36; i++)
            fullVault.addItem(ItemRegistry.Create("(O)388", 999));
        this.Line(farm, new Vector2(42, 46), "Right", vault, Hopper("Right"), fromVault);
        this.Line(farm, new Vector2(42, 48), "Right", toVault, Hopper("Right"), fullVault);
        Game1.player.currentLocation = farm;
        // Both coordinates name chests on the farm: the source of the first line at (41, 46) and
        // the target of the second at (43, 48).
        game.Loader.RunCommand("vault 41 46");
        game.Loader.RunCommand("vault 43 48");

        this.NextPass();
        Assert.Equal((0, 30), (Count(vault.Items), Count(fromVault.Items)));
        // A full chest would refuse them; the vault takes them in a further slot.
        Assert.Equal((0, 6), (Count(toVault.Items), Count(fullVault.Items)));
    }

    [Fact]
    public void MenuButtonsTurnTheHopperAndToggleItsRemovalLock()
    {
        Farm farm = Game1.getFarm();
        Vector2 tile = new(46, 36);
        Chest hopper = this.Put(farm, tile, Hopper("Down"));
        (Game1.player.currentLocation, Game1.player.Tile) = (farm, tile + new Vector2(0, 1));
        game.Tick();
        Game1.HandleInput(new GameInput(null, 2, Vector2.Zero, tile));
        var menu = Assert.IsType<ItemGrabMenu>(Game1.activeClickableMenu);
        void Click(string name) => Game1.HandleInput(new GameInput(null, 1, menu.allClickableComponents.Single(c => c.name == name).bounds.Center.ToVector2(), tile));

        // Turning the hopper locks its removal; the lock button toggles it.
        Click("Right");
        // Turning the hopper also locks its removal: Fragility becomes Indestructable.
        Assert.Equal(("Right", SObject.fragility_Indestructable), (RotatableHoppers.ModEntry.GetHopperDirection(hopper), hopper.Fragility));
        Click("Removal");
        Assert.Equal(("Right", SObject.fragility_Removable), (RotatableHoppers.ModEntry.GetHopperDirection(hopper), hopper.Fragility));
        Click("Removal");
        Assert.Equal(SObject.fragility_Indestructable, hopper.Fragility);
        Assert.Same(menu, Game1.activeClickableMenu);

        // Empty-handed, the player can't pick the locked hopper up.
        menu.exitThisMenu();
        // Selects the first empty slot so the player holds nothing; if there is no empty slot,
        // IndexOf gives -1.
        Game1.player.CurrentToolIndex = Game1.player.Items.IndexOf(null!);
        Game1.HandleInput(new GameInput(null, 1, Vector2.Zero, tile));
        Assert.Same(hopper, farm.objects.GetValueOrDefault(tile));
    }

    [Fact]
    public void HopperCommandAndModifierPlacementMakeDirectionalHoppers()
    {
        Farm farm = Game1.getFarm();
        Vector2 left = new(46, 40), plain = new(48, 40);
        (Game1.player.currentLocation, Game1.player.Tile) = (farm, new Vector2(47, 41));
        // Hoppers the player already carries, so each step can check that exactly one was added or
        // used.
        int before = Count(Game1.player.Items, "(BC)275");
        Item Take()
        {
            game.Loader.RunCommand("left_hopper");
            Assert.Equal(before + 1, Count(Game1.player.Items, "(BC)275"));
            // Selects the first hopper slot so the placement input uses that hopper.
            Game1.player.CurrentToolIndex = Game1.player.Items.ToList().FindIndex(i => i?.QualifiedItemId == "(BC)275");
            return Game1.player.ActiveItem!;
        }
        Chest PlaceAt(Vector2 tile)
        {
            Game1.HandleInput(new GameInput(null, 1, Vector2.Zero, tile));
            Assert.Equal(before, Count(Game1.player.Items, "(BC)275"));
            return this.Put(farm, tile, Assert.IsType<Chest>(farm.objects.GetValueOrDefault(tile)));
        }

        Take();
        // Holding LeftShift while placing makes the mod place the hopper facing Left.
        game.Loader.HeldButtons.Add(SButton.LeftShift);
        Chest leftHopper = PlaceAt(left);
        Assert.Equal(("Left", "(BC)275"), (RotatableHoppers.ModEntry.GetHopperDirection(leftHopper), leftHopper.QualifiedItemId));
        game.Loader.HeldButtons.Clear();

        // Without a modifier the game places it; the placement patch records the owner and drops a lock the item carried.
        Take().modData["garnovex.WelraRix/RemovalLocked"] = "true";
        Chest vanilla = PlaceAt(plain);
        Assert.Equal("Down", RotatableHoppers.ModEntry.GetHopperDirection(vanilla));
        Assert.Equal(Game1.player.UniqueMultiplayerID.ToString(), vanilla.modData.GetValueOrDefault("garnovex.WelraRix/HopperOwnerId"));
        game.Tick();
        // After one tick the hopper is removable and has no lock key, even though the item placed
        // carried one.
        Assert.Equal((SObject.fragility_Removable, false), (vanilla.Fragility, vanilla.modData.ContainsKey("garnovex.WelraRix/RemovalLocked")));
        // Clears the lock key from any hopper still carried so later tests don't get a locked
        // item.
        foreach (Item? hopper in Game1.player.Items.Where(i => i?.QualifiedItemId == "(BC)275"))
            hopper!.modData.Remove("garnovex.WelraRix/RemovalLocked");
    }

    [Fact]
    public void MachinesLoadFromAHopperFacingThemButNotAtTheDayUpdate()
    {
        Farm farm = Game1.getFarm();
        SObject facing = Keg(), away = Keg(), below = Keg();
        // Sits at (44, 54), directly above the keg at (44, 55).
        Chest above = Hopper("Down", Wheat(2));
        this.Put(farm, new Vector2(44, 52), facing);
        // At (45, 52) this Left hopper points at the keg at (44, 52); the Right hopper at (48, 52)
        // points away from the keg at (47, 52).
        this.Put(farm, new Vector2(45, 52), Hopper("Left", Wheat(2)));
        this.Put(farm, new Vector2(47, 52), away);
        this.Put(farm, new Vector2(48, 52), Hopper("Right", Wheat(2)));
        this.Put(farm, new Vector2(44, 54), above);
        this.Put(farm, new Vector2(44, 55), below);

        // The game's day update would load the machine below a hopper; the patch leaves hoppers to the mod.
        above.DayUpdate();
        Assert.Null(below.heldObject.Value);
        // Each ten minutes an empty machine loads from a hopper pointing at it.
        this.NextPass();
        Assert.Equal(("(O)346", null, "(O)346"), (facing.heldObject.Value?.QualifiedItemId, away.heldObject.Value?.QualifiedItemId, below.heldObject.Value?.QualifiedItemId));
        // The hopper above started with 2 Wheat and gave 1 to the keg below at the pass.
        Assert.Equal(1, Count(above.Items, "(O)262"));
    }
}
