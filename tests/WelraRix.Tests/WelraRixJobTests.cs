/*
 * Drives the parent mod through the shared game fixture the way the program would. Objects are put
 * straight into location.objects, input goes through Game1.HandleInput and time passes with
 * game.Tick. Results are read back from chests, mod data, HUD messages, log lines, config files
 * and the public IWelraRixApi. Each test builds on its own tiles in the house, cellar or farm and
 * removes them, and restores the player, in a finally block. The helpers at the top place chests
 * and machines, count stacks, clear tiles, click or press keys, and capture the log lines written
 * during an action.
 */
using System.Reflection;
using DalroVel.Automation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pathoschild.Stardew.Automate;
using Pathoschild.Stardew.Automate.Framework;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.GameData.Machines;
using StardewValley.Menus;
using StardewValley.Objects;
using Xunit;
using SObject = StardewValley.Object;

namespace WelraRix.Tests;

/// <summary>The parent mod's jobs, driven as the program drives them. Area: farmhouse, cellar, farm x &lt; 40.</summary>
[Collection("game")]
public class WelraRixJobTests(GameFixture game)
{
    private const string Relay = "(BC)" + NetworkRelayContract.ItemId, Router = ItemRouterContract.QualifiedItemId;
    private const string PathwayItem = "(O)garnovex.WelraRix_Pathway";
    private static GameLocation House => Game1.getLocationFromName("FarmHouse")!;
    private static GameLocation Cellar => Game1.getLocationFromName("Cellar")!;
    private static GameLocation Farm => Game1.getFarm();
    /// <summary>
    /// The API is looked up from the loader's mod registry on every use. The null-forgiving
    /// operator assumes the parent mod is loaded.
    /// </summary>
    private IWelraRixApi Api => game.Loader.Registry.GetApi<IWelraRixApi>("garnovex.WelraRix")!;

    private static SObject Put(GameLocation location, Vector2 tile, string id, params Item[] items)
    {
        // The created item is cast to Object for placement. Items are added through Chest, so
        // passing any items requires id to be a chest. Assigning into objects both places the
        // object and returns it.
        var obj = (SObject)ItemRegistry.Create(id);
        foreach (Item item in items)
            ((Chest)obj).addItem(item);
        return location.objects[tile] = obj;
    }

    /// <summary>
    /// Sums the stacks of every slot holding that qualified id and skips empty slots, so split
    /// stacks are counted together. A chest without the item gives 0.
    /// </summary>
    private static int Count(SObject chest, string id) => ((Chest)chest).Items.Where(item => item?.QualifiedItemId == id).Sum(item => item!.Stack);

    private static void Remove(GameLocation location, params Vector2[] tiles)
    {
        foreach (Vector2 tile in tiles)
        {
            // Both objects and terrain features are cleared, so the same helper removes placed
            // machines and laid pathway floors.
            location.objects.Remove(tile);
            location.terrainFeatures.Remove(tile);
        }
    }

    /// <summary>
    /// Button numbers pass through unchanged: these tests use 1 to place or left-click and 2 for
    /// the action button. x and y are screen coordinates for menu clicks, and tile is the world
    /// tile.
    /// </summary>
    private static void Click(int button, Vector2 tile = default, int x = 0, int y = 0) => Game1.HandleInput(new GameInput(null, button, new Vector2(x, y), tile));

    private static void Press(params Keys[] keys)
    {
        foreach (Keys key in keys)
            Game1.HandleInput(new GameInput(key, 0, Vector2.Zero, Vector2.Zero));
    }

    /// <summary>
    /// Remembers the log length, runs the action, and returns only the lines added meanwhile,
    /// joined by newlines.
    /// </summary>
    private string Log(Action run)
    {
        int start = game.Log.Count;
        run();
        return string.Join("\n", game.LogSince(start));
    }

