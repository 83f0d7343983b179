// Stands in for the game's menus (StardewValley.Menus): IClickableMenu, ItemGrabMenu, InventoryMenu, clickable components, TextBox, TailoringMenu.
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley.Objects;

namespace StardewValley.Menus;

public class ClickableComponent
{
    public ClickableComponent(Rectangle bounds, string name) => (this.bounds, this.name) = (bounds, name);
    public Rectangle bounds;
    public string name;
    public int myID = -500, upNeighborID = -1, downNeighborID = -1, leftNeighborID = -1, rightNeighborID = -1, region;
    public bool upNeighborImmutable, downNeighborImmutable, leftNeighborImmutable, rightNeighborImmutable, visible = true;
    public bool containsPoint(int x, int y) => this.visible && this.bounds.Contains(x, y);
}

public class ClickableTextureComponent : ClickableComponent
{
    public ClickableTextureComponent(Rectangle bounds, Texture2D texture, Rectangle sourceRect, float scale, bool drawShadow = false) : base(bounds, "")
        => (this.texture, this.sourceRect, this.scale, this.drawShadow) = (texture, sourceRect, scale, drawShadow);
    public Texture2D texture;
    public Rectangle sourceRect;
    public float scale;
    public bool drawShadow;
    public string hoverText = "";
    /// <summary>
    /// scale and drawShadow are ignored here and the source area is stretched over bounds; the
    /// game's draw sizes the source area by scale and can add a shadow.
    /// </summary>
    public void draw(SpriteBatch b) { if (this.visible && this.texture is not null) b.Draw(this.texture, this.bounds, this.sourceRect, Color.White); }
}

/// <summary>The base of every menu. Menus draw in screen pixels.</summary>
public abstract class IClickableMenu
{
    public int xPositionOnScreen, yPositionOnScreen, width, height;
    public List<ClickableComponent> allClickableComponents = null!;
    public ClickableComponent? currentlySnappedComponent;

    protected IClickableMenu() { }
    protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false) =>
        (this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height) = (x, y, width, height);

    /// <summary>Collects the menu's component fields (single or lists) into <see cref="allClickableComponents"/>.</summary>
    public virtual void populateClickableComponentList()
    {
        this.allClickableComponents = new();
        foreach (FieldInfo field in this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.DeclaringType == typeof(IClickableMenu))
                continue;
            object? value = field.GetValue(this);
            if (value is ClickableComponent component)
                this.allClickableComponents.Add(component);
            else if (value is IEnumerable<ClickableComponent> components)
                this.allClickableComponents.AddRange(components.Where(c => c is not null));
            else if (value is InventoryMenu inventory)
                this.allClickableComponents.AddRange(inventory.inventory);
        }
    }

    public virtual void draw(SpriteBatch b) { }
    public virtual void receiveLeftClick(int x, int y, bool playSound = true) { }
    public virtual void receiveRightClick(int x, int y, bool playSound = true) { }
    public virtual void receiveGamePadButton(Buttons b) { }
    /// <summary>The menu keys (E, Escape) close the menu.</summary>
    public virtual void receiveKeyPress(Keys key)
    {
        // There is no readyToClose check here; the game's base menu closes on the menu key only
        // when readyToClose allows it.
        if (Game1.options.doesInputListContain(Game1.options.menuButton, key))
            this.exitThisMenu();
    }
    public virtual void receiveScrollWheelAction(int direction) { }
    public virtual void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds) { }
    public virtual void update(GameTime time) { }
    protected virtual void cleanupBeforeExit() { }

    public void exitThisMenu(bool playSound = true)
    {
        if (playSound)
            Game1.playSound("bigDeSelect");
        this.cleanupBeforeExit();
        if (Game1.activeClickableMenu == this)
            Game1.activeClickableMenu = null;
    }

    /// <summary>Draws the cursor: a small arrow-like square at the mouse.</summary>
    public void drawMouse(SpriteBatch b, bool ignore_transparency = false, int cursor = -1)
    {
        Point mouse = new(Game1.getMouseX(true), Game1.getMouseY(true));
        b.Draw(Game1.staminaRect, new Rectangle(mouse.X, mouse.Y, 12, 12), Color.Black);
        b.Draw(Game1.staminaRect, new Rectangle(mouse.X + 2, mouse.Y + 2, 8, 8), Color.White);
    }

    /// <summary>A box: the texture's source area stretched over the box, with a darker frame.</summary>
    public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color, float scale = 1f, bool drawShadow = true, float draw_layer = -1f)
    {
        // The game cuts the source area into corners, edges and a centre and lays them out at the
        // given scale; here the source area is stretched whole, and scale and draw_layer are
        // ignored.
        if (drawShadow)
            b.Draw(Game1.staminaRect, new Rectangle(x - 8, y + 8, width, height), Color.Black * 0.4f);
        b.Draw(Game1.staminaRect, new Rectangle(x, y, width, height), new Color(92, 56, 32));
        b.Draw(texture ?? Game1.staminaRect, new Rectangle(x + 4, y + 4, width - 8, height - 8), sourceRect, color);
    }

    public static void drawHoverText(SpriteBatch b, string text, SpriteFont font, int xOffset = 0, int yOffset = 0)
    {
        Vector2 size = font.MeasureString(text);
        int x = Game1.getMouseX(true) + 32 + xOffset, y = Game1.getMouseY(true) + 32 + yOffset;
        drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), x, y, (int)size.X + 32, (int)size.Y + 32, Color.White);
        b.DrawString(font, text, new Vector2(x + 16, y + 16), Game1.textColor);
    }
}

