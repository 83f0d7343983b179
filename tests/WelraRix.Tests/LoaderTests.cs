/*
 * Checks two things the loader gives the hosted mods, run against the shared game fixture: the
 * generated I18n translation accessors, read through the private static Translations field via
 * reflection, and the deferred set-up of a placed relay. The relay stays unconfigured until the
 * fixture advances one tick.
 */
using DalroVel.Automation;
using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate;
using StardewValley;
using Xunit;

namespace WelraRix.Tests;

/// <summary>What the loader gives the mods: translations, placement events on the next tick.</summary>
[Collection("game")]
public class LoaderTests(GameFixture game)
{
    [Fact]
    public void TranslationsResolveWithAVisiblePlaceholderForMissingKeys()
    {
        Assert.Equal("Enabled", I18n.Config_Enabled_Name());
        // The helper is private and static, so reflection is the only way to reach it. Asking it
        // for an unknown key must give back text that contains the key itself.
        var helper = (StardewModdingAPI.ITranslationHelper)typeof(I18n).GetField("Translations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        string missing = helper.Get("no.such.key");
        Assert.Contains("no.such.key", missing);
    }

    [Fact]
    public void PlacedRelayGetsItsDefaultsOnTheNextTick()
    {
        GameLocation farm = Game1.getFarm();
        Vector2 tile = new(70, 62);
        Game1.player.currentLocation = farm;
        Game1.player.Tile = tile + new Vector2(1, 0);
        Item relay = ItemRegistry.Create("(BC)" + NetworkRelayContract.ItemId);
        Game1.player.Items[0] = relay;
        Game1.player.CurrentToolIndex = 0;

        // Button 1, with the relay held on a tile next to the player, places it. Right after
        // placement its mod data is not configured yet.
        Game1.HandleInput(new GameInput(null, 1, Vector2.Zero, tile));
        StardewValley.Object placed = farm.objects[tile];
        Assert.False(NetworkRelayContract.IsConfigured(placed.modData));

        // One tick later the defaults are written: the Red channel and the placing player as
        // owner.
        game.Tick();
        Assert.True(NetworkRelayContract.IsConfigured(placed.modData));
        Assert.Equal(RelayChannel.Red, NetworkRelayContract.ReadChannel(placed.modData));
        Assert.Equal(Game1.player.UniqueMultiplayerID, NetworkRelayContract.ReadOwnerId(placed.modData));
    }
}