    [Fact]
    public void MachineGroupsAutomateInTheHouseAndCellarButNotOutdoors()
    {
        var sites = new[] { (House, new Vector2(5, 4)), (Cellar, new Vector2(5, 4)), (Farm, new Vector2(5, 5)) };
        var kegs = sites.Select(site => Put(site.Item1, site.Item2, "(BC)12")).ToArray();
        var chests = sites.Select(site => Put(site.Item1, site.Item2 + Vector2.UnitX, "(BC)130", ItemRegistry.Create("(O)613", 3))).ToArray();
        // The house keg's wine is ready: the cycle pushes it into the chest, then refills the keg from the chest.
        kegs[0].heldObject.Value = ItemRegistry.Create<SObject>("(O)348");
        kegs[0].readyForHarvest.Value = true;
        try
        {
            // 61 ticks cover one automation pass at the default interval of 60, which the config
            // test below confirms after reset.
            game.Tick(61);

            // The house keg's wine was pushed into its chest.
            Assert.Equal(1, Count(chests[0], "(O)348"));
            // The house and cellar chests each lost one apple to their keg. The farm chest keeps 3
            // because the outdoor group is not automated.
            Assert.Equal(new[] { 2, 2, 3 }, chests.Select(chest => Count(chest, "(O)613")));
            // Both indoor kegs hold fresh, unready wine again, while the farm keg stays empty.
            Assert.Equal(new[] { true, true, false }, kegs.Select(keg => keg.heldObject.Value?.QualifiedItemId == "(O)348" && !keg.readyForHarvest.Value));
        }
        finally
        {
            foreach ((GameLocation location, Vector2 tile) in sites)
                Remove(location, tile, tile + Vector2.UnitX);
        }
    }

    [Fact]
    public void RelayMenuOpensOnRightClickAndReceiversOnTheSendersChannelGetItsItems()
    {
        GameLocation farm = Farm, oldLocation = Game1.player.currentLocation!;
        Vector2 oldTile = Game1.player.Tile;
        Vector2[] chestTiles = [new(10, 10), new(14, 10), new(18, 10)], relayTiles = chestTiles.Select(tile => tile + Vector2.UnitY).ToArray();
        Vector2[] sharedTiles = [new(22, 10), new(26, 10), new(30, 10)];
        SObject source = Put(farm, chestTiles[0], "(BC)130", ItemRegistry.Create("(O)24", 5));
        SObject target = Put(farm, chestTiles[1], "(BC)130"), otherChannel = Put(farm, chestTiles[2], "(BC)130");
        SObject[] relays = relayTiles.Select(tile => Put(farm, tile, Relay)).ToArray();
        Game1.player.currentLocation = farm;
        Game1.player.Tile = relayTiles[1] + Vector2.UnitY;
        try
        {
            // One tick gives the three new relays their defaults, and all of them face Up.
            game.Tick();
            Assert.All(relays, relay => Assert.Equal(RelayDirection.Up, NetworkRelayContract.ReadDirection(relay.modData)));
            // The third relay becomes a Blue receiver, off the channel the other two keep from
            // their defaults.
            Assert.True(Api.ConfigureRelayDevice(farm, relayTiles[2], (int)RelayDeviceRole.Receiver, (int)RelayChannel.Blue, (int)RelayDirection.Up, Game1.player.UniqueMultiplayerID));

            // Out of reach, the action button does nothing; within reach it opens the relay's menu, not the game's action.
            Game1.player.Tile = relayTiles[1] + new Vector2(0, 4);
            // Four tiles below the relay is out of reach, so no menu opens.
            Click(2, relayTiles[1]);
            Assert.Null(Game1.activeClickableMenu);
            Game1.player.Tile = relayTiles[1] + Vector2.UnitY;
            Click(2, relayTiles[1]);
            Assert.IsType<RelayDeviceMenu>(Game1.activeClickableMenu);
            Press(Keys.Right, Keys.Enter); // Receiving
            Assert.Equal(RelayDeviceRole.Receiver, NetworkRelayContract.ReadRole(relays[1].modData));
            Assert.Equal(SObject.fragility_Indestructable, relays[1].Fragility);
            Press(Keys.Escape);
            Assert.Null(Game1.activeClickableMenu);
            // Once the menu closes, the API reports the edited relay as READY.
            Assert.Equal("READY", Api.GetRelayDevice(farm, relayTiles[1])["State"]);

            game.Tick(61);

            // All five parsnips moved from the source chest to the second chest, and none reached
            // the chest above the Blue receiver.
            Assert.Equal([0, 5, 0], new[] { source, target, otherChannel }.Select(chest => Count(chest, "(O)24")));

            // Two senders on one chest share its stacks: a stack that one channel emptied doesn't end the other
            // channel's turn. Green's receiver has room for wood and coal only, Yellow's for stone only.
            Item[] Full(int parsnipStacks, params string[] ids) => [.. Enumerable.Range(0, parsnipStacks).Select(_ => ItemRegistry.Create("(O)24", 999)), .. ids.Select(id => ItemRegistry.Create(id))];
            // The shared chest starts with 10 each of wood, stone and coal, and has a Green sender
            // below it and a Yellow sender above.
            SObject shared = Put(farm, sharedTiles[0], "(BC)130", [.. new[] { "(O)388", "(O)390", "(O)382" }.Select(id => ItemRegistry.Create(id, 10))]);
            // 34 full parsnip stacks plus one wood and one coal fill all 36 slots of a chest.
            // Incoming items can only join the matching single stacks.
            Put(farm, sharedTiles[1], "(BC)130", Full(34, "(O)388", "(O)382"));
            // 35 full parsnip stacks plus one stone leave room for stone alone.
            Put(farm, sharedTiles[2], "(BC)130", Full(35, "(O)390"));
            foreach ((Vector2 tile, RelayDeviceRole role, RelayChannel channel, RelayDirection direction) in new[]
            {
                (sharedTiles[0] + Vector2.UnitY, RelayDeviceRole.Sender, RelayChannel.Green, RelayDirection.Up),
                (sharedTiles[0] - Vector2.UnitY, RelayDeviceRole.Sender, RelayChannel.Yellow, RelayDirection.Down),
                (sharedTiles[1] + Vector2.UnitY, RelayDeviceRole.Receiver, RelayChannel.Green, RelayDirection.Up),
                (sharedTiles[2] + Vector2.UnitY, RelayDeviceRole.Receiver, RelayChannel.Yellow, RelayDirection.Up),
            })
            {
                Put(farm, tile, Relay);
                Assert.True(Api.ConfigureRelayDevice(farm, tile, (int)role, (int)channel, (int)direction, Game1.player.UniqueMultiplayerID));
            }
            game.Tick(61);
            // Each of the three stacks in the shared chest ends at 0, split between the two
            // channels.
            Assert.Equal([0, 0, 0], new[] { "(O)388", "(O)390", "(O)382" }.Select(id => Count(shared, id)));
        }
        finally
        {
            // The finally block closes any menu, puts the player back, and clears every chest and
            // relay tile, including those above and below the shared chest.
            Game1.activeClickableMenu = null;
            (Game1.player.currentLocation, Game1.player.Tile) = (oldLocation, oldTile);
            Remove(farm, [.. chestTiles, .. relayTiles, .. sharedTiles, .. sharedTiles.Select(tile => tile + Vector2.UnitY), sharedTiles[0] - Vector2.UnitY]);
        }
    }

