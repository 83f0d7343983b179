// Stands in for the game's Game1 (StardewValley): world state, the new save, the clock, the window, drawing and input.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Buildings;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.GameData.Objects;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley;

public class Game1 : Game
{
    public const int tileSize = 64;
    public static GraphicsDeviceManager? graphics;
    /// <summary>The window's graphics device, or null when running headless.</summary>
    public static GraphicsDevice? Device => graphics?.GraphicsDevice;
    private static Game1? instance;
    private SpriteBatch spriteBatch = null!;

    // ---- world state ----
    public static Farmer player = null!;
    /// <summary>
    /// In the game this is the host farmer, which is not the local player on a farmhand, but this
    /// stub always returns the local player.
    /// </summary>
    public static Farmer MasterPlayer => player;
    /// <summary>Other online farmers, by ID.</summary>
    public static Dictionary<long, Farmer> otherFarmers = new();
    public static GameLocation currentLocation { get => player?.currentLocation!; set => player.currentLocation = value; }
    public static List<GameLocation> locations = new();
    public static bool paused;
    public static int timeOfDay = 600, dayOfMonth = 1;
    public static ulong uniqueIDForThisGame;
    /// <summary>Update ticks since the program started.</summary>
    public static ulong ticks;
    private static int clockTicks;
    private static object? recipesTaught;
    internal static readonly Point FarmHouseDoor = new(64, 15);

    private static IClickableMenu? menu;
    public static IClickableMenu? activeClickableMenu
    {
        get => menu;
        set
        {
            IClickableMenu? old = menu;
            menu = value;
            if (old != value)
                GameHooks.MenuChanged?.Invoke(old, value);
        }
    }

