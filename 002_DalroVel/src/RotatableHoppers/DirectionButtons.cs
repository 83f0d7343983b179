/*
 * Builds and manages a column of five clickable buttons beside a hopper's item grab menu: four
 * facing choices and a removal-lock toggle. The caller creates an instance per open menu and calls
 * AttachToMenu each frame so positions, component registration and gamepad links follow the menu,
 * then draws it and asks it to hit-test clicks or snapped component ids. The class only holds the
 * selected index and the lock flag it shows; it writes nothing to the hopper, leaving ModEntry to
 * apply changes and refresh RemovalLocked from mod data.
 */
using HarmonyLib;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace RotatableHoppers;

/// <summary>
/// Manages direction selection buttons for the Item Grab Menu.
/// Creates and attaches four directional buttons (Up, Down, Left, Right) and a removal lock button.
/// </summary>
internal sealed class DirectionButtons
{
    private readonly Rectangle buttonSource = new Rectangle(384, 396, 15, 15);
    private readonly Rectangle selectedButtonSource = new Rectangle(432, 439, 9, 9);
    private const int IconSize = 64;
    /// <summary>
    /// Facing buttons get ids 98120 to 98123 in Directions order and the lock button 98124;
    /// TrySelectButton recovers the index by subtraction, so ids and list order must stay aligned.
    /// </summary>
    private const int FirstButtonId = 98120;
    private const int RemovalButtonId = FirstButtonId + 4;
    private const int ButtonRegion = 98125;
    private const int ScreenMargin = 8;
    private const int MenuGap = 12;
    /// <summary>
    /// Static, so the one monitor and sprite loaded at mod entry serve every per-screen instance.
    /// </summary>
    private static IMonitor? Monitor;
    private static Texture2D? customSprite;

    public List<string> Directions { get; }
    public List<ClickableTextureComponent> Buttons { get; }
    public ClickableTextureComponent RemovalButton { get; }
    public int SelectedIndex { get; set; }
    public bool RemovalLocked { get; set; }

    public DirectionButtons(ItemGrabMenu menu)
    {
        Directions = new List<string> { "Up", "Down", "Left", "Right" };
        Buttons = new List<ClickableTextureComponent>();

        for (int i = 0; i < Directions.Count; i++)
        {
            string direction = Directions[i];
            ClickableTextureComponent button = new ClickableTextureComponent(
                new Rectangle(0, 0, IconSize, IconSize),
                Game1.mouseCursors,
                this.buttonSource,
                4f,
                false);
            // For example "Left" at index 2 gets id 98122.
            button.myID = FirstButtonId + i; // Unique ID per button
            button.name = direction; // Store direction for click handling
            button.hoverText = $"Set hopper direction: {direction}";
            button.region = ButtonRegion; // Custom region for our buttons
            // Marked immutable so the menu's automatic neighbour assignment leaves the right link
            // set in WireControllerNavigation in place.
            button.rightNeighborImmutable = true;
            Buttons.Add(button);
        }

        RemovalButton = new ClickableTextureComponent(
            new Rectangle(0, 0, IconSize, IconSize),
            Game1.mouseCursors,
            this.buttonSource,
            4f,
            false)
        {
            myID = RemovalButtonId,
            name = "Removal",
            region = ButtonRegion,
            hoverText = "Toggle removal locked",
            rightNeighborImmutable = true,
        };

        // Index 1 is "Down"; the caller then sets the hopper's real facing through
        // SetSelectedDirection.
        SelectedIndex = 1;
        AttachToMenu(menu);
    }

    /// <summary>
    /// Can run every frame without duplicating anything: it repositions, adds each button only when
    /// missing from allClickableComponents, and rewires gamepad neighbours against the current
    /// grid.
    /// </summary>
    public void AttachToMenu(ItemGrabMenu menu)
    {
        // Ensure allClickableComponents list is populated
        if (menu.allClickableComponents == null)
        {
            menu.populateClickableComponentList();
        }

        Reposition(menu);

        foreach (ClickableTextureComponent button in Buttons)
        {
            if (!menu.allClickableComponents.Contains(button))
            {
                menu.allClickableComponents.Add(button);
            }
        }

        if (!menu.allClickableComponents.Contains(RemovalButton))
            menu.allClickableComponents.Add(RemovalButton);

        WireControllerNavigation(menu);
    }