    [Fact]
    public void LogisticsCyclePausesTheOwnerWithMessagesUntilTheLoopIsBroken()
    {
        GameLocation farm = Farm;
        long host = Game1.player.UniqueMultiplayerID;
        Vector2 left = new(30, 20), right = new(34, 20);
        SObject leftChest = Put(farm, left, "(BC)130", ItemRegistry.Create("(O)388", 5)), rightChest = Put(farm, right, "(BC)130");
        // Left sends to right and right sends back to left on the same channel: a loop.
        var relays = new (Vector2 Tile, RelayDeviceRole Role, RelayDirection Direction)[]
        {
            (left + Vector2.UnitY, RelayDeviceRole.Sender, RelayDirection.Up), (right + Vector2.UnitY, RelayDeviceRole.Receiver, RelayDirection.Up),
            (right - Vector2.UnitY, RelayDeviceRole.Sender, RelayDirection.Down), (left - Vector2.UnitY, RelayDeviceRole.Receiver, RelayDirection.Down),
        };
        foreach (var relay in relays)
        {
            Put(farm, relay.Tile, Relay);
            // All four relays use Purple and belong to the host, so the pause message names the
            // host farmer.
            Api.ConfigureRelayDevice(farm, relay.Tile, (int)relay.Role, (int)RelayChannel.Purple, (int)relay.Direction, host);
        }
        // The farmhand is created now but only joins otherFarmers later, to test the message sent
        // on joining.
        var farmhand = new Farmer("Farmhand", 4242) { currentLocation = farm, Tile = new Vector2(32, 25) };
        Game1.hudMessages.Clear();
        try
        {
            // On the first pass the loop is found and the host's devices are disabled, so nothing
            // moves: the 5 wood stay in the left chest.
            game.Tick(61);
            Assert.Contains(Game1.hudMessages, message => message.message == "Logistics paused for Farmer: a route loops back on itself. Fix the Hopper, Router, or Relay layout.");
            Assert.True(Api.IsLogisticsDeviceDisabled(farm, relays[0].Tile));
            Assert.Equal(5, Count(leftChest, "(O)388"));

            // A farmhand who joins now is told about the pause.
            Game1.otherFarmers[farmhand.UniqueMultiplayerID] = farmhand;
            // The tick after the farmhand is added sends the safety message to that player, which
            // shows in that tick's log lines.
            Assert.Contains($"sent '{NetworkRelayManager.SafetyMessageType}' to player {farmhand.UniqueMultiplayerID}", Log(() => game.Tick()));

            // Removing the upper-left receiver breaks the loop. After another pass logistics is
            // restored and the wood crosses to the right chest.
            Remove(farm, relays[3].Tile);
            game.Tick(61);
            Assert.Contains(Game1.hudMessages, message => message.message == "Logistics restored for Farmer.");
            Assert.False(Api.IsLogisticsDeviceDisabled(farm, relays[0].Tile));
            Assert.Equal(5, Count(rightChest, "(O)388"));
        }
        finally
        {
            Game1.otherFarmers.Remove(farmhand.UniqueMultiplayerID);
            Remove(farm, [left, right, .. relays.Select(relay => relay.Tile)]);
            // One more tick runs after the tiles are cleared, before the next test starts.
            game.Tick();
        }
    }