/// <summary>A grid of item slots (64 pixels each) over an item list.</summary>
public class InventoryMenu : IClickableMenu
{
    public enum BorderSide { Top, Left, Right, Bottom }
    public IList<Item> actualInventory;
    public int capacity, columns;
    public List<ClickableComponent> inventory = new();

    public InventoryMenu(int x, int y, IList<Item> actualInventory, int capacity, int columns = 12)
        : base(x, y, columns * 64, (capacity + columns - 1) / columns * 64)
    {
        (this.actualInventory, this.capacity, this.columns) = (actualInventory, capacity, columns);
        for (int i = 0; i < capacity; i++)
            this.inventory.Add(new ClickableComponent(new Rectangle(x + i % columns * 64, y + i / columns * 64, 64, 64), i.ToString()) { myID = i });
    }

    public IEnumerable<ClickableComponent> GetBorder(BorderSide side) => this.inventory.Where((_, i) => side switch
    {
        BorderSide.Left => i % this.columns == 0,
        BorderSide.Right => i % this.columns == this.columns - 1 || i == this.capacity - 1,
        BorderSide.Top => i < this.columns,
        _ => i >= this.capacity - this.columns,
    });

    /// <summary>The slot index at a screen pixel, or -1.</summary>
    public int SlotAt(int x, int y) => this.inventory.FindIndex(slot => slot.bounds.Contains(x, y));

    public Item? ItemAt(int slot) => slot >= 0 && slot < this.actualInventory.Count ? this.actualInventory[slot] : null;

    public override void draw(SpriteBatch b)
    {
        for (int i = 0; i < this.inventory.Count; i++)
        {
            Rectangle r = this.inventory[i].bounds;
            b.Draw(Game1.staminaRect, r, new Color(120, 80, 50));
            b.Draw(Game1.staminaRect, new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), new Color(235, 200, 150));
            this.ItemAt(i)?.drawInMenu(b, new Vector2(r.X, r.Y), 1f, 1f, 0.9f, StackDrawType.Draw, Color.White, false);
        }
    }
}

/// <summary>A chest's menu: its items above the farmer's backpack; clicking a slot moves that stack across.</summary>
public class ItemGrabMenu : IClickableMenu
{
    public object? context;
    public InventoryMenu ItemsToGrabMenu;
    public InventoryMenu inventory;

    public ItemGrabMenu(Chest chest) : base(0, 0, 12 * 64 + 64, 0, true)
    {
        this.context = chest;
        int capacity = chest.GetActualCapacity(), chestRows = (capacity + 11) / 12, packRows = (Game1.player.MaxItems + 11) / 12;
        this.height = (chestRows + packRows) * 64 + 128;
        this.xPositionOnScreen = (Game1.uiViewport.Width - this.width) / 2;
        this.yPositionOnScreen = Math.Max(0, (Game1.uiViewport.Height - this.height) / 2);
        this.ItemsToGrabMenu = new InventoryMenu(this.xPositionOnScreen + 32, this.yPositionOnScreen + 48, chest.GetItemsForPlayer(), capacity);
        this.inventory = new InventoryMenu(this.xPositionOnScreen + 32, this.ItemsToGrabMenu.yPositionOnScreen + this.ItemsToGrabMenu.height + 32, Game1.player.Items, Game1.player.MaxItems);
        this.populateClickableComponentList();
    }

