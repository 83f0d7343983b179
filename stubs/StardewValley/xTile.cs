// Stands in for the game's xTile map types (Map, Layer, Tile and the viewport rectangle).
namespace xTile
{
    /// <summary>A location's tile map: named layers of equal size.</summary>
    public class Map
    {
        public Map(int width, int height)
        {
            foreach (string id in new[] { "Back", "Buildings", "Front" })
                this.Layers.Add(new Layer(id, width, height));
        }
        public List<Layer> Layers { get; } = new();
        public Layer? GetLayer(string id) => this.Layers.FirstOrDefault(l => l.Id == id);
    }

    public class Layer
    {
        public Layer(string id, int width, int height) { this.Id = id; this.Tiles = new TileArray(width, height); }
        public string Id { get; }
        public TileArray Tiles { get; }
        public int LayerWidth => this.Tiles.Width;
        public int LayerHeight => this.Tiles.Height;
    }

    /// <summary>One placed tile; Index picks the look (0 = plain).</summary>
    public class Tile
    {
        public Tile(int index = 0) => this.TileIndex = index;
        public int TileIndex { get; set; }
    }

    public class TileArray
    {
        private readonly Tile?[,] tiles;
        public TileArray(int width, int height) { this.tiles = new Tile?[width, height]; this.Width = width; this.Height = height; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>Null outside the layer or where no tile is placed.</summary>
        public Tile? this[int x, int y]
        {
            get => x >= 0 && y >= 0 && x < this.Width && y < this.Height ? this.tiles[x, y] : null;
            set { if (x >= 0 && y >= 0 && x < this.Width && y < this.Height) this.tiles[x, y] = value; }
        }
    }
}

namespace xTile.Dimensions
{
    /// <summary>The visible part of the world, in pixels.</summary>
    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { this.X = x; this.Y = y; this.Width = width; this.Height = height; }
        public int X, Y, Width, Height;
    }
}