    [Fact]
    public void RouterFacesTheReceiverItIsPlacedBesideAndRoutesByTheRulesSetInItsMenu()
    {
        GameLocation farm = Farm, oldLocation = Game1.player.currentLocation!;
        Vector2 oldTile = Game1.player.Tile, routerTile = new(24, 32), sourceTile = new(20, 30);
        // The receiver sits left of the router, with chests to its right and below it. The source
        // chest's sender relay sits just below that chest.
        Vector2 receiverTile = routerTile - Vector2.UnitX, rightTile = routerTile + Vector2.UnitX, downTile = routerTile + Vector2.UnitY;
        long host = Game1.player.UniqueMultiplayerID;
        SObject source = Put(farm, sourceTile, "(BC)130");
        SObject rightChest = Put(farm, rightTile, "(BC)130"), downChest = Put(farm, downTile, "(BC)130");
        Put(farm, sourceTile + Vector2.UnitY, Relay);
        Put(farm, receiverTile, Relay);
        Api.ConfigureRelayDevice(farm, sourceTile + Vector2.UnitY, (int)RelayDeviceRole.Sender, (int)RelayChannel.Yellow, (int)RelayDirection.Up, host);
        // The receiver faces Right, toward the router tile.
        Api.ConfigureRelayDevice(farm, receiverTile, (int)RelayDeviceRole.Receiver, (int)RelayChannel.Yellow, (int)RelayDirection.Right, host);
        Game1.player.currentLocation = farm;
        // The player stands two tiles below the router, close enough to place it and later to open
        // its menu.
        Game1.player.Tile = routerTile + new Vector2(0, 2);
        Game1.player.Items[0] = ItemRegistry.Create(Router);
        Game1.player.CurrentToolIndex = 0;
        Game1.hudMessages.Clear();
        try
        {
            // The router is placed with button 1, then one tick runs. Its input then matches the
            // adjacent receiver's side, Left, and its default output reads Right.
            Click(1, routerTile);
            game.Tick();
            SObject router = farm.objects[routerTile];
            Assert.Equal(RelayDirection.Left, ItemRouterContract.ReadInput(router.modData));
            Assert.Equal(RelayDirection.Right, ItemRouterContract.ReadDefaultOutput(router.modData));
            Assert.Contains(Game1.hudMessages, message => message.message == "Router input set to Left to match the adjacent receiver.");

            // The menu (1280×800 screen): output columns are Up, Right, Down (every side but the input Left).
            Click(2, routerTile);
            Assert.IsType<ItemRouterMenu>(Game1.activeClickableMenu);
            Click(1, x: 530, y: 335); // Categories tab, first row (Fish), first column: Up
            Assert.Equal(RelayDirection.Up, ItemRouterContract.ReadCategoryRules(router.modData)["fish"]);
            Click(1, x: 530, y: 335); // again: cleared
            Assert.Empty(ItemRouterContract.ReadCategoryRules(router.modData));
            Click(1, x: 876, y: 224); // Specific items tab
            Click(1, x: 700, y: 278); // search box
            // Each character goes to the TextBox that the search box click focused. A tick then
            // runs before the match is clicked.
            foreach (char c in "apple")
                TextBox.Focused!.RecieveTextInput(c);
            game.Tick();
            Click(1, x: 994, y: 335); // first match (Apple), third column: Down
            Assert.Equal(RelayDirection.Down, ItemRouterContract.ReadRules(router.modData)["(O)613"]);
            Click(1, x: 1042, y: 720); // Done
            Assert.Null(Game1.activeClickableMenu);

            ((Chest)source).addItem(ItemRegistry.Create("(O)613", 4));
            ((Chest)source).addItem(ItemRegistry.Create("(O)24", 3));
            // The 4 apples follow their item rule to Down. The 3 parsnips have no rule and take
            // the default Right.
            game.Tick(61);
            Assert.Equal((4, 0), (Count(downChest, "(O)613"), Count(downChest, "(O)24")));
            Assert.Equal((0, 3), (Count(rightChest, "(O)613"), Count(rightChest, "(O)24")));
        }
        finally
        {
            Game1.activeClickableMenu = null;
            Game1.player.Items[0] = null;
            (Game1.player.currentLocation, Game1.player.Tile) = (oldLocation, oldTile);
            Remove(farm, routerTile, sourceTile, sourceTile + Vector2.UnitY, receiverTile, rightTile, downTile);
        }
    }

