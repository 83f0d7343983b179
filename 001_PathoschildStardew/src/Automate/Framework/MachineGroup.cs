using DalroVel.Automation;
using Microsoft.Xna.Framework;
using Pathoschild.Stardew.Automate.Framework.Machines;
using Pathoschild.Stardew.Automate.Framework.Machines.Objects;
using Pathoschild.Stardew.Automate.Framework.Storage;
using StardewValley;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Machines and chests in one location, touching on a side or joined by pathway tiles.</summary>
internal class MachineGroup : IMachineGroup
{
    private static readonly IReadOnlySet<Vector2> NoTiles = new HashSet<Vector2>();
    private readonly MachineWrapper[] Wrappers;
    private readonly IReadOnlySet<Vector2> Tiles;

    public string LocationKey { get; }
    /// <summary>Machines, highest priority first.</summary>
    public IMachine[] Machines { get; }
    public IContainer[] Containers { get; }
    /// <summary>The group's Fjord Pathway tiles, where pushes enter the group.</summary>
    public IReadOnlySet<Vector2> PathwayTiles { get; }

    public MachineGroup(string locationKey, IEnumerable<MachineWrapper> machines, IEnumerable<IContainer> containers, IEnumerable<Vector2> pathwayTiles, IEnumerable<Vector2> tiles)
    {
        this.LocationKey = locationKey;
        this.Wrappers = machines.OrderByDescending(machine => machine.Priority).ToArray();
        this.Machines = this.Wrappers.ToArray<IMachine>();
        this.Containers = containers.ToArray();
        this.PathwayTiles = pathwayTiles.ToHashSet();
        this.Tiles = tiles.ToHashSet();
    }

    public IReadOnlySet<Vector2> GetTiles(string locationKey)
        => locationKey == this.LocationKey ? this.Tiles : NoTiles;

    public IReadOnlyList<IContainer> GetInputContainers()
        => this.Containers.Where(container => !container.IsLocked && NetworkRelayContract.IsInputEnabled(container.ModData)).ToArray();

    public bool TryPush(ITrackedStack stack)
    {
        int before = stack.Count;
        foreach (IContainer container in this.GetInputContainers())
        {
            if (stack.Count <= 0)
                break;
            container.Store(stack);
        }
        return stack.Count < before;
    }

    public void Automate()
    {
        // Finished machines first, so they can be refilled in the same cycle.
        foreach (MachineWrapper machine in this.Wrappers)
        {
            if (machine.GetState() == MachineState.Done && machine.GetOutput() is { } output)
                this.TryPush(output);
        }

        // Then empty machines take input from the chests, one stack at a time, until none loads.
        ChestContainer[] sources = this.Containers.OfType<ChestContainer>()
            .Where(chest => !chest.IsLocked && NetworkRelayContract.IsOutputEnabled(chest.ModData))
            .ToArray();
        var loaded = new HashSet<MachineWrapper>();
        bool progress = true;
        while (progress)
        {
            progress = false;
            foreach (ChestContainer chest in sources)
            {
                foreach (Item? item in chest.Items.ToArray())
                {
                    if (item is { Stack: > 0 } && this.TryLoad(item, chest, loaded))
                        progress = true;
                }
            }
        }
    }

    /// <summary>
    /// Load one empty machine with the item, chosen by the batch plan: of the machines that take it,
    /// the one with the smallest capacity that holds the whole stack; if none does, the largest
    /// (it takes its capacity and the rest is placed on the next pass). Ties go by priority.
    /// </summary>
    private bool TryLoad(Item item, ChestContainer chest, HashSet<MachineWrapper> loaded)
    {
        var candidates = this.Wrappers
            .Where(machine => !loaded.Contains(machine) && machine.GetState() == MachineState.Empty && machine.Machine is GenericObjectMachine generic && generic.Accepts(item))
            .Select(machine => (Machine: machine, Plan: new KegBatchPlan(item.QualifiedItemId, item.Stack, ((GenericObjectMachine)machine.Machine).BatchCapacity)))
            .OrderBy(entry => entry.Plan.Capacity >= entry.Plan.AvailableCount ? entry.Plan.Capacity : int.MaxValue - entry.Plan.Capacity)
            .ToArray();
        foreach ((MachineWrapper machine, _) in candidates)
        {
            if (((GenericObjectMachine)machine.Machine).TryLoad(item, chest.Items))
            {
                loaded.Add(machine);
                return true;
            }
        }
        return false;
    }
}