    /// <summary>
    /// Right-click is not handled, so it does nothing in this stub; in the game's chest menu it
    /// moves part of a stack.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        Chest chest = (Chest)this.context!;
        int slot = this.ItemsToGrabMenu.SlotAt(x, y);
        if (this.ItemsToGrabMenu.ItemAt(slot) is Item taken)
        {
            Item? left = Game1.player.addItemToInventory(taken);
            if (left is null)
                chest.GetItemsForPlayer()[slot] = null!;
            Game1.playSound("pickUpItem");
            return;
        }
        slot = this.inventory.SlotAt(x, y);
        if (this.inventory.ItemAt(slot) is Item stored)
        {
            if (chest.addItem(stored) is null)
                Game1.player.Items[slot] = null!;
            Game1.playSound("Ship");
        }
    }

    protected override void cleanupBeforeExit() => (this.context as Chest)?.GetMutex().ReleaseLock();

    public override void draw(SpriteBatch b)
    {
        drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White);
        b.DrawString(Game1.smallFont, (this.context as Chest)?.DisplayName ?? "Chest", new Vector2(this.xPositionOnScreen + 32, this.yPositionOnScreen + 12), Game1.textColor);
        this.ItemsToGrabMenu.draw(b);
        this.inventory.draw(b);
        Item? hovered = this.ItemsToGrabMenu.ItemAt(this.ItemsToGrabMenu.SlotAt(Game1.getMouseX(true), Game1.getMouseY(true)))
            ?? this.inventory.ItemAt(this.inventory.SlotAt(Game1.getMouseX(true), Game1.getMouseY(true)));
        if (hovered is not null)
            drawHoverText(b, hovered.DisplayName, Game1.smallFont);
    }
}

/// <summary>A one-line text field; while selected it receives the typed characters.</summary>
public class TextBox
{
    /// <summary>The text box that receives typed characters, if any.</summary>
    public static TextBox? Focused;
    private readonly Texture2D? texture;
    private readonly SpriteFont font;
    private readonly Color textColor;
    private bool selected;

    public TextBox(Texture2D? textBoxTexture, Texture2D? caretTexture, SpriteFont font, Color textColor) => (this.texture, this.font, this.textColor) = (textBoxTexture, font, textColor);
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; } = 192;
    public int Height { get; set; } = 48;
    public string Text { get; set; } = "";
    public bool Selected
    {
        get => this.selected;
        set { this.selected = value; if (value) Focused = this; else if (Focused == this) Focused = null; }
    }

    /// <summary>
    /// This does nothing here; the game's Update selects the box when the mouse clicks inside it.
    /// </summary>
    public void Update() { }

    /// <summary>A typed character (backspace deletes).</summary>
    public void RecieveTextInput(char c)
    {
        // In the game, backspace reaches a text box through RecieveCommandInput, not as a '\b'
        // character here, and the game's textLimit is not enforced in this stub.
        if (c == '\b')
            this.Text = this.Text.Length > 0 ? this.Text[..^1] : "";
        else if (!char.IsControl(c))
            this.Text += c;
    }

    public void Draw(SpriteBatch b, bool drawShadow = true)
    {
        b.Draw(this.texture ?? Game1.staminaRect, new Rectangle(this.X, this.Y, this.Width, this.Height), Color.White);
        string shown = this.Text + (this.selected && DateTime.Now.Millisecond < 500 ? "|" : "");
        if (this.font is not null)
            b.DrawString(this.font, shown, new Vector2(this.X + 12, this.Y + (this.Height - this.font.LineSpacing) / 2), this.textColor);
    }
}

public class TailoringMenu
{
    /// <summary>
    /// The table has only eleven colour tags, and any other tag gives null; the game's table knows
    /// many more colour tags.
    /// </summary>
    private static readonly Dictionary<string, Color> DyeColors = new()
    {
        ["color_red"] = new(220, 0, 0), ["color_orange"] = new(255, 128, 0), ["color_yellow"] = new(255, 230, 0), ["color_green"] = new(10, 143, 0),
        ["color_blue"] = new(46, 85, 183), ["color_purple"] = new(115, 41, 181), ["color_pink"] = new(255, 163, 186), ["color_brown"] = new(130, 73, 37),
        ["color_white"] = Color.White, ["color_black"] = new(45, 45, 45), ["color_gray"] = Color.Gray,
    };

    /// <summary>The dye colour named by the item's "color_*" context tag, if any.</summary>
    public static Color? GetDyeColor(Item item)
    {
        foreach (string tag in item.GetContextTags())
            if (DyeColors.TryGetValue(tag, out Color color))
                return color;
        return null;
    }
}