    [Fact]
    public void PathwayRecipeComesWithTheFurnaceAndItsFloorsJoinAndFeedACellarGroup()
    {
        Farmer player = Game1.player;
        GameLocation cellar = Cellar, oldLocation = player.currentLocation!;
        Vector2 oldTile = player.Tile, kegTile = new(3, 6), chestTile = new(7, 6);
        Vector2[] floors = [new(4, 6), new(5, 6), new(6, 6)];
        // The Carpenter shop lists the pathway recipe at a price of 500, and the player doesn't
        // know it yet.
        Assert.Contains(DataLoader.Shops(Game1.content)["Carpenter"].Items, entry => entry.ItemId == PathwayItem && entry.IsRecipe && entry.Price == 500);
        Assert.False(player.craftingRecipes.ContainsKey("Fjord Pathway"));
        SObject keg = Put(cellar, kegTile, "(BC)12");
        SObject chest = Put(cellar, chestTile, "(BC)130", ItemRegistry.Create("(O)304", 2));
        player.currentLocation = cellar;
        player.Tile = new Vector2(5, 8);
        player.Items[0] = ItemRegistry.Create(PathwayItem, floors.Length);
        player.CurrentToolIndex = 0;
        player.craftingRecipes["Furnace"] = 0;
        try
        {
            // Three clicks lay three floors between the keg at x 3 and the chest at x 7, which
            // uses up the held stack of three.
            foreach (Vector2 tile in floors)
                Click(1, tile);
            Assert.Null(player.Items[0]);

            // The day ends: the new day teaches the pathway recipe to a farmer who knows the Furnace.
            int day = Game1.dayOfMonth;
            // At 2550, 420 ticks (seven seconds, one ten-minute step of game time) reach 2600 and
            // end the day.
            Game1.timeOfDay = 2550;
            game.Tick(420);
            Assert.Equal(day + 1, Game1.dayOfMonth);
            Assert.True(player.craftingRecipes.ContainsKey("Fjord Pathway"));

            // Through the joined floors the group fed one hops (304) from the chest into the keg,
            // which now holds pale ale (303).
            Assert.Equal("(O)303", keg.heldObject.Value?.QualifiedItemId);
            Assert.Equal(1, Count(chest, "(O)304"));
            // PushToPathway returns the amount delivered. All 7 wood dropped on the middle floor
            // reach the chest at the path's end.
            Assert.Equal(7, Api.PushToPathway(cellar, floors[1], ItemRegistry.Create("(O)388", 7), 10));
            Assert.Equal(7, Count(chest, "(O)388"));
        }
        finally
        {
            // Both recipes are removed so that later tests start without them.
            player.craftingRecipes.Remove("Furnace");
            player.craftingRecipes.Remove("Fjord Pathway");
            player.Items[0] = null;
            (player.currentLocation, player.Tile) = (oldLocation, oldTile);
            Remove(cellar, [kegTile, chestTile, .. floors]);
        }
    }