    // ---- content ----
    public static readonly LocalizedContentManager content = new();
    public static IDictionary<string, ObjectData> objectData => DataLoader.Objects(content);
    public static IDictionary<string, BigCraftableData> bigCraftableData => DataLoader.BigCraftables(content);
    public static IDictionary<string, FloorPathData> floorPathData => DataLoader.FloorsAndPaths(content);
    public static Options options = new();
    /// <summary>
    /// Both are fixed at 1280×800 in this stub, and the window is sized to match, whereas the game
    /// resizes them with its window.
    /// </summary>
    public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 800), viewport = new(0, 0, 1280, 800);
    public static Texture2D fadeToBlackRect = null!, staminaRect = null!, menuTexture = null!, mouseCursors = null!;
    public static SpriteFont smallFont = null!, dialogueFont = null!, tinyFont = null!;
    public static Color textColor = new(34, 17, 34), textShadowDarkerColor = new(221, 148, 84);
    public static readonly List<HUDMessage> hudMessages = new();

    /// <summary>Drops a cached asset; the next load rebuilds it through <see cref="GameHooks.AssetRequested"/>.</summary>
    public static bool InvalidateAsset(string name) => content.Invalidate(name);

    // ---- the new save ----

    /// <summary>Builds a new save: the host farmer, farm (with a shed), farmhouse and cellar, at 6:00 on day 1.</summary>
    public static void CreateNewSave()
    {
        Random random = new();
        uniqueIDForThisGame = (ulong)random.NextInt64(1, long.MaxValue);
        player = new Farmer("Farmer", random.NextInt64(1, long.MaxValue));
        otherFarmers.Clear();
        (timeOfDay, dayOfMonth, clockTicks, menu, recipesTaught) = (600, 1, 0, null, null);

        Farm farm = new();
        for (int x = 0; x < 80; x++)
            for (int y = 0; y < 65; y++)
                farm.Map.Layers[0].Tiles[x, y] = new xTile.Tile(2);
        FarmHouse house = new(player);
        Cellar cellar = new(house.GetCellarName());
        cellar.warps.Add(new Warp(3, 11, house.Name, 28, 16));
        AddBuildingFootprint(farm, FarmHouseDoor.X - 4, FarmHouseDoor.Y - 5, 9, 6, FarmHouseDoor.X);
        farm.warps.Add(new Warp(FarmHouseDoor.X, FarmHouseDoor.Y, house.Name, 3, house.Map.Layers[0].LayerHeight - 2));

        Shed shed = new("Shed") { uniqueName = "Shed1" };
        Building building = new("Shed", 50, 20, 7, 3);
        building.indoors.Value = shed;
        shed.ParentBuilding = building;
        farm.buildings.Add(building);
        AddBuildingFootprint(farm, 50, 20, 7, 3, 53);
        farm.warps.Add(new Warp(53, 22, shed.NameOrUniqueName, 6, 10));
        shed.warps.Add(new Warp(6, 11, farm.Name, 53, 23));

        locations = new List<GameLocation> { farm, house, cellar };
        player.currentLocation = house;
        player.Tile = house.getEntryLocation().ToVector2();
        LearnDefaultRecipes(force: true);
    }

    private static void AddBuildingFootprint(GameLocation location, int x, int y, int width, int height, int doorX)
    {
        for (int dx = 0; dx < width; dx++)
            for (int dy = 0; dy < height; dy++)
                if (!(x + dx == doorX && dy == height - 1))
                    location.Map.Layers[1].Tiles[x + dx, y + dy] = new xTile.Tile(1);
    }

    /// <summary>Every farmer learns the crafting recipes whose unlock condition is "default" (again whenever the recipe data is rebuilt).</summary>
    internal static void LearnDefaultRecipes(bool force = false)
    {
        Dictionary<string, string> recipes = DataLoader.CraftingRecipes(content);
        if (!force && ReferenceEquals(recipes, recipesTaught))
            return;
        recipesTaught = recipes;
        foreach (var (name, data) in recipes)
            if (data.Split('/') is { Length: > 4 } fields && fields[4] == "default")
                foreach (Farmer farmer in getOnlineFarmers())
                    farmer.craftingRecipes.TryAdd(name, 0);
    }

    // ---- world access ----

    public static IEnumerable<Farmer> getOnlineFarmers() => otherFarmers.Values.Prepend(player).Where(f => f is not null);
    public static Farm getFarm() => locations.OfType<Farm>().First();
    /// <summary>Every location, with building interiors.</summary>
    /// <summary>Every location with the building interiors in it (the loader watches them all for changes).</summary>
    public static IEnumerable<GameLocation> AllLocations() =>
        locations.SelectMany(l => l.buildings.Select(b => b.indoors.Value).Where(i => i is not null).Prepend(l))!;
    public static GameLocation? getLocationFromName(string name) =>
        AllLocations().FirstOrDefault(l => string.Equals(l.NameOrUniqueName, name, StringComparison.OrdinalIgnoreCase))
        ?? AllLocations().FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    public static bool shouldTimePass() => !paused && activeClickableMenu is null;
    public static Vector2 GlobalToLocal(xTile.Dimensions.Rectangle viewport, Vector2 globalPosition) => new(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y);
    /// <summary>
    /// The ui_scale argument is ignored and the raw window position is returned, or 0 before a
    /// Game1 exists; the game adjusts the position for its zoom and UI scale.
    /// </summary>
    public static int getMouseX(bool ui_scale = true) => instance is null ? 0 : Mouse.GetState().X;
    public static int getMouseY(bool ui_scale = true) => instance is null ? 0 : Mouse.GetState().Y;

    // ---- messages ----

    public static bool playSound(string cueName)
    {
        // This stub only logs the cue name and plays no audio, unlike the game, which plays the
        // named sound cue.
        Console.WriteLine($"[game] sound: {cueName}");
        return true;
    }

    public static void addHUDMessage(HUDMessage message)
    {
        Console.WriteLine($"[game] HUD message: {message.message}");
        hudMessages.Add(message);
    }

    public static void showRedMessage(string message)
    {
        Console.WriteLine($"[game] red message: {message}");
        hudMessages.Add(new HUDMessage(message, HUDMessage.error_type));
    }

    public static void showTextEntry(TextBox textBox) => textBox.Selected = true;

    // ---- the clock ----

    /// <summary>One game-logic tick (1/60 s): while no menu is open, every 7 seconds the clock moves 10 minutes.</summary>
    public static void TickWorld()
    {
        ticks++;
        if (player is null)
            return;
        LearnDefaultRecipes();
        hudMessages.RemoveAll(m => (m.timeLeft -= 1000f / 60) <= 0);
        if (!shouldTimePass() || ++clockTicks < 420)
            return;
        clockTicks = 0;
        timeOfDay += 10;
        if (timeOfDay % 100 >= 60)
            timeOfDay += 40;
        foreach (Object obj in AllLocations().ToList().SelectMany(l => l.objects.Values))
            obj.minutesElapsed(10);
        // Reaching 2:00 am runs NewDay at once, and the farmer stays where they were; unlike the
        // game, the farmer does not pass out or go home, and nothing is saved.
        if (timeOfDay >= 2600)
            NewDay();
    }

    /// <summary>The day ends: every object's DayUpdate, then 6:00 on the next day.</summary>
    private static void NewDay()
    {
        foreach (Object obj in AllLocations().ToList().SelectMany(l => l.objects.Values))
            obj.DayUpdate();
        dayOfMonth++;
        timeOfDay = 600;
        LearnDefaultRecipes(force: true);
        Console.WriteLine($"[game] day {dayOfMonth} starts");
        GameHooks.DayStarted?.Invoke();
    }

    // ---- the window ----

    public Game1()
    {
        instance = this;
        graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = uiViewport.Width, PreferredBackBufferHeight = uiViewport.Height };
        this.IsMouseVisible = true;
        this.Window.Title = "Stardew Valley (stand-in)";
    }

    protected override void Initialize()
    {
        base.Initialize();
        if (player is null)
            CreateNewSave();
        GameHooks.Initialized?.Invoke();
    }

    protected override void LoadContent()
    {
        GraphicsDevice device = this.GraphicsDevice;
        this.spriteBatch = new SpriteBatch(device);
        // The game loads its textures and fonts from content, but here every texture is a
        // solid-colour square and all three fonts share one loaded font.
        staminaRect = fadeToBlackRect = Sprites.Solid(device, 1, 1, Color.White);
        menuTexture = Sprites.Solid(device, 64, 64, new Color(250, 215, 160));
        mouseCursors = Sprites.Solid(device, 64, 64, new Color(240, 220, 180));
        smallFont = dialogueFont = tinyFont = Sprites.LoadFont(device);
        this.Window.TextInput += (_, e) => TextBox.Focused?.RecieveTextInput(e.Character);
    }

    private KeyboardState lastKeys;
    private MouseState lastMouse;

    protected override void Update(GameTime gameTime)
    {
        KeyboardState keys = Keyboard.GetState();
        MouseState mouse = Mouse.GetState();
        Vector2 pixels = new(mouse.X, mouse.Y);
        Vector2 tile = new(MathF.Floor((mouse.X + viewport.X) / (float)tileSize), MathF.Floor((mouse.Y + viewport.Y) / (float)tileSize));
        foreach (Keys key in keys.GetPressedKeys().Where(k => !this.lastKeys.IsKeyDown(k)))
            HandleInput(new GameInput(key, 0, pixels, tile));
        if (mouse.LeftButton == ButtonState.Pressed && this.lastMouse.LeftButton == ButtonState.Released)
            HandleInput(new GameInput(null, 1, pixels, tile));
        if (mouse.RightButton == ButtonState.Pressed && this.lastMouse.RightButton == ButtonState.Released)
            HandleInput(new GameInput(null, 2, pixels, tile));
        if (mouse.MiddleButton == ButtonState.Pressed && this.lastMouse.MiddleButton == ButtonState.Released)
            HandleInput(new GameInput(null, 3, pixels, tile));
        // The wheel reaches only an open menu and does not cycle the toolbar as it does in the
        // game.
        if (mouse.ScrollWheelValue != this.lastMouse.ScrollWheelValue)
            activeClickableMenu?.receiveScrollWheelAction(mouse.ScrollWheelValue - this.lastMouse.ScrollWheelValue);
        (this.lastKeys, this.lastMouse) = (keys, mouse);

        activeClickableMenu?.update(gameTime);
        TickWorld();
        GameHooks.UpdateTicked?.Invoke();
        base.Update(gameTime);
    }

    // ---- input ----

    private static readonly Keys[] ToolbarKeys = { Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9, Keys.D0, Keys.OemMinus, Keys.OemPlus };

    /// <summary>A key press or click: the host sees it first (and may suppress it), then the open menu or the game's own action gets it.</summary>
    public static void HandleInput(GameInput input)
    {
        if (GameHooks.InputPressed?.Invoke(input) == true || player?.currentLocation is not GameLocation location)
            return;
        int x = (int)input.ScreenPixels.X, y = (int)input.ScreenPixels.Y;
        if (activeClickableMenu is IClickableMenu open)
        {
            if (input.Key is Keys key)
                open.receiveKeyPress(key);
            else if (input.MouseButton == 1)
                open.receiveLeftClick(x, y);
            else if (input.MouseButton == 2)
                open.receiveRightClick(x, y);
            return;
        }
        if (input.Key is Keys pressed)
        {
            int slot = Array.IndexOf(ToolbarKeys, pressed);
            if (slot >= 0)
                player.CurrentToolIndex = slot;
            else if (pressed is Keys.W or Keys.A or Keys.S or Keys.D)
                Walk(pressed == Keys.A ? -1 : pressed == Keys.D ? 1 : 0, pressed == Keys.W ? -1 : pressed == Keys.S ? 1 : 0);
            return;
        }
        if (input.MouseButton == 1 && ToolbarBounds().FindIndex(r => r.Contains(x, y)) is int clicked and >= 0)
            player.CurrentToolIndex = clicked;
        else if (input.MouseButton == 1)
            LeftClick(location, input.Tile);
        else if (input.MouseButton == 2)
            RightClick(location, input.Tile);
    }

    /// <summary>One tile in a direction, unless a wall or object is there; a warp tile moves the farmer to its target.</summary>
    private static void Walk(int dx, int dy)
    {
        // Movement is by whole tiles, one per newly pressed key, because Update ignores keys
        // already down last frame, so a held key never repeats; the game moves the farmer smoothly
        // by pixels while a key is held.
        GameLocation location = player.currentLocation!;
        Vector2 target = player.Tile + new Vector2(dx, dy);
        if (location.warps.FirstOrDefault(w => w.X == (int)target.X && w.Y == (int)target.Y) is Warp warp && getLocationFromName(warp.TargetName) is GameLocation destination)
        {
            player.currentLocation = destination;
            player.Tile = new Vector2(warp.TargetX, warp.TargetY);
            Console.WriteLine($"[game] warped to {destination.NameOrUniqueName}");
        }
        else if (location.isTileLocationOpen(target) && location.GetFridgePosition() != target.ToPoint())
            player.Tile = target;
    }

    /// <summary>Places the active item, or (empty-handed) picks up the object on the tile unless it is indestructible.</summary>
    private static void LeftClick(GameLocation location, Vector2 tile)
    {
        if (player.ActiveObject is Object active)
        {
            if (active.isPlaceable() && active.placementAction(location, (int)tile.X * tileSize, (int)tile.Y * tileSize, player))
                player.reduceActiveItemByOne();
            return;
        }
        // Lifting an object with an empty-handed click is this stub's own rule; in the game most
        // placed objects are removed by striking them with a tool.
        if (player.ActiveItem is not null || !location.objects.TryGetValue(tile, out Object? obj))
            return;
        if (obj.Fragility == Object.fragility_Indestructable || (obj is Chest chest && chest.Items.Any(i => i is not null)))
        {
            playSound("clank");
            return;
        }
        location.objects.Remove(tile);
        if (player.addItemToInventory(obj) is not null)
            location.objects[tile] = obj;
        else
            playSound("pickUpItem");
    }

    /// <summary>Opens a chest (or the fridge), harvests a machine or drops the active item in.</summary>
    private static void RightClick(GameLocation location, Vector2 tile)
    {
        if (location.objects.TryGetValue(tile, out Object? obj))
            obj.checkForAction(player);
        else if (location.GetFridgePosition() == tile.ToPoint())
            location.GetFridge()?.ShowMenu();
    }

    // ---- drawing ----

    private static List<Rectangle> ToolbarBounds()
    {
        int left = (uiViewport.Width - 12 * 64) / 2, top = uiViewport.Height - 64 - 16;
        return Enumerable.Range(0, 12).Select(i => new Rectangle(left + i * 64, top, 64, 64)).ToList();
    }

    protected override void Draw(GameTime gameTime)
    {
        this.GraphicsDevice.Clear(Color.Black);
        SpriteBatch b = this.spriteBatch;
        b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        if (player?.currentLocation is GameLocation location)
        {
            DrawWorld(b, location);
            GameHooks.RenderedWorld?.Invoke(b);
            DrawHud(b, location);
        }
        if (activeClickableMenu is IClickableMenu open)
        {
            open.draw(b);
            GameHooks.RenderedActiveMenu?.Invoke(b);
        }
        b.End();
        base.Draw(gameTime);
    }

    /// <summary>The location around the farmer: floor and wall squares, warps, floors, objects, the farmer and the tile under the mouse.</summary>
    private static void DrawWorld(SpriteBatch b, GameLocation location)
    {
        // Tiles are drawn as flat coloured squares rather than from the map's tilesheets as in the
        // game: a first-layer tile is floor, and a second-layer tile over it is wall.
        int width = location.Map.Layers[0].LayerWidth * tileSize, height = location.Map.Layers[0].LayerHeight * tileSize;
        int vx = width <= uiViewport.Width ? (width - uiViewport.Width) / 2 : Math.Clamp((int)player.Tile.X * tileSize + 32 - uiViewport.Width / 2, 0, width - uiViewport.Width);
        int vy = height <= uiViewport.Height ? (height - uiViewport.Height) / 2 : Math.Clamp((int)player.Tile.Y * tileSize + 32 - uiViewport.Height / 2, 0, height - uiViewport.Height);
        viewport = new xTile.Dimensions.Rectangle(vx, vy, uiViewport.Width, uiViewport.Height);
        Rectangle Screen(Vector2 tile) => new((int)tile.X * tileSize - vx, (int)tile.Y * tileSize - vy, tileSize, tileSize);
        Color floor = location.IsOutdoors ? new Color(96, 160, 64) : new Color(190, 150, 100);

        for (int x = vx / tileSize; x <= (vx + uiViewport.Width) / tileSize; x++)
            for (int y = vy / tileSize; y <= (vy + uiViewport.Height) / tileSize; y++)
            {
                Vector2 tile = new(x, y);
                if (location.Map.Layers[0].Tiles[x, y] is null)
                    continue;
                Rectangle r = Screen(tile);
                bool wall = location.Map.Layers[1].Tiles[x, y] is not null;
                b.Draw(staminaRect, r, wall ? new Color(70, 45, 30) : floor);
                b.Draw(staminaRect, new Rectangle(r.X, r.Y, r.Width, 1), Color.Black * 0.1f);
                b.Draw(staminaRect, new Rectangle(r.X, r.Y, 1, r.Height), Color.Black * 0.1f);
                if (location.warps.Any(w => w.X == x && w.Y == y))
                    b.Draw(staminaRect, new Rectangle(r.X + 8, r.Y + 8, 48, 48), new Color(240, 220, 120));
            }
        foreach (var (tile, feature) in location.terrainFeatures.Pairs)
            if (feature is Flooring flooring)
            {
                if (Sprites.TryTexture(flooring.GetData()?.Texture) is Texture2D texture)
                    b.Draw(texture, Screen(tile), Color.White);
                else
                    b.Draw(staminaRect, Screen(tile), Sprites.ColorFor("floor" + flooring.whichFloor.Value) * 0.8f);
            }
        if (location.GetFridgePosition() is Point fridge)
        {
            Rectangle r = Screen(fridge.ToVector2());
            b.Draw(staminaRect, new Rectangle(r.X + 4, r.Y - 32, 56, 92), new Color(230, 240, 245));
            b.DrawString(tinyFont, "Fridge", new Vector2(r.X - 4, r.Y), Color.Black);
        }
        foreach (Building building in location.buildings)
            b.DrawString(smallFont, building.buildingType.Value, new Vector2(building.tileX.Value * tileSize - vx + 8, building.tileY.Value * tileSize - vy + 8), Color.White);
        foreach (var (tile, obj) in location.objects.Pairs.OrderBy(p => p.Key.Y))
            Sprites.DrawObject(b, obj, Screen(tile));

        // The farmer is drawn as two coloured rectangles, unlike the game's animated sprite.
        Rectangle me = Screen(player.Tile);
        b.Draw(staminaRect, new Rectangle(me.X + 16, me.Y - 24, 32, 32), new Color(240, 200, 160));
        b.Draw(staminaRect, new Rectangle(me.X + 12, me.Y + 8, 40, 52), new Color(50, 80, 190));
        Vector2 mouseTile = new(MathF.Floor((getMouseX() + vx) / (float)tileSize), MathF.Floor((getMouseY() + vy) / (float)tileSize));
        Rectangle hover = Screen(mouseTile);
        foreach (Rectangle edge in new[] { new Rectangle(hover.X, hover.Y, 64, 2), new Rectangle(hover.X, hover.Bottom - 2, 64, 2), new Rectangle(hover.X, hover.Y, 2, 64), new Rectangle(hover.Right - 2, hover.Y, 2, 64) })
            b.Draw(staminaRect, edge, Color.White * 0.7f);
    }

    /// <summary>The clock, the location name, HUD messages and the toolbar (the first 12 backpack slots).</summary>
    private static void DrawHud(SpriteBatch b, GameLocation location)
    {
        int hour = timeOfDay / 100 % 24;
        string clock = $"Day {dayOfMonth}  {(hour % 12 == 0 ? 12 : hour % 12)}:{timeOfDay % 100:00}{(hour < 12 ? "am" : "pm")}  {location.NameOrUniqueName}";
        b.Draw(staminaRect, new Rectangle(uiViewport.Width - 16 - (int)smallFont.MeasureString(clock).X - 16, 8, (int)smallFont.MeasureString(clock).X + 16, 36), Color.Black * 0.6f);
        b.DrawString(smallFont, clock, new Vector2(uiViewport.Width - 24 - smallFont.MeasureString(clock).X, 14), Color.White);

        List<Rectangle> slots = ToolbarBounds();
        for (int i = 0; i < slots.Count; i++)
        {
            Rectangle r = slots[i];
            b.Draw(staminaRect, r, i == player.CurrentToolIndex ? Color.Red : new Color(120, 80, 50));
            b.Draw(staminaRect, new Rectangle(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6), new Color(235, 200, 150));
            if (i < player.Items.Count && player.Items[i] is Item item)
                item.drawInMenu(b, new Vector2(r.X, r.Y), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, false);
        }
        if (player.ActiveItem is Item active)
            b.DrawString(smallFont, active.DisplayName, new Vector2(slots[0].X, slots[0].Y - 30), Color.White);

        int lineY = slots[0].Y - 70;
        foreach (HUDMessage message in Enumerable.Reverse(hudMessages).Take(4))
        {
            Vector2 size = smallFont.MeasureString(message.message);
            b.Draw(staminaRect, new Rectangle(12, lineY - 4, (int)size.X + 16, (int)size.Y + 8), (message.whatType == HUDMessage.error_type ? Color.DarkRed : Color.Black) * 0.7f);
            b.DrawString(smallFont, message.message, new Vector2(20, lineY), Color.White);
            lineY -= (int)size.Y + 12;
        }
    }
}
