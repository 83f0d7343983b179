using Microsoft.Xna.Framework;
using StardewValley;

namespace Pathoschild.Stardew.Automate.Framework.Machines.Objects;

/// <summary>A workbench: it processes nothing, but joins a group so crafting there can reach the group's chests.</summary>
internal class WorkbenchMachine : IMachine
{
    public GameLocation Location { get; }
    public Rectangle TileArea { get; }
    public string MachineTypeID => "Workbench";

    public WorkbenchMachine(GameLocation location, Vector2 tile)
    {
        this.Location = location;
        this.TileArea = new Rectangle((int)tile.X, (int)tile.Y, 1, 1);
    }

    public MachineState GetState() => MachineState.Disabled;
    public ITrackedStack? GetOutput() => null;
    public bool SetInput(IStorage input) => false;
}
