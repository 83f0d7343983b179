// Stands in for the game's locations (GameLocation, Farm, FarmHouse, Cellar, Shed), Warp, Building and terrain features.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.Mods;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using xTile;

namespace StardewValley
{
    /// <summary>Things placed on tiles (objects or terrain features), keyed by tile.</summary>
    public class TileDictionary<T> : IEnumerable<KeyValuePair<Vector2, T>> where T : class
    {
        private readonly Dictionary<Vector2, T> items = new();
        private readonly Action<Vector2, T> onAdded;
        public TileDictionary(Action<Vector2, T> onAdded) => this.onAdded = onAdded;

        public T this[Vector2 tile]
        {
            get => this.items[tile];
            set { this.items[tile] = value; this.onAdded(tile, value); }
        }
        public int Count => this.items.Count;
        /// <summary>A snapshot, so the dictionary may change while it is read.</summary>
        public IEnumerable<KeyValuePair<Vector2, T>> Pairs => this.items.ToArray();
        public IEnumerable<Vector2> Keys => this.items.Keys.ToArray();
        public IEnumerable<T> Values => this.items.Values.ToArray();
        public bool TryGetValue(Vector2 tile, [MaybeNullWhen(false)] out T value) => this.items.TryGetValue(tile, out value);
        public T? GetValueOrDefault(Vector2 tile) => this.items.GetValueOrDefault(tile);
        public bool ContainsKey(Vector2 tile) => this.items.ContainsKey(tile);
        public bool Remove(Vector2 tile) => this.items.Remove(tile);
        public void Add(Vector2 tile, T value) => this[tile] = value;
        public IEnumerator<KeyValuePair<Vector2, T>> GetEnumerator() => this.Pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class GameLocation
    {
        public GameLocation(string name, Map map)
        {
            (this.Name, this.Map) = (name, map);
            this.objects = new((tile, obj) => (obj.Location, obj.TileLocation) = (this, tile));
            this.terrainFeatures = new((tile, feature) => (feature.Location, feature.Tile) = (this, tile));
        }

        public string Name { get; set; }
        public string? uniqueName { get; set; }
        public string NameOrUniqueName => this.uniqueName ?? this.Name;
        public bool IsOutdoors { get; set; }
        public Map Map { get; set; }
        public readonly TileDictionary<Object> objects;
        public TileDictionary<Object> Objects => this.objects;
        public readonly TileDictionary<TerrainFeature> terrainFeatures;
        public readonly List<Furniture> furniture = new();
        public readonly List<Building> buildings = new();
        public readonly List<Warp> warps = new();
        public ModDataDictionary modData { get; } = new();
        /// <summary>The building whose interior this is, if any.</summary>
        public Building? ParentBuilding { get; set; }

        public bool isTileOnMap(Vector2 tile) =>
            tile.X >= 0 && tile.Y >= 0 && tile.X < this.Map.Layers[0].LayerWidth && tile.Y < this.Map.Layers[0].LayerHeight;

        /// <summary>Floor on the Back layer and no wall on the Buildings layer.</summary>
        public bool isTilePassable(Vector2 tile) =>
            this.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null && this.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null;

        /// <summary>Passable, with no object or furniture on it.</summary>
        public bool isTileLocationOpen(Vector2 tile) =>
            this.isTilePassable(tile) && !this.objects.ContainsKey(tile)
            && !this.furniture.Any(f => f.GetBoundingBox().Contains((int)tile.X * 64 + 32, (int)tile.Y * 64 + 32));

        public virtual Point? GetFridgePosition() => null;
        public virtual Chest? GetFridge(bool onlyUnlocked = true) => null;

        /// <summary>A room: floor everywhere, walls on the edges (the top wall two tiles tall), a door gap at (doorX, bottom).</summary>
        internal static Map MakeRoom(int width, int height, int doorX)
        {
            Map map = new(width, height);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    map.Layers[0].Tiles[x, y] = new xTile.Tile();
                    if ((x == 0 || y < 2 || x == width - 1 || y == height - 1) && !(x == doorX && y == height - 1))
                        map.Layers[1].Tiles[x, y] = new xTile.Tile(1);
                }
            return map;
        }
    }

    public class Farm : GameLocation
    {
        /// <summary>
        /// The game loads the farm from a map asset; here the map is built in code at a fixed 80 by
        /// 65 size.
        /// </summary>
        public Farm() : base("Farm", new Map(80, 65)) => this.IsOutdoors = true;
    }