    public void Draw(SpriteBatch b)
    {
        // Draw each button
        for (int i = 0; i < Buttons.Count; i++)
        {
            ClickableTextureComponent button = Buttons[i];
            bool isSelected = (i == SelectedIndex);
            if (customSprite != null)
            {
                // customSprite has one column per direction, with the selected row on top and the unselected row below
                int x = i * IconSize;
                int y = isSelected ? 0 : IconSize;
                b.Draw(customSprite, button.bounds,
                    new Rectangle(x, y, IconSize, IconSize),
                    Color.White);
            }
            else
            {
                // Without the sheet, the selected state swaps the source rectangle and draws
                // untinted, while unselected buttons are greyed and get a white arrow glyph.
                Rectangle source = isSelected ? selectedButtonSource : buttonSource;
                Color tint = isSelected ? Color.White : Color.Gray;
                b.Draw(Game1.mouseCursors, button.bounds, source, tint);

                // Draw direction indicator in center
                DrawDirectionIndicator(b, Directions[i], button.bounds, isSelected);
            }
        }

        IClickableMenu.drawTextureBox(
            b,
            Game1.menuTexture,
            new Rectangle(0, 256, 60, 60),
            RemovalButton.bounds.X,
            RemovalButton.bounds.Y,
            RemovalButton.bounds.Width,
            RemovalButton.bounds.Height,
            Color.White,
            1f,
            true,
            -1f);
        // The locked fill is inset 10 px left and right and 8 px top and bottom, so a 64×64 button
        // shows a 44×48 block inside its frame.
        if (RemovalLocked)
        {
            b.Draw(
                Game1.staminaRect,
                new Rectangle(
                    RemovalButton.bounds.X + 10,
                    RemovalButton.bounds.Y + 8,
                    RemovalButton.bounds.Width - 20,
                    RemovalButton.bounds.Height - 16),
                new Color(41, 146, 138));
        }

        Vector2 lockSize = Game1.tinyFont.MeasureString("Lock");
        b.DrawString(
            Game1.tinyFont,
            "Lock",
            new Vector2(
                RemovalButton.bounds.Center.X - lockSize.X / 2f,
                RemovalButton.bounds.Center.Y - lockSize.Y / 2f),
            Game1.textColor);

        // The tooltip is drawn after all buttons, using UI-scaled mouse coordinates to match the
        // UI-space bounds.
        string? hoverText = GetHoverText(Game1.getMouseX(true), Game1.getMouseY(true));
        if (hoverText is not null)
        {
            IClickableMenu.drawHoverText(b, hoverText, Game1.smallFont);
        }
    }

