/*
 * Applies a machine type's override to one machine. With no override, priority is 0 and the
 * machine is enabled. When disabled, it reports Disabled, no output and no input, without asking
 * the inner machine, so a group cycle neither empties nor fills it.
 */
using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate.Framework.Models;
using StardewValley;

namespace Pathoschild.Stardew.Automate.Framework.Machines;

/// <summary>A machine in a group, with its type's override applied (disabled machines stay idle).</summary>
internal class MachineWrapper : IMachine
{
    public IMachine Machine { get; }
    public ModConfigMachine? Config { get; }
    public int Priority => this.Config?.Priority ?? 0;
    public bool IsEnabled => this.Config?.Enabled ?? true;

    public GameLocation Location => this.Machine.Location;
    public Rectangle TileArea => this.Machine.TileArea;
    public string MachineTypeID => this.Machine.MachineTypeID;

    public MachineWrapper(IMachine machine, ModConfigMachine? config)
    {
        this.Machine = machine;
        this.Config = config;
    }

    public MachineState GetState() => this.IsEnabled ? this.Machine.GetState() : MachineState.Disabled;
    public ITrackedStack? GetOutput() => this.IsEnabled ? this.Machine.GetOutput() : null;
    /// <summary>
    /// The &amp;&amp; short-circuits, so a disabled machine never reads the storage.
    /// </summary>
    public bool SetInput(IStorage input) => this.IsEnabled && this.Machine.SetInput(input);
}