    public class Warp
    {
        public Warp(int x, int y, string targetName, int targetX, int targetY) => (this.X, this.Y, this.TargetName, this.TargetX, this.TargetY) = (x, y, targetName, targetX, targetY);
        public int X { get; }
        public int Y { get; }
        public string TargetName { get; }
        public int TargetX { get; }
        public int TargetY { get; }
    }
}

namespace StardewValley.Locations
{
    public class FarmHouse : GameLocation
    {
        private static readonly Point[] Sizes = { new(12, 10), new(18, 12), new(24, 14), new(30, 18) };
        public Farmer owner;
        public Point fridgePosition;
        public readonly NetRef<Chest> fridge = new(new Chest(true, Vector2.Zero, "130"));

        public FarmHouse(Farmer owner) : base("FarmHouse", new Map(1, 1))
        {
            this.owner = owner;
            this.fridge.Value!.fridge.Value = true;
            this.fridge.Value.Name = "Fridge";
            this.setMapForUpgradeLevel(owner.HouseUpgradeLevel);
        }

        /// <summary>Each level is a bigger room with the same origin: door (and farm warp) bottom left, fridge in the top wall, cellar stairs at level 3.</summary>
        public void setMapForUpgradeLevel(int level)
        {
            // The game loads a map asset for each upgrade level; here each level is a room
            // generated from Sizes, and any level above 3 reuses the level-3 size.
            Point size = Sizes[Math.Clamp(level, 0, 3)];
            this.Map = MakeRoom(size.X, size.Y, 3);
            this.fridgePosition = new Point(size.X - 4, 1);
            this.warps.Clear();
            this.warps.Add(new Warp(3, size.Y - 1, "Farm", Game1.FarmHouseDoor.X, Game1.FarmHouseDoor.Y + 1));
            if (level >= 3)
            {
                this.Map.Layers[1].Tiles[size.X - 2, size.Y - 1] = null;
                this.warps.Add(new Warp(size.X - 2, size.Y - 1, this.GetCellarName(), 3, 2));
            }
        }

        /// <summary>The rooms grow from the same origin, so objects keep their tiles.</summary>
        public void moveObjectsForHouseUpgrade(int whichUpgrade) { }

        public Point getEntryLocation() => new(3, this.Map.Layers[0].LayerHeight - 2);
        public Point getKitchenStandingSpot() => new(this.fridgePosition.X, this.fridgePosition.Y + 1);
        /// <summary>
        /// This stub always returns "Cellar"; the game gives each farmhand's house its own numbered
        /// cellar.
        /// </summary>
        public string GetCellarName() => "Cellar";
        public override Point? GetFridgePosition() => this.fridgePosition;
        public override Chest? GetFridge(bool onlyUnlocked = true) => this.fridge.Value;
    }

    public class Cellar : GameLocation
    {
        public Cellar(string name) : base(name, MakeRoom(20, 12, 3)) { }
    }

    /// <summary>A shed's interior.</summary>
    public class Shed : GameLocation
    {
        public Shed(string name) : base(name, MakeRoom(13, 12, 6)) { }
    }
}

namespace StardewValley.Buildings
{
    /// <summary>A farm building; sheds have an interior.</summary>
    public class Building
    {
        public Building(string type, int x, int y, int width, int height)
        {
            this.buildingType.Value = type;
            (this.tileX.Value, this.tileY.Value, this.tilesWide.Value, this.tilesHigh.Value) = (x, y, width, height);
        }
        public readonly NetString buildingType = new();
        public readonly NetInt tileX = new(), tileY = new(), tilesWide = new(), tilesHigh = new();
        public readonly NetRef<GameLocation> indoors = new();
        public GameLocation? GetIndoors() => this.indoors.Value;
    }
}

namespace StardewValley.TerrainFeatures
{
    public abstract class TerrainFeature
    {
        public ModDataDictionary modData { get; } = new();
        public GameLocation? Location { get; set; }
        public Vector2 Tile { get; set; }
    }

    /// <summary>A floor or path laid from Data/FloorsAndPaths.</summary>
    public class Flooring : TerrainFeature
    {
        public readonly NetString whichFloor = new();
        public Flooring(string floorId) => this.whichFloor.Value = floorId;
        public FloorPathData? GetData() => Game1.floorPathData.TryGetValue(this.whichFloor.Value ?? "", out var data) ? data : null;
    }
}
