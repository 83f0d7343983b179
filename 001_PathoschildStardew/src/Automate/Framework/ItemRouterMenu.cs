/*
 * A configuration menu for one item router placed at a tile in a location. It lets the player
 * choose the input side and a default output, then assign outputs to item categories or to
 * specific items. Each draw and each edit reads the router's current settings from its modData.
 * Every change goes through the manager's RequestSetting, and the menu plays a confirm or cancel
 * sound from the result. Mouse, wheel, gamepad and keyboard all drive the same Apply path. Gamepad
 * focus is a row/column cursor laid over the tile rectangles that Resize computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using DalroVel.Automation;
using DalroVel.Shared;

namespace Pathoschild.Stardew.Automate.Framework;

internal sealed class ItemRouterMenu : IClickableMenu
{
    private const int PreferredWidth = 1000;
    private const int PreferredHeight = 760;
    private const int Padding = 8;
    private const int RowHeight = 58;

    /// <summary>
    /// Every edit goes through this manager, and the menu never writes router settings itself.
    /// </summary>
    private readonly ItemRouterManager Manager;
    private readonly GameLocation Location;
    private readonly Vector2 RouterTile;
    private readonly StardewValley.Object Router;
    /// <summary>
    /// The specific-item list is built once per menu. VisibleItems is either this same list
    /// instance or a filtered copy of it.
    /// </summary>
    private readonly List<RouteItem> AllItems;
    /// <summary>
    /// Keyed by category key with ordinal comparison. A category whose icon item could not be
    /// created has no entry and is drawn as text only.
    /// </summary>
    private readonly Dictionary<string, Item> CategoryIcons;
    private readonly TextBox SearchBox;

    private Rectangle InnerBounds;
    private Rectangle ContentBounds;
    private Rectangle SearchBounds;
    private Rectangle RemovalBounds;
    private Rectangle DoneBounds;
    private int ScrollIndex;
    private int ActiveTab;
    /// <summary>
    /// Focus row codes: -4 is the input row, -3 the default output row, -2 the tabs, -1 the search
    /// box (item tab only), 0 to RowBounds.Count-1 the visible list rows, and RowBounds.Count the
    /// footer with Removal and Done. The menu opens with focus on the tabs.
    /// </summary>
    private int FocusRow = -2;
    private int FocusColumn;
    /// <summary>
    /// Holds the search text that VisibleItems was last filtered with, so update can tell when the
    /// box has changed.
    /// </summary>
    private string LastSearch = "";
    private List<RouteItem> VisibleItems = new();
    private readonly Rectangle[] TabBounds = new Rectangle[2];
    private readonly Rectangle[] InputBounds = new Rectangle[4];
    private readonly Rectangle[] DefaultBounds = new Rectangle[3];
    /// <summary>
    /// Holds one array of three output tiles for each list row that fits on screen. Its count is
    /// the page size used for scrolling and focus.
    /// </summary>
    private readonly List<Rectangle[]> RowBounds = new();

    public ItemRouterMenu(
        ItemRouterManager manager,
        GameLocation location,
        Vector2 routerTile,
        StardewValley.Object router
    ) : base(0, 0, 0, 0, false)
    {
        this.Manager = manager;
        this.Location = location;
        this.RouterTile = routerTile;
        this.Router = router;
        // The item list and icons must exist before RefreshFilter runs. The SearchBox must be
        // created before Resize, which positions it, and before RefreshFilter, which reads its
        // text.
        this.AllItems = BuildItemList();
        this.CategoryIcons = BuildCategoryIcons();
        this.SearchBox = new TextBox(
            Game1.content.Load<Texture2D>(@"LooseSprites\textBox"),
            null,
            Game1.smallFont,
            Game1.textColor
        ) { Height = 48, Text = "", Selected = false };
        this.Resize();
        this.RefreshFilter();
    }

    public override void update(GameTime time)
    {
        base.update(time);
        this.SearchBox.Update();
        // Filtering runs only when the text has actually changed, not on every frame.
        if (!string.Equals(this.LastSearch, this.SearchBox.Text, StringComparison.Ordinal))
        {
            this.RefreshFilter();
        }
    }

    public override void draw(SpriteBatch batch)
    {
        // Settings are read fresh from modData on each draw and no copy is kept, so an accepted
        // edit shows on the next frame.
        RelayDirection input = ItemRouterContract.ReadInput(this.Router.modData);
        RelayDirection defaultOutput = ItemRouterContract.ReadDefaultOutput(this.Router.modData);
        // The output choices are every direction except the current input side. The default and
        // row tiles are laid out for three of them.
        RelayDirection[] outputs = GetOutputs(input);

        batch.Draw(
            Game1.fadeToBlackRect,
            new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height),
            Color.Black * 0.68f
        );
        drawTextureBox(
            batch,
            Game1.menuTexture,
            new Rectangle(0, 256, 60, 60),
            this.xPositionOnScreen,
            this.yPositionOnScreen,
            this.width,
            this.height,
            Wood,
            1f,
            true
        );
        drawTextureBox(
            batch,
            Game1.menuTexture,
            new Rectangle(0, 256, 60, 60),
            this.InnerBounds.X,
            this.InnerBounds.Y,
            this.InnerBounds.Width,
            this.InnerBounds.Height,
            Parchment,
            1f,
            false
        );
        this.DrawCentered(batch, "Fjord Router", new Rectangle(this.ContentBounds.X + Padding, this.ContentBounds.Y + Padding, this.ContentBounds.Width - 16, 44), Game1.dialogueFont, Game1.textColor);
        batch.DrawString(Game1.smallFont, "Input side", new Vector2(this.ContentBounds.X + Padding, this.InputBounds[0].Y + 10), Game1.textColor);
        // Input tiles map their index straight to a RelayDirection value, so tile order follows
        // the enum's numeric order.
        for (int index = 0; index < this.InputBounds.Length; index++)
            this.DrawTile(batch, this.InputBounds[index], DirectionName((RelayDirection)index), input == (RelayDirection)index, this.FocusRow == -4 && this.FocusColumn == index);
        batch.DrawString(Game1.smallFont, "Default output", new Vector2(this.ContentBounds.X + Padding, this.DefaultBounds[0].Y + 10), Game1.textColor);
        for (int index = 0; index < outputs.Length; index++)
            this.DrawTile(batch, this.DefaultBounds[index], DirectionName(outputs[index]), defaultOutput == outputs[index], this.FocusRow == -3 && this.FocusColumn == index);
        this.DrawTile(batch, this.TabBounds[0], "Categories", this.ActiveTab == 0, this.FocusRow == -2 && this.FocusColumn == 0);
        this.DrawTile(batch, this.TabBounds[1], "Specific items", this.ActiveTab == 1, this.FocusRow == -2 && this.FocusColumn == 1);

        int contentTop = this.TabBounds[0].Bottom + Padding;
        if (this.ActiveTab == 1)
        {
            batch.DrawString(Game1.smallFont, "Search", new Vector2(this.SearchBounds.X - 112, contentTop + 10), Game1.textColor);
            this.SearchBox.Draw(batch);
            if (this.FocusRow == -1)
                DrawBorder(batch, this.SearchBounds, Game1.textShadowDarkerColor, 2);
        }
        else
        {
            string hint = "A specific-item rule overrides its category.";
            batch.DrawString(Game1.smallFont, Truncate(hint, this.ContentBounds.Width - 16), new Vector2(this.ContentBounds.X + Padding, contentTop + 10), Game1.textColor);
        }

        // The same row tiles show category rules or item rules, depending on the active tab.
        Dictionary<string, RelayDirection> rules = this.ActiveTab == 0
            ? ItemRouterContract.ReadCategoryRules(this.Router.modData)
            : ItemRouterContract.ReadRules(this.Router.modData);
        int count = this.CurrentCount;
        // This is the number of rows that actually have data. For example, with 5 row slots, 12
        // entries and ScrollIndex 10, only 2 rows are drawn.
        int visible = Math.Min(this.RowBounds.Count, Math.Max(0, count - this.ScrollIndex));
        for (int row = 0; row < visible; row++)
        {
            Rectangle[] bounds = this.RowBounds[row];
            string id;
            string name;
            Item? icon = null;
            if (this.ActiveTab == 0)
            {
                RouterItemCategoryPolicy.Category category = RouterItemCategoryPolicy.Categories[this.ScrollIndex + row];
                id = category.Key;
                name = category.Name;
                this.CategoryIcons.TryGetValue(category.Key, out icon);
            }
            else
            {
                RouteItem item = this.VisibleItems[this.ScrollIndex + row];
                id = item.Id;
                name = item.Name;
                icon = item.Item;
            }
            Rectangle label = new(this.ContentBounds.X + Padding, bounds[0].Y, bounds[0].X - this.ContentBounds.X - 16, bounds[0].Height);
            // The icon is drawn at half scale, overlapping the left edge of the label area. The
            // text is then shifted 44 pixels right to clear it.
            if (icon != null)
                icon.drawInMenu(batch, new Vector2(label.X - 12, label.Y - 7), 0.5f, 1f, 0.9f, StackDrawType.Hide, Color.White, false);
            int textX = label.X + (icon == null ? 0 : 44);
            batch.DrawString(Game1.smallFont, Truncate(name, label.Right - textX - Padding), new Vector2(textX, label.Y + 13), Game1.textColor);
            // A row with no rule highlights no tile. That lets the player tell "no rule" apart
            // from any chosen direction.
            bool hasCurrent = rules.TryGetValue(id, out RelayDirection current);
            for (int column = 0; column < outputs.Length; column++)
            {
                bool selected = hasCurrent && current == outputs[column];
                this.DrawTile(batch, bounds[column], DirectionName(outputs[column]), selected, this.FocusRow == row && this.FocusColumn == column);
            }
        }

        // The status shows a 1-based range, for example "1-5 of 50" when ScrollIndex is 0 and 5
        // rows are visible.
        string status = count == 0 ? "No matching items" : $"{this.ScrollIndex + 1}-{this.ScrollIndex + visible} of {count}";
        batch.DrawString(Game1.tinyFont, status, new Vector2(this.ContentBounds.X + Padding, this.DoneBounds.Y + 14), Game1.textColor);
        bool locked = LogisticsSafetyContract.IsRemovalLocked(this.Router.modData);
        this.DrawTile(batch, this.RemovalBounds, "Removal locked", locked, this.FocusRow == this.RowBounds.Count && this.FocusColumn == 0);
        this.DrawTile(batch, this.DoneBounds, "Done", false, this.FocusRow == this.RowBounds.Count && this.FocusColumn == 1);
        this.drawMouse(batch, false);
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        // Hit tests run in a fixed order: input, default, tabs, search, rows, then footer. The
        // first hit wins and returns. A click that hits nothing deselects the search box.
        RelayDirection[] outputs = GetOutputs(ItemRouterContract.ReadInput(this.Router.modData));
        for (int index = 0; index < this.InputBounds.Length; index++)
            if (this.InputBounds[index].Contains(x, y)) { this.Apply(ItemRouterManager.RouterEditKind.Input, index); return; }
        for (int index = 0; index < this.DefaultBounds.Length; index++)
            if (this.DefaultBounds[index].Contains(x, y)) { this.Apply(ItemRouterManager.RouterEditKind.Default, (int)outputs[index]); return; }
        for (int index = 0; index < this.TabBounds.Length; index++)
            if (this.TabBounds[index].Contains(x, y)) { this.SetTab(index); return; }
        if (this.ActiveTab == 1 && this.SearchBounds.Contains(x, y)) { this.SearchBox.Selected = true; return; }
        // Row slots beyond the end of the data are skipped, so clicks on empty slots do nothing.
        for (int row = 0; row < this.RowBounds.Count && this.ScrollIndex + row < this.CurrentCount; row++)
            for (int column = 0; column < outputs.Length; column++)
                if (this.RowBounds[row][column].Contains(x, y)) { this.ApplyRow(row, column); return; }
        if (this.RemovalBounds.Contains(x, y)) { this.ToggleRemoval(); return; }
        if (this.DoneBounds.Contains(x, y)) { this.exitThisMenu(true); return; }
        this.SearchBox.Selected = false;
    }

    public override void receiveScrollWheelAction(int direction)
    {
        // A negative wheel direction scrolls toward later entries. The index is clamped so the
        // last page stays full: 50 entries with 5 row slots allow at most 45.
        this.ScrollIndex = Math.Clamp(this.ScrollIndex + (direction < 0 ? 1 : -1), 0, Math.Max(0, this.CurrentCount - this.RowBounds.Count));
        Game1.playSound("shiny4");
    }

    public override void receiveGamePadButton(Buttons button)
    {
        // While the search box is selected, the first B only leaves the box. A second B closes the
        // menu.
        if (this.SearchBox.Selected && button == Buttons.B) { this.SearchBox.Selected = false; return; }
        if (button == Buttons.B) { this.exitThisMenu(true); return; }
        if (button == Buttons.A) { this.ActivateFocus(); return; }
        if (button is Buttons.DPadLeft or Buttons.LeftThumbstickLeft) { this.FocusColumn = Math.Max(0, this.FocusColumn - 1); return; }
        // The right limit depends on which row has focus, because rows have between two and four
        // tiles.
        if (button is Buttons.DPadRight or Buttons.LeftThumbstickRight) { this.FocusColumn = Math.Min(this.GetMaximumColumn(), this.FocusColumn + 1); return; }
        if (button is Buttons.DPadUp or Buttons.LeftThumbstickUp) { this.MoveFocus(-1); return; }
        if (button is Buttons.DPadDown or Buttons.LeftThumbstickDown) { this.MoveFocus(1); return; }
        base.receiveGamePadButton(button);
    }

    public override void receiveKeyPress(Keys key)
    {
        // While typing, every key is swallowed so letters don't trigger menu shortcuts. Only Enter
        // or Escape releases the box.
        if (this.SearchBox.Selected)
        {
            if (key == Keys.Enter || key == Keys.Escape) this.SearchBox.Selected = false;
            return;
        }
        if (Game1.options.doesInputListContain(Game1.options.cancelButton, key))
        {
            this.exitThisMenu();
            return;
        }
        base.receiveKeyPress(key);
    }

    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds) => this.Resize();

    /// <summary>
    /// The list length for the active tab: the fixed category list on tab 0, or the filtered items
    /// on tab 1.
    /// </summary>
    private int CurrentCount => this.ActiveTab == 0 ? RouterItemCategoryPolicy.Categories.Count : this.VisibleItems.Count;

    private void ActivateFocus()
    {
        // The gamepad A button does what a click would do on the focused tile, using the same
        // focus codes as draw.
        RelayDirection[] outputs = GetOutputs(ItemRouterContract.ReadInput(this.Router.modData));
        if (this.FocusRow == -4) { this.Apply(ItemRouterManager.RouterEditKind.Input, this.FocusColumn); return; }
        // As with clicks, the focused column is a position among the outputs and is turned into a
        // direction here.
        if (this.FocusRow == -3) { this.Apply(ItemRouterManager.RouterEditKind.Default, (int)outputs[this.FocusColumn]); return; }
        if (this.FocusRow == -2) { this.SetTab(this.FocusColumn); return; }
        // On gamepad, the platform text entry is opened as well as selecting the box, since there
        // may be no keyboard.
        if (this.FocusRow == -1 && this.ActiveTab == 1) { this.SearchBox.Selected = true; Game1.showTextEntry(this.SearchBox); return; }
        // A focused row slot with no data behind it does nothing instead of falling through to the
        // footer.
        if (this.FocusRow >= 0 && this.FocusRow < this.RowBounds.Count) { if (this.ScrollIndex + this.FocusRow < this.CurrentCount) this.ApplyRow(this.FocusRow, this.FocusColumn); return; }
        if (this.FocusRow == this.RowBounds.Count && this.FocusColumn == 0) this.ToggleRemoval();
        else this.exitThisMenu();
    }

    /// <summary>
    /// Sends 1 to lock when the router is currently unlocked and 0 to unlock when it is locked.
    /// </summary>
    private void ToggleRemoval() => this.Apply(ItemRouterManager.RouterEditKind.Removal, !LogisticsSafetyContract.IsRemovalLocked(this.Router.modData) ? 1 : 0);

    /// <summary>
    /// The row index is relative to the page, so ScrollIndex is added to find the category or item
    /// it shows.
    /// </summary>
    private void ApplyRow(int row, int column)
    {
        RelayDirection[] outputs = GetOutputs(ItemRouterContract.ReadInput(this.Router.modData));
        string id = this.ActiveTab == 0
            ? RouterItemCategoryPolicy.Categories[this.ScrollIndex + row].Key
            : this.VisibleItems[this.ScrollIndex + row].Id;
        ItemRouterManager.RouterEditKind kind = this.ActiveTab == 0
            ? ItemRouterManager.RouterEditKind.CategoryRule
            : ItemRouterManager.RouterEditKind.ItemRule;
        Dictionary<string, RelayDirection> rules = this.ActiveTab == 0
            ? ItemRouterContract.ReadCategoryRules(this.Router.modData)
            : ItemRouterContract.ReadRules(this.Router.modData);
        // Choosing the direction that is already set clears the rule by sending -1, so the same
        // tile works as an on/off toggle.
        int value = rules.TryGetValue(id, out RelayDirection current) && current == outputs[column]
            ? -1
            : (int)outputs[column];
        this.Apply(kind, value, id);
    }

    private void MoveFocus(int offset)
    {
        if (offset < 0 && this.FocusRow == 0 && this.ScrollIndex > 0) { this.ScrollIndex--; return; }
        // Focus is clamped between the input row (-4) and the footer (RowBounds.Count).
        this.FocusRow = Math.Clamp(this.FocusRow + offset, -4, this.RowBounds.Count);
        // The categories tab has no search box, so row -1 is skipped in the direction of travel:
        // moving down from the tabs goes to row 0, and moving up from row 0 goes to the tabs.
        if (this.ActiveTab == 0 && this.FocusRow == -1)
            this.FocusRow += offset > 0 ? 1 : -1;
        // Moving down past the last slot while more entries remain scrolls the list and keeps
        // focus on the last slot. For example, with 5 slots, focus 4, ScrollIndex 0 and 12
        // entries, ScrollIndex becomes 1 and focus stays 4.
        if (this.FocusRow >= this.RowBounds.Count && this.CurrentCount > this.ScrollIndex + this.RowBounds.Count && offset > 0)
        {
            this.ScrollIndex++;
            this.FocusRow = this.RowBounds.Count - 1;
        }
        // The column is clamped after every row change, because the new row may have fewer tiles
        // (for example four input tiles but two tabs).
        this.FocusColumn = Math.Min(this.FocusColumn, this.GetMaximumColumn());
    }

    private void SetTab(int tab)
    {
        // Switching tabs resets scrolling and puts focus on the newly chosen tab tile. The search
        // text itself is kept.
        this.ActiveTab = Math.Clamp(tab, 0, 1);
        this.ScrollIndex = 0;
        this.FocusRow = -2;
        this.FocusColumn = this.ActiveTab;
        this.SearchBox.Selected = false;
        Game1.playSound("smallSelect");
    }

    /// <summary>
    /// The id is needed only for category and item rules. The sound reflects whether the manager
    /// accepted the request.
    /// </summary>
    private void Apply(ItemRouterManager.RouterEditKind kind, int value, string? id = null)
    {
        Game1.playSound(this.Manager.RequestSetting(this.Location, this.RouterTile, this.Router, kind, value, id)
            ? "smallSelect"
            : "cancel");
    }

    private int GetMaximumColumn()
    {
        // These are the highest column indexes: four input tiles, three default tiles, two tabs,
        // two footer buttons, and three output tiles on each list row.
        return this.FocusRow switch
        {
            -4 => 3,
            -3 => 2,
            -2 => 1,
            _ when this.FocusRow == this.RowBounds.Count => 1,
            _ => 2
        };
    }

    private void RefreshFilter()
    {
        // A null box text is treated as empty, so LastSearch is never null for the ordinal
        // comparison in update.
        this.LastSearch = this.SearchBox.Text ?? "";
        string search = this.LastSearch.Trim();
        // An empty search reuses AllItems itself instead of a copy. Names match case-insensitively
        // in the current culture, and ids match case-insensitively by ordinal.
        this.VisibleItems = string.IsNullOrEmpty(search)
            ? this.AllItems
            : this.AllItems.Where(item => item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.Id.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        // Scrolling goes back to the top because the old index may be past the end of the new
        // list.
        this.ScrollIndex = 0;
    }

    private void Resize()
    {
        // The menu shrinks to leave a 16-pixel margin on each side of smaller screens. On a
        // 1280x720 viewport it is 1000x688.
        this.width = Math.Min(PreferredWidth, Game1.uiViewport.Width - 32);
        this.height = Math.Min(PreferredHeight, Game1.uiViewport.Height - 32);
        this.xPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Width, this.width);
        this.yPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Height, this.height);
        this.InnerBounds = new Rectangle(this.xPositionOnScreen + 20, this.yPositionOnScreen + 24, this.width - 40, this.height - 48);
        this.ContentBounds = new Rectangle(this.xPositionOnScreen + 24, this.yPositionOnScreen + 24, this.width - 48, this.height - 48);
        // Four input tiles and three output tiles share the width right of a 170-pixel label
        // column. With a 952-pixel content width they are 187 and 252 pixels wide.
        int headerLeft = ContentBounds.X + 170, gap = Padding, tileWidth = Math.Max(52, (ContentBounds.Right - Padding - headerLeft - gap * 3) / 4), outputTileWidth = Math.Max(52, (ContentBounds.Right - Padding - headerLeft - gap * 2) / 3);
        for (int index = 0; index < 4; index++) this.InputBounds[index] = new Rectangle(headerLeft + index * (tileWidth + gap), ContentBounds.Y + RowHeight, tileWidth, 42);
        for (int index = 0; index < 3; index++) this.DefaultBounds[index] = new Rectangle(headerLeft + index * (outputTileWidth + gap), ContentBounds.Y + 108, outputTileWidth, 42);

        int y = ContentBounds.Y + 158;
        int halfWidth = (ContentBounds.Width - Padding * 3) / 2;
        this.TabBounds[0] = new Rectangle(ContentBounds.X + Padding, y, halfWidth, 44);
        this.TabBounds[1] = new Rectangle(this.TabBounds[0].Right + Padding, y, halfWidth, 44);
        this.SearchBounds = new Rectangle(ContentBounds.X + 126, y + 52, ContentBounds.Width - 134, 48);
        this.SearchBox.X = this.SearchBounds.X;
        this.SearchBox.Y = this.SearchBounds.Y;
        this.SearchBox.Width = this.SearchBounds.Width;
        this.RowBounds.Clear();
        // The list fills whatever height is left after the header and 68 pixels for the footer.
        // With a 640-pixel content height, (640-266-68)/58 gives 5 row slots. A very short window
        // can give 0 rows.
        int rowsTop = y + 108, rows = Math.Max(0, (ContentBounds.Bottom - rowsTop - 68) / RowHeight);
        // The label column takes a quarter of the content width, but at least 80 pixels. The three
        // output tiles share the rest, so 952 gives 238-pixel labels and 224-pixel tiles.
        int labelWidth = Math.Max(80, ContentBounds.Width * 25 / 100), left = ContentBounds.X + Padding + labelWidth + Padding;
        int columns = 3, tileSize = Math.Max(16, (ContentBounds.Right - Padding - left - Padding * (columns - 1)) / columns);
        for (int row = 0; row < rows; row++)
        {
            Rectangle[] tiles = new Rectangle[columns];
            for (int column = 0; column < tiles.Length; column++) tiles[column] = new Rectangle(left + column * (tileSize + Padding), rowsTop + row * RowHeight, tileSize, 50);
            this.RowBounds.Add(tiles);
        }
        this.DoneBounds = new Rectangle(ContentBounds.Right - Padding - 132, ContentBounds.Bottom - Padding - 48, 132, 40);
        // Removal sits directly left of Done on the same baseline.
        this.RemovalBounds = new Rectangle(this.DoneBounds.X - Padding - 220, this.DoneBounds.Y, 220, this.DoneBounds.Height);
    }

    private static List<RouteItem> BuildItemList()
    {
        List<RouteItem> items = new();
        // Every object-data entry is tried as a qualified "(O)" id. Entries that fail to create
        // are skipped instead of aborting the whole list.
        foreach (string rawId in Game1.objectData.Keys)
        {
            try
            {
                Item item = ItemRegistry.Create("(O)" + rawId);
                // Big craftables and furniture are left out, so only ordinary objects can get item
                // rules.
                if (item is StardewValley.Object { bigCraftable.Value: false } && item is not StardewValley.Objects.Furniture)
                    items.Add(new RouteItem(item.QualifiedItemId, item.DisplayName, item));
            }
            catch { }
        }
        // Items are sorted by display name, and ties are broken by id so items with the same name
        // keep a stable order.
        return items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(item => item.Id, StringComparer.Ordinal).ToList();
    }

    private static Dictionary<string, Item> BuildCategoryIcons()
    {
        Dictionary<string, Item> icons = new(StringComparer.Ordinal);
        foreach (RouterItemCategoryPolicy.Category category in RouterItemCategoryPolicy.Categories)
        {
            try { icons[category.Key] = ItemRegistry.Create(category.IconItemId); } catch { }
        }
        return icons;
    }

    private static string Truncate(string text, int pixels)
    {
        if (Game1.smallFont.MeasureString(text).X <= pixels)
            return text;
        // Characters are removed until the text plus an ellipsis fits. At least one character is
        // kept, so very narrow space can still overflow.
        while (text.Length > 1 && Game1.smallFont.MeasureString(text + "…").X > pixels)
            text = text[..^1];
        return text + "…";
    }

    private static readonly Color Wood = Color.White;
    private static readonly Color Parchment = Color.White;

    private void DrawTile(SpriteBatch batch, Rectangle bounds, string label, bool selected, bool focused)
    {
        drawTextureBox(batch, Game1.menuTexture, new Rectangle(0, 256, 60, 60), bounds.X, bounds.Y, bounds.Width, bounds.Height, Parchment, 1f, false);
        // The highlight is inset 10 by 8 pixels and is skipped on tiles too small to hold that
        // inset.
        if (selected && bounds.Width > 20 && bounds.Height > 16)
            DrawSelectedGradient(batch, new Rectangle(bounds.X + 10, bounds.Y + 8, bounds.Width - 20, bounds.Height - 16));
        if (!string.IsNullOrEmpty(label))
            this.DrawCentered(batch, Truncate(label, bounds.Width - 16), bounds, Game1.smallFont, Game1.textColor);
        if (focused)
            DrawBorder(batch, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8), Game1.textShadowDarkerColor, 2);
    }

    private static void DrawSelectedGradient(SpriteBatch batch, Rectangle bounds)
    {
        int plateY = bounds.Y;
        for (int plate = 0; plate < SelectedGradient.Length; plate++)
        {
            // Each band's edge is computed from the full height to avoid rounding drift, so the
            // last band ends exactly at the bottom. A 34-pixel height splits at 8, 17, 25 and 34.
            int next = bounds.Y + bounds.Height * (plate + 1) / SelectedGradient.Length;
            batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, plateY, bounds.Width, next - plateY), SelectedGradient[plate]);
            plateY = next;
        }
    }

    private static readonly Color[] SelectedGradient =
    new Color[] { new(41,146,138),new(63,195,190),new(116,255,255),new(58,169,159) };

    private void DrawCentered(SpriteBatch batch, string text, Rectangle bounds, SpriteFont font, Color color)
    {
        Vector2 size = font.MeasureString(text);
        // Text wider than the tile less 16 pixels is scaled down to fit. Narrower text is never
        // scaled up. Max(1, ...) avoids division by zero for empty text.
        float scale = Math.Min(1f, (bounds.Width - 16) / Math.Max(1f, size.X));
        batch.DrawString(font, text, new Vector2(bounds.Center.X - size.X * scale / 2, bounds.Center.Y - size.Y * scale / 2), color, 0f, Vector2.Zero, scale, SpriteEffects.None, 1f);
    }

    private static void DrawBorder(SpriteBatch batch, Rectangle bounds, Color color, int thickness)
    {
        // The four edges are drawn as filled strips inside the bounds, so the border never grows
        // the rectangle.
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }

    private static RelayDirection[] GetOutputs(RelayDirection input)
    {
        // The directions keep enum order minus the input side. That order fixes which output each
        // tile column stands for.
        return Enum.GetValues<RelayDirection>().Where(direction => direction != input).ToArray();
    }

    private static string DirectionName(RelayDirection direction)
    {
        // Any value other than Up, Right or Down is shown as "Left".
        return direction switch { RelayDirection.Up => "Up", RelayDirection.Right => "Right", RelayDirection.Down => "Down", _ => "Left" };
    }

    private sealed record RouteItem(string Id, string Name, Item Item);
}
