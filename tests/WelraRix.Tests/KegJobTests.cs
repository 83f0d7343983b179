using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.GameData.Machines;
using StardewValley.Menus;
using StardewValley.Objects;
using Xunit;

namespace WelraRix.Tests;

/// <summary>Upgraded Kegs as a player meets them: kegs on farm tiles x ≥ 40, y &lt; 60, the config page and its tokens.</summary>
[Collection("game")]
public class KegJobTests(GameFixture game) : IDisposable
{
    private const string Page = "gmcm garnovex.WelraRix/UpgradedKegs ";
    private const string Copper = "(BC)garnovex.WelraRix.Machines_Keg-Copper";
    private readonly List<Vector2> placed = new();
    private readonly (GameLocation? Location, Vector2 Tile, int Tool) player = (Game1.player.currentLocation, Game1.player.Tile, Game1.player.CurrentToolIndex);
    private readonly int slot = Game1.player.Items.IndexOf(null!);

    /// <summary>Takes the kegs away, empties the used backpack slot, puts the player back and rebuilds the machine data.</summary>
    public void Dispose()
    {
        foreach (Vector2 tile in this.placed)
            Game1.getFarm().objects.Remove(tile);
        Game1.player.Items[this.slot] = null!;
        (Game1.player.currentLocation, Game1.player.Tile, Game1.player.CurrentToolIndex) = this.player;
        Game1.InvalidateAsset("Data/Machines");
    }

    private static Dictionary<string, MachineData> Machines => Game1.content.Load<Dictionary<string, MachineData>>("Data/Machines");

    /// <summary>Custom data on a keg's output for a rule, as a content pack would set it.</summary>
    private static Dictionary<string, string> OutputData(string keg, string rule)
        => Machines[keg].OutputRules.Single(r => r.Id == rule).OutputItem[0].CustomData!;

    /// <summary>Places a keg and drops the held stack in it the player's way (the action button on it).</summary>
    private StardewValley.Object DropIn(string keg, float x, Item held)
    {
        Vector2 tile = new(x, 58);
        var machine = (StardewValley.Object)ItemRegistry.Create(keg);
        Game1.getFarm().objects[tile] = machine;
        this.placed.Add(tile);
        (Game1.player.currentLocation, Game1.player.Tile) = (Game1.getFarm(), tile + new Vector2(0, -1));
        Game1.player.Items[this.slot] = held;
        Game1.player.CurrentToolIndex = this.slot;
        Game1.HandleInput(new GameInput(null, 2, Vector2.Zero, tile));
        return machine;
    }

    [Fact]
    public void UpgradedKegTakesABatchAndKeepsTheInputsDyeColour()
    {
        OutputData(Copper, "Default_Wheat")["selph.ExtraMachineConfig.CopyColor"] = "true";
        Item wheat = ItemRegistry.Create("(O)262", 15);

        var copper = this.DropIn(Copper, 44, wheat);
        var beer = Assert.IsType<ColoredObject>(copper.heldObject.Value);
        Assert.Equal(("(O)346", 10, TailoringMenu.GetDyeColor(wheat)), (beer.QualifiedItemId, beer.Stack, (Color?)beer.color.Value));
        Assert.Equal(5, wheat.Stack);

        // A plain keg keeps the game's own count.
        var plain = this.DropIn("(BC)12", 46, wheat);
        Assert.Equal(1, plain.heldObject.Value?.Stack);
        Assert.Equal(4, wheat.Stack);
    }

    [Fact]
    public void BatchRoundsDownToTheDivisorButNeverBelowTheGamesCount()
    {
        OutputData(Copper, "Default_Wheat")["selph.ExtraMachineConfig.RequiredCountDivisibleBy"] = "4";
        OutputData(Copper, "Default_CoffeeBean")["selph.ExtraMachineConfig.RequiredCountMax"] = "3";
        Item wheat = ItemRegistry.Create("(O)262", 15), beans = ItemRegistry.Create("(O)433", 9);
        int logged = game.Log.Count;

        Assert.Equal(8, this.DropIn(Copper, 44, wheat).heldObject.Value?.Stack);
        Assert.Equal(7, wheat.Stack);
        wheat.Stack = 3;
        Assert.Equal(1, this.DropIn(Copper, 45, wheat).heldObject.Value?.Stack);
        Assert.Equal(2, wheat.Stack);
        // A maximum below the rule's own count of 5 is ignored with a warning.
        Assert.Equal(1, this.DropIn(Copper, 46, beans).heldObject.Value?.Stack);
        Assert.Equal(4, beans.Stack);
        Assert.Contains(game.LogSince(logged), line => line.Contains("batch maximum 3 is smaller than required input 5"));
    }

    [Fact]
    public void ProcessingSpeedSettingShortensUpgradedKegTimes()
    {
        game.Loader.RunCommand(Page + "Increase processing speed true");
        try
        {
            Assert.Contains("\"IncreaseProcessingSpeed\": true", File.ReadAllText(Path.Combine(game.ModsDir, "WelraRix", "modules", "UpgradedKegs", "config.json")));
            // Copper: 1750 minutes less 10 %; the plain keg and the (disabled) prismatic tier keep theirs.
            Assert.Equal(1575, this.DropIn(Copper, 44, ItemRegistry.Create("(O)262")).MinutesUntilReady);
            Assert.Equal(1750, this.DropIn("(BC)12", 45, ItemRegistry.Create("(O)262")).MinutesUntilReady);
            Assert.Equal(1750, Machines["(BC)garnovex.WelraRix.Machines_Keg-Prismatic"].OutputRules.Single(r => r.Id == "Default_Wheat").MinutesUntilReady);
        }
        finally
        {
            game.Loader.RunCommand(Page + "Increase processing speed false");
        }
        Assert.Equal(1750, this.DropIn(Copper, 46, ItemRegistry.Create("(O)262")).MinutesUntilReady);
    }

    [Fact]
    public void ContentPatcherTokenShowsConfigValuesByExactName()
    {
        int logged = game.Log.Count;
        game.Loader.RunCommand("patch parse <{{garnovex.WelraRix/ConfigValue:CopperKegIncrease}}|{{garnovex.WelraRix/ConfigValue:PurchaseKegs}}|{{garnovex.WelraRix/ConfigValue:purchasekegs}}|{{garnovex.WelraRix/ConfigValue}}>");
        string line = Assert.Single(game.LogSince(logged));
        Assert.EndsWith("<10|False||[garnovex.WelraRix/ConfigValue: it requires an input]>", line);
    }
}