    [Fact]
    public void ContentReachesTheGameWithTheModsEdits()
    {
        var bigCraftables = DataLoader.BigCraftables(Game1.content);
        Assert.Equal("Mods/garnovex.WelraRix/RelayDevices", bigCraftables[NetworkRelayContract.ItemId].Texture);
        Assert.Equal("Mods/garnovex.WelraRix/Router", bigCraftables[ItemRouterContract.ItemId].Texture);
        // Only the single relay item exists, with no separate sender or receiver entries.
        Assert.DoesNotContain(bigCraftables.Keys, key => key.EndsWith("_Sender") || key.EndsWith("_Receiver"));
        Assert.Equal("Fjord Pathway", Game1.objectData["garnovex.WelraRix_Pathway"].Name);
        Assert.Equal("garnovex.WelraRix_Pathway", Game1.floorPathData["garnovex.WelraRix_PathwayFloor"].ItemId);
        var recipes = DataLoader.CraftingRecipes(Game1.content);
        // The first five slash fields of the router recipe are its ingredients, a "Home" field,
        // the output id, true for big craftable, and "default".
        Assert.Equal(["335 2 338 2 787 1", "Home", ItemRouterContract.ItemId, "true", "default"], recipes["Fjord Router"].Split('/')[..5]);
        Assert.StartsWith("378 1 380 1/Home/garnovex.WelraRix_Pathway/false/", recipes["Fjord Pathway"]);
        Assert.True(Game1.player.craftingRecipes.ContainsKey("Fjord Relay") && Game1.player.craftingRecipes.ContainsKey("Fjord Router"));

        var machines = Game1.content.Load<Dictionary<string, MachineData>>("Data/Machines");
        string[] tiers = ["Copper", "Iron", "Gold", "Iridium", "Prismatic"];
        int[] capacities = [10, 50, 100, 200, 400];
        // Each tier copies the vanilla keg's rule count, and every output carries a batch cap that
        // grows from 10 for Copper to 400 for Prismatic.
        for (int i = 0; i < tiers.Length; i++)
        {
            Assert.True(bigCraftables.ContainsKey("garnovex.WelraRix.Machines_Keg-" + tiers[i]));
            MachineData keg = machines["(BC)garnovex.WelraRix.Machines_Keg-" + tiers[i]];
            Assert.Equal(machines["(BC)12"].OutputRules.Count, keg.OutputRules.Count);
            Assert.All(keg.OutputRules.SelectMany(rule => rule.OutputItem), output => Assert.Equal(capacities[i].ToString(), output.CustomData!["selph.ExtraMachineConfig.RequiredCountMax"]));
        }
        // The tiers are copies: the vanilla keg's outputs stay without a batch size.
        Assert.All(machines["(BC)12"].OutputRules.SelectMany(rule => rule.OutputItem), output => Assert.False(output.CustomData?.ContainsKey("selph.ExtraMachineConfig.RequiredCountMax") ?? false));
    }

    [Fact]
    public void PublicApiReportsMachineStatesWorkbenchChestsAndRelays()
    {
        GameLocation cellar = Cellar;
        Vector2 bench = new(10, 4), busyKeg = new(12, 4), idleKeg = new(16, 8);
        SObject chestA = Put(cellar, bench + Vector2.UnitX, "(BC)130"), chestB = Put(cellar, bench + Vector2.UnitY, "(BC)130");
        Put(cellar, bench, "(BC)208");
        Put(cellar, busyKeg, "(BC)12").heldObject.Value = ItemRegistry.Create<SObject>("(O)348");
        // 600 minutes left keep the busy keg processing.
        cellar.objects[busyKeg].MinutesUntilReady = 600;
        Put(cellar, idleKeg, "(BC)12");
        try
        {
            game.Tick();
            IWelraRixApi api = Api;
            // Rectangle(11, 4, 6, 5) spans x 11 to 16 and y 4 to 8. It holds the kegs at (12, 4)
            // and (16, 8).
            IDictionary<Vector2, int> states = api.GetMachineStates(cellar, new Rectangle(11, 4, 6, 5));
            Assert.Equal(2, states.Count); // the workbench at x = 10 is outside the area
            Assert.Equal((int)MachineState.Processing, states[busyKeg]);
            Assert.Equal((int)MachineState.Empty, states[idleKeg]);

            // The chests right of and below the workbench form its network. The idle keg has no
            // chest beside it, so its network holds none.
            Assert.Equal(new[] { chestA, chestB }.ToHashSet(), api.GetChestsInNetwork(cellar, bench).ToHashSet<SObject>());
            Assert.Empty(api.GetChestsInNetwork(cellar, idleKeg));

            // An empty tile reports NOT_FOUND and cannot be configured.
            Assert.Equal("NOT_FOUND", api.GetRelayDevice(cellar, new Vector2(14, 6))["State"]);
            Assert.False(api.ConfigureRelayDevice(cellar, new Vector2(14, 6), 0, 8, 0, Game1.player.UniqueMultiplayerID));
        }
        finally
        {
            Remove(cellar, bench, bench + Vector2.UnitX, bench + Vector2.UnitY, busyKeg, idleKeg);
        }
    }

