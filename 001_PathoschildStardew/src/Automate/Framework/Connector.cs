using Microsoft.Xna.Framework;
using StardewValley;

namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>A Fjord Pathway floor tile: it joins the machines and chests around it into one group.</summary>
internal sealed class Connector : IAutomatable
{
    public GameLocation Location { get; }
    public Rectangle TileArea { get; }

    public Connector(GameLocation location, Vector2 tile)
    {
        this.Location = location;
        this.TileArea = new Rectangle((int)tile.X, (int)tile.Y, 1, 1);
    }
}
