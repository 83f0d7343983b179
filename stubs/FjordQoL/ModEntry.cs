// Stand-in for the Fjord QoL mod (garnovex.FjordQoL): gives every player the 48-slot backpack that the
// logistics self-test suite asks for.
using StardewModdingAPI;
using StardewValley;

namespace FjordQoL;

public sealed class ModEntry : Mod
{
    public const int BackpackSlots = 48;

    public override void Entry(IModHelper helper)
    {
        helper.Events.GameLoop.SaveLoaded += (_, _) => GrowBackpacks();
        helper.Events.GameLoop.DayStarted += (_, _) => GrowBackpacks();
    }

    /// <summary>Raises each online farmer's backpack limit to 48 and adds the empty slots.</summary>
    public static void GrowBackpacks()
    {
        foreach (Farmer who in Game1.getOnlineFarmers())
        {
            if (who.MaxItems < BackpackSlots)
                who.MaxItems = BackpackSlots;
            while (who.Items.Count < who.MaxItems)
                who.Items.Add(null);
        }
    }
}