    [Fact]
    public void HostedModulesHaveTheirOwnPagesConfigFilesTranslationsAndIds()
    {
        string parentConfig = Path.Combine(game.ModsDir, "WelraRix", "config.json");
        string moduleConfig = Path.Combine(game.ModsDir, "WelraRix", "modules", "RotatableHoppers", "config.json");
        // The page listing from the bare gmcm command is captured through Log.
        string pages = Log(() => game.Loader.RunCommand("gmcm"));
        Assert.Contains("garnovex.WelraRix/RotatableHoppers", pages);
        Assert.Contains("garnovex.WelraRix/UpgradedKegs", pages);
        // UpgradedKegs' option names come from its own i18n folder.
        Assert.Contains("Copper keg recipe = ", Log(() => game.Loader.RunCommand("gmcm garnovex.WelraRix/UpgradedKegs")));
        try
        {
            // Changing a module option writes only that module's own config file, never the
            // parent's.
            game.Loader.RunCommand("gmcm garnovex.WelraRix/RotatableHoppers Show Direction Arrows false");
            Assert.False((bool)JObject.Parse(File.ReadAllText(moduleConfig))["ShowDirectionArrows"]!);
            Assert.False(File.Exists(parentConfig) && File.ReadAllText(parentConfig).Contains("ShowDirectionArrows"));
        }
        finally
        {
            // The option is set back to true so that later tests see the default.
            game.Loader.RunCommand("gmcm garnovex.WelraRix/RotatableHoppers Show Direction Arrows true");
        }
        // The registry that UpgradedKegs sees knows its sibling by RotatableHoppers' legacy ID.
        Assert.Equal("True", Api.Preflight("logistics")["RotatableHoppersLoaded"]);
    }

    [Fact]
    public void ConfigPageSettingsAreSavedAndTakeEffect()
    {
        string configFile = Path.Combine(game.ModsDir, "WelraRix", "config.json");
        GameLocation cellar = Cellar;
        Vector2 kegTile = new(14, 9);
        SObject keg = Put(cellar, kegTile, "(BC)12");
        Put(cellar, kegTile + Vector2.UnitX, "(BC)130", ItemRegistry.Create("(O)304", 2));
        try
        {
            // With automation disabled, 61 ticks pass and the keg stays empty.
            game.Loader.RunCommand("gmcm garnovex.WelraRix Enabled false");
            // The interval is changed to 30 before the file is read, so both saved values can be
            // checked.
            game.Loader.RunCommand("gmcm garnovex.WelraRix Automation interval 30");
            JObject saved = JObject.Parse(File.ReadAllText(configFile));
            Assert.Equal((false, 30), ((bool)saved["Enabled"]!, (int)saved["AutomationInterval"]!));
            game.Tick(61);
            Assert.Null(keg.heldObject.Value);

            // Once re-enabled, 30 ticks make one pass at the new interval, and the keg takes hops
            // from the chest.
            game.Loader.RunCommand("gmcm garnovex.WelraRix Enabled true");
            game.Tick(30);
            Assert.NotNull(keg.heldObject.Value);
        }
        finally
        {
            // reset restores the defaults. The interval of 60 is checked once cleanup is done.
            game.Loader.RunCommand("gmcm garnovex.WelraRix reset");
            Remove(cellar, kegTile, kegTile + Vector2.UnitX);
        }
        Assert.Equal(60, (int)JObject.Parse(File.ReadAllText(configFile))["AutomationInterval"]!);
    }

