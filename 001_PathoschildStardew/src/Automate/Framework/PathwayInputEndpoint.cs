using Microsoft.Xna.Framework;
using StardewValley;
using System.Collections.Generic;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>Represents a virtual automatable endpoint for items pushed into a pathway.</summary>
internal sealed class PathwayInputEndpoint : IAutomatable {
    /// <summary>
    /// Held rather than copied, so destinations and pushes always reflect the group's current input
    /// containers.
    /// </summary>
    private readonly IMachineGroup Group;

    /// <inheritdoc />
    public GameLocation Location { get; }

    /// <inheritdoc />
    public Rectangle TileArea { get; }

    /// <inheritdoc />
    public IReadOnlyList<IContainer> Destinations => this.Group.GetInputContainers();

    /// <inheritdoc />
    public bool CanReceive => this.Destinations.Count > 0;

    /// <summary>Construct an instance.</summary>
    /// <param name="location">The location containing the pathway.</param>
    /// <param name="tile">The pathway tile position.</param>
    /// <param name="group">The machine group which will process received stacks.</param>
    public PathwayInputEndpoint(GameLocation location, Vector2 tile, IMachineGroup group) {
        this.Location = location;
        // A pathway endpoint covers exactly one tile; the float tile position is truncated, e.g.
        // (3.0, 7.0) becomes a 1x1 area at (3, 7).
        this.TileArea = new((int)tile.X, (int)tile.Y, 1, 1);
        this.Group = group;
    }

    /// <inheritdoc />
    public bool TryPush(ITrackedStack item) {
        // Acceptance is left entirely to the group, so this can return false even when CanReceive
        // was true.
        return this.Group.TryPush(item);
    }
}