    /// <summary>
    /// Only changes the selection; the first button containing the point wins and the caller
    /// applies the facing.
    /// </summary>
    public bool TryClick(int x, int y)
    {
        for (int i = 0; i < Buttons.Count; i++)
        {
            if (Buttons[i].bounds.Contains(x, y))
            {
                SelectedIndex = i;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Controller A activates the selected component rather than deriving a
    /// direction from its position on the modified inventory.
    /// </summary>
    public bool TrySelectButton(int? componentId)
    {
        if (!componentId.HasValue)
            return false;

        // The lock button's id gives index 4, which fails the range check, so it never selects a
        // facing.
        int index = componentId.Value - FirstButtonId;
        if (index is < 0 || index >= Buttons.Count)
            return false;

        SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Only a hit test: RemovalLocked is not flipped here but refreshed by the caller from the
    /// hopper's mod data.
    /// </summary>
    public bool TryToggleRemoval(int x, int y) => RemovalButton.bounds.Contains(x, y);

    public bool TrySelectRemoval(int? componentId)
        => componentId == RemovalButtonId;

    public string GetSelectedDirection() => Directions[SelectedIndex];

    public void SetSelectedDirection(string direction)
    {
        // An unknown or differently cased name gives -1 and leaves the current selection
        // unchanged.
        int index = Directions.IndexOf(direction);
        if (index >= 0)
        {
            SelectedIndex = index;
        }
    }

    public static void SetMonitor(IMonitor monitor)
    {
        DirectionButtons.Monitor = monitor;
    }

    public static void LoadCustomSprite(IModHelper helper)
    {
        // Monitor must be set first for a failure to be logged; on failure customSprite stays null
        // and Draw uses the cursor-sheet fallback.
        try
        {
            customSprite = helper.ModContent.Load<Texture2D>("assets/udlr.png");
        }
        catch (Exception ex)
        {
            customSprite = null;
            Monitor?.Log("Failed to load custom direction sprite, using fallback: " + ex.Message, LogLevel.Warn);
        }
    }

    /// <summary>
    /// Keep the buttons beside the menu, centred on the chest inventory, but
    /// never let them be clipped by the screen edges.
    /// </summary>
    private void Reposition(ItemGrabMenu menu)
    {
        // Five buttons stack into a 320 px column. With the menu at x 400, the grid at y 100 and
        // 200 tall and a 720 px viewport: column 324, groupTop 100 + (200 − 320) / 2 = 40, maxTop
        // 392, so top stays 40. When the viewport is under 336 px tall, maxTop falls to 8 and the
        // top margin wins.
        int buttonCount = Buttons.Count + 1;
        int column = Math.Max(ScreenMargin, menu.xPositionOnScreen - IconSize - MenuGap);
        int groupTop = menu.ItemsToGrabMenu.yPositionOnScreen + (menu.ItemsToGrabMenu.height - buttonCount * IconSize) / 2;
        int minTop = ScreenMargin;
        int maxTop = Math.Max(minTop, Game1.uiViewport.Height - buttonCount * IconSize - ScreenMargin);
        int top = Math.Clamp(groupTop, minTop, maxTop);

        for (int i = 0; i < Buttons.Count; i++)
        {
            Buttons[i].bounds = new Rectangle(column, top + i * IconSize, IconSize, IconSize);
        }

        RemovalButton.bounds = new Rectangle(column, top + Buttons.Count * IconSize, IconSize, IconSize);
    }

    private void WireControllerNavigation(ItemGrabMenu menu)
    {
        // The chest grid's left-edge slots, ordered top to bottom by centre; with none, no links
        // are wired at all.
        List<ClickableComponent> inventory = menu.ItemsToGrabMenu.GetBorder(InventoryMenu.BorderSide.Left)
            .Where(static component => component is not null)
            .OrderBy(static component => component.bounds.Center.Y)
            .ToList();
        if (inventory.Count == 0)
            return;

        // Directions chain down the column and end at the removal button.
        for (int i = 0; i < Buttons.Count; i++)
        {
            ClickableComponent button = Buttons[i];
            // -1 means no neighbour in that direction; the first button has nothing above and the
            // last facing leads down to the lock button.
            button.upNeighborID = i > 0 ? Buttons[i - 1].myID : -1;
            button.downNeighborID = i < Buttons.Count - 1
                ? Buttons[i + 1].myID
                : RemovalButton.myID;
            button.leftNeighborID = -1;
            // Right goes to the left-edge slot whose centre is nearest in height.
            button.rightNeighborID = FindClosestByHeight(button, inventory).myID;
        }
        RemovalButton.upNeighborID = Buttons[^1].myID;
        RemovalButton.downNeighborID = -1;
        RemovalButton.leftNeighborID = -1;
        RemovalButton.rightNeighborID = FindClosestByHeight(RemovalButton, inventory).myID;

        // Point the chest's left edge at the closest button.
        foreach (ClickableComponent component in inventory)
        {
            // Each left-edge slot links left to the nearest of the five buttons, and is marked
            // immutable so that link persists.
            component.leftNeighborID = FindClosestByHeight(component, Buttons.Cast<ClickableComponent>().Append(RemovalButton)).myID;
            component.leftNeighborImmutable = true;
        }
    }

    /// <summary>
    /// Ties keep the earlier candidate since OrderBy is stable; callers always pass a non-empty
    /// set, as First would throw on none.
    /// </summary>
    private static ClickableComponent FindClosestByHeight(
        ClickableComponent source,
        IEnumerable<ClickableComponent> candidates)
        => candidates.OrderBy(candidate => Math.Abs(candidate.bounds.Center.Y - source.bounds.Center.Y)).First();

    private string? GetHoverText(int x, int y)
    {
        foreach (ClickableTextureComponent button in Buttons)
        {
            if (button.bounds.Contains(x, y))
            {
                return button.hoverText;
            }
        }

        // Facing buttons are checked before the lock button; no hit gives null and no tooltip is
        // drawn.
        return RemovalButton.bounds.Contains(x, y) ? RemovalButton.hoverText : null;
    }

    private static void DrawDirectionIndicator(SpriteBatch b, string direction, Rectangle buttonBounds, bool isSelected)
    {
        // Any name outside the four gives "?"; the glyph is centred in the button bounds, black on
        // the selected background and white otherwise.
        string indicator = direction switch
        {
            "Down" => "↓",
            "Left" => "←",
            "Up" => "↑",
            "Right" => "→",
            _ => "?"
        };

        Color textColor = isSelected ? Color.Black : Color.White;

        Vector2 textSize = Game1.dialogueFont.MeasureString(indicator);
        Vector2 textPos = new Vector2(
            buttonBounds.X + buttonBounds.Width / 2f - textSize.X / 2f,
            buttonBounds.Y + buttonBounds.Height / 2f - textSize.Y / 2f);

        b.DrawString(Game1.dialogueFont, indicator, textPos, textColor);
    }
}