    [Fact]
    public void HostAppliesEditRequestsOnlyFromTheDevicesOwnerStandingNearby()
    {
        GameLocation farm = Farm;
        Vector2 relayTile = new(8, 44), routerTile = new(10, 44);
        // The owner stands directly below the relay, and the stranger one tile diagonally from it.
        var owner = new Farmer("Owner", 5151) { currentLocation = farm, Tile = relayTile + Vector2.UnitY };
        var stranger = new Farmer("Stranger", 5252) { currentLocation = farm, Tile = relayTile + new Vector2(1, 1) };
        SObject relay = Put(farm, relayTile, Relay), router = Put(farm, routerTile, Router);
        // Only the router's owner is set directly; the relay gets its owner from
        // ConfigureRelayDevice below.
        router.owner.Value = owner.UniqueMultiplayerID;
        Game1.otherFarmers[owner.UniqueMultiplayerID] = owner;
        Game1.otherFarmers[stranger.UniqueMultiplayerID] = stranger;
        try
        {
            game.Tick();
            Api.ConfigureRelayDevice(farm, relayTile, 0, (int)RelayChannel.Red, (int)RelayDirection.Down, owner.UniqueMultiplayerID);
            // A relay edit names its device by save id, location name, tile and the instance id
            // stored in the relay's mod data. Value 3 reads back as Green.
            object RelayEdit(int channel) => new { SaveId = Game1.uniqueIDForThisGame, Location = farm.NameOrUniqueName, Tile = relayTile, Instance = relay.modData["garnovex.WelraRix/RelayInstance"], Setting = RelaySetting.Channel, Value = channel };

            // The stranger is within reach but doesn't own the relay, so the channel stays Red.
            Send(stranger, NetworkRelayManager.EditRequestType, RelayEdit(5));
            Assert.Equal(RelayChannel.Red, NetworkRelayContract.ReadChannel(relay.modData));
            Send(owner, NetworkRelayManager.EditRequestType, RelayEdit(3));
            Assert.Equal(RelayChannel.Green, NetworkRelayContract.ReadChannel(relay.modData));

            // According to the assertions below, this request sets the router's "fruit" category
            // rule to Right.
            object routerEdit = new { SaveId = Game1.uniqueIDForThisGame, Location = farm.NameOrUniqueName, Tile = routerTile, Instance = router.modData["exampledev.WelraRix/RouterInstance"], Kind = 2, Value = (int)RelayDirection.Right, RuleId = "fruit" };
            Send(stranger, ItemRouterManager.EditRequestType, routerEdit);
            Assert.Empty(ItemRouterContract.ReadCategoryRules(router.modData));
            owner.Tile = routerTile + new Vector2(0, 4); // out of reach
            Send(owner, ItemRouterManager.EditRequestType, routerEdit);
            Assert.Empty(ItemRouterContract.ReadCategoryRules(router.modData));
            owner.Tile = routerTile + Vector2.UnitY;
            Send(owner, ItemRouterManager.EditRequestType, routerEdit);
            // The edit applies only once the owner is back beside the router.
            Assert.Equal(RelayDirection.Right, ItemRouterContract.ReadCategoryRules(router.modData)["fruit"]);
        }
        finally
        {
            Game1.otherFarmers.Remove(owner.UniqueMultiplayerID);
            Game1.otherFarmers.Remove(stranger.UniqueMultiplayerID);
            Remove(farm, relayTile, routerTile);
        }
    }

    /// <summary>Delivers a WelraRix message from another online farmer to the host's mods, as the loader does.</summary>
    private void Send(Farmer from, string type, object message)
    {
        // The loader keeps its event hub in a private field. Reflection fetches the
        // ModMessageReceived event from it and calls its Raise method with the arguments and a
        // null second parameter.
        object hub = typeof(ModLoader).GetField("Events", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game.Loader)!;
        object handlers = hub.GetType().GetField("ModMessageReceived")!.GetValue(hub)!;
        // The message is serialized to JSON with Json.NET and attributed to the sending farmer's
        // id under the parent mod's id.
        var args = new ModMessageReceivedEventArgs(type, "garnovex.WelraRix", from.UniqueMultiplayerID, JsonConvert.SerializeObject(message));
        handlers.GetType().GetMethod("Raise")!.Invoke(handlers, [args, null]);
    }
}
