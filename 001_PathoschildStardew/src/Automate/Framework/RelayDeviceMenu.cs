/*
 * Shows a modal menu for editing one relay device: its role, one of eight color channels, the
 * direction it points, and a removal lock, plus a Done button. Current values are read from the
 * device's modData. Each change is sent as a request through NetworkRelayManager.RequestSetting
 * rather than written here, so the menu shows whatever the data holds on the next frame. Mouse
 * clicks, gamepad buttons and keys all share one FocusIndex numbering (0–1 roles, 2–9 channels in
 * two rows of four, 10–13 directions, 14 removal, 15 Done) and the shared SelectFocused.
 * UpdateLayout computes every rectangle, and both draw and click handling read those same
 * rectangles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using System;
using DalroVel.Automation;
using DalroVel.Shared;

namespace Pathoschild.Stardew.Automate.Framework;

internal sealed class RelayDeviceMenu : IClickableMenu
{
    private const int MenuWidth = 720;
    private const int MenuHeight = 640;
    /// <summary>
    /// Side of each channel square in pixels; the squares sit on a 94-pixel step, which leaves an
    /// 18-pixel gap between them.
    /// </summary>
    private const int ChoiceSize = 76;

    /// <summary>
    /// These identify the device being edited; all four are passed to the manager with each request
    /// so it can locate and change the same object.
    /// </summary>
    private readonly NetworkRelayManager Manager;
    private readonly GameLocation Location;
    private readonly Vector2 DeviceTile;
    private readonly StardewValley.Object Device;

    /// <summary>
    /// Localized texts are fetched once in the constructor and reused on every frame.
    /// </summary>
    private readonly string[] RoleLabels;
    private readonly string[] DirectionLabels;
    private readonly string RelayTitle;
    private readonly string RelayMode;
    private readonly string RelaySenderDescription;
    private readonly string RelayReceiverDescription;
    private readonly string RelayColorChannel;
    private readonly string RelayPointsAt;
    private readonly string RelayTargetTemplate;
    private readonly string RelayDone;
    /// <summary>
    /// Hit and draw rectangles; their lengths of 2, 8 and 4 fix the FocusIndex ranges that
    /// SelectFocused and the Move methods rely on.
    /// </summary>
    private readonly Rectangle[] RoleBounds = new Rectangle[2];
    private readonly Rectangle[] ChannelBounds = new Rectangle[8];
    private readonly Rectangle[] DirectionBounds = new Rectangle[4];
    private Rectangle RemovalBounds;
    private Rectangle DoneBounds;

    /// <summary>
    /// Local copies of the device's settings, refreshed from modData at the start of every draw;
    /// MoveVertical uses them to choose where focus lands.
    /// </summary>
    private RelayDeviceRole Role;
    private RelayChannel Channel;
    private RelayDirection Direction;
    /// <summary>
    /// The control a gamepad or keyboard acts on; clicks also set it, so keyboard navigation
    /// continues from the last clicked control.
    /// </summary>
    private int FocusIndex;

    /// <summary>
    /// Swatch color for each channel index, drawn inside the matching ChannelBounds entry; there
    /// are eight entries, one per channel square.
    /// </summary>
    private static readonly Color[] ChannelColors =
    {
        new(196, 52, 52), new(230, 126, 34), new(241, 196, 15), new(63, 158, 76),
        new(65, 125, 218), new(139, 80, 190), new(224, 102, 174), new(235, 235, 225)
    };

    /// <summary>
    /// Centers the menu on the UI viewport and starts focus on the role button that is currently
    /// selected, so a controller user begins on the active choice.
    /// </summary>
    public RelayDeviceMenu(NetworkRelayManager manager, GameLocation location, Vector2 deviceTile, StardewValley.Object device)
        : base(MenuLayout.Center(Game1.uiViewport.Width, MenuWidth), MenuLayout.Center(Game1.uiViewport.Height, MenuHeight), MenuWidth, MenuHeight, showUpperRightCloseButton: false)
    {
        this.Manager = manager;
        this.Location = location;
        this.DeviceTile = deviceTile;
        this.Device = device;
        this.Role = NetworkRelayContract.ReadRole(device.modData);
        this.Channel = NetworkRelayContract.ReadChannel(device.modData);
        this.Direction = NetworkRelayContract.ReadDirection(device.modData);
        this.FocusIndex = (int)this.Role;
        this.RoleLabels = new[] { I18n.RelayRole(0), I18n.RelayRole(1) };
        this.DirectionLabels = new[] { I18n.RelayDirection(0), I18n.RelayDirection(1), I18n.RelayDirection(2), I18n.RelayDirection(3) };
        this.RelayTitle = I18n.RelayTitle();
        this.RelayMode = I18n.RelayMode();
        this.RelaySenderDescription = I18n.RelaySenderDescription();
        this.RelayReceiverDescription = I18n.RelayReceiverDescription();
        this.RelayColorChannel = I18n.RelayColorChannel();
        this.RelayPointsAt = I18n.RelayPointsAt();
        this.RelayTargetTemplate = I18n.RelayTargetTemplate();
        this.RelayDone = I18n.RelayDone();
        // Must run after the base constructor because every rectangle is offset from
        // xPositionOnScreen and yPositionOnScreen.
        this.UpdateLayout();
    }

    public override void draw(SpriteBatch batch)
    {
        // Reread on every frame, so a change accepted through the manager shows up without the
        // menu tracking it.
        this.Role = NetworkRelayContract.ReadRole(this.Device.modData);
        this.Channel = NetworkRelayContract.ReadChannel(this.Device.modData);
        this.Direction = NetworkRelayContract.ReadDirection(this.Device.modData);

        // Darkens the whole screen with 65% black behind the panel.
        batch.Draw(Game1.fadeToBlackRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.65f);
        drawTextureBox(batch, Game1.menuTexture, new Rectangle(0, 256, 60, 60), this.xPositionOnScreen, this.yPositionOnScreen, this.width, this.height, Color.White, 1f, drawShadow: true);
        DrawCentered(batch, this.RelayTitle, new Rectangle(this.xPositionOnScreen, this.yPositionOnScreen + 24, this.width, 48), Game1.dialogueFont, Game1.textColor);
        DrawCentered(batch, this.RelayMode, new Rectangle(this.xPositionOnScreen, this.yPositionOnScreen + 76, this.width, 34), Game1.smallFont, Game1.textColor);

        for (int i = 0; i < this.RoleBounds.Length; i++)
        {
            Rectangle bounds = this.RoleBounds[i];
            batch.Draw(Game1.staminaRect, bounds, new Color(88, 55, 35));
            DrawCentered(batch, this.RoleLabels[i], bounds, Game1.smallFont, Color.White);
            // Gold marks the stored value and white marks focus; both can appear on one button,
            // with the thinner white border drawn over the gold one.
            if ((int)this.Role == i)
                DrawBorder(batch, bounds, Color.Gold, 5);
            if (this.FocusIndex == i)
                DrawBorder(batch, bounds, Color.White, 2);
        }
        // The line below the role buttons shows the sender or the receiver description, depending
        // on the current role.
        DrawCentered(batch, this.Role == RelayDeviceRole.Sender ? RelaySenderDescription : RelayReceiverDescription, new Rectangle(xPositionOnScreen, yPositionOnScreen + 166, width, 28), StardewValley.Game1.smallFont, StardewValley.Game1.textColor);

        DrawCentered(batch, this.RelayColorChannel, new Rectangle(this.xPositionOnScreen, this.yPositionOnScreen + 192, this.width, 34), Game1.smallFont, Game1.textColor);
        for (int i = 0; i < this.ChannelBounds.Length; i++)
        {
            Rectangle bounds = this.ChannelBounds[i];
            batch.Draw(Game1.staminaRect, bounds, Color.Black * 0.45f);
            // Inset by 6 pixels on each side so a dark frame shows around each swatch.
            batch.Draw(Game1.staminaRect, new Rectangle(bounds.X + 6, bounds.Y + 6, bounds.Width - 12, bounds.Height - 12), ChannelColors[i]);
            if ((int)this.Channel == i)
                DrawBorder(batch, bounds, Color.Gold, 5);
            if (this.FocusIndex == 2 + i)
                DrawBorder(batch, bounds, Color.White, 2);
        }

        DrawCentered(batch, this.RelayPointsAt, new Rectangle(this.xPositionOnScreen, this.yPositionOnScreen + 388, this.width, 34), Game1.smallFont, Game1.textColor);
        for (int i = 0; i < this.DirectionBounds.Length; i++)
        {
            Rectangle bounds = this.DirectionBounds[i];
            batch.Draw(Game1.staminaRect, bounds, new Color(88, 55, 35));
            DrawCentered(batch, this.DirectionLabels[i], bounds, Game1.smallFont, Color.White);
            if ((int)this.Direction == i)
                DrawBorder(batch, bounds, Color.Gold, 5);
            if (this.FocusIndex == 10 + i)
                DrawBorder(batch, bounds, Color.White, 2);
        }

        // Asks the manager what lies in the current direction from this tile, then splices that
        // text into the template at the {{target}} placeholder using an ordinal match.
        string target = this.Manager.DescribeTarget(this.Location, this.DeviceTile, this.Direction);
        DrawCentered(batch, this.RelayTargetTemplate.Replace("{{target}}", target, StringComparison.Ordinal), new Rectangle(this.xPositionOnScreen + 40, this.yPositionOnScreen + 490, this.width - 80, 38), Game1.smallFont, Game1.textColor);

        // The removal button turns teal with a gold border while the lock is set.
        bool removalLocked = LogisticsSafetyContract.IsRemovalLocked(this.Device.modData);
        batch.Draw(Game1.staminaRect, this.RemovalBounds, removalLocked ? new Color(41, 146, 138) : new Color(88, 55, 35));
        DrawCentered(batch, "Removal locked", this.RemovalBounds, Game1.smallFont, Color.White);
        if (removalLocked)
            DrawBorder(batch, this.RemovalBounds, Color.Gold, 4);
        if (this.FocusIndex == 14)
            DrawBorder(batch, this.RemovalBounds, Color.White, 2);

        batch.Draw(Game1.staminaRect, this.DoneBounds, new Color(54, 112, 63));
        DrawCentered(batch, this.RelayDone, this.DoneBounds, Game1.smallFont, Color.White);
        if (this.FocusIndex == 15)
            DrawBorder(batch, this.DoneBounds, Color.White, 3);
        // Drawn last so the cursor sits above the panel.
        this.drawMouse(batch);
    }

    /// <summary>
    /// Checks the groups in layout order and stops at the first hit. A click on a setting both
    /// moves focus there and sends the request, while Done closes the menu directly without going
    /// through SelectFocused.
    /// </summary>
    public override void receiveLeftClick(int x, int y, bool playSound = true)
    {
        for (int i = 0; i < this.RoleBounds.Length; i++)
        {
            if (this.RoleBounds[i].Contains(x, y))
            {
                this.FocusIndex = i;
                this.SelectFocused();
                return;
            }
        }
        for (int i = 0; i < this.ChannelBounds.Length; i++)
        {
            if (this.ChannelBounds[i].Contains(x, y))
            {
                this.FocusIndex = 2 + i;
                this.SelectFocused();
                return;
            }
        }
        for (int i = 0; i < this.DirectionBounds.Length; i++)
        {
            if (this.DirectionBounds[i].Contains(x, y))
            {
                this.FocusIndex = 10 + i;
                this.SelectFocused();
                return;
            }
        }
        if (this.RemovalBounds.Contains(x, y))
        {
            this.FocusIndex = 14;
            this.SelectFocused();
            return;
        }
        if (this.DoneBounds.Contains(x, y))
            this.exitThisMenu();
    }

    /// <summary>
    /// B closes, A applies the focused control, and the D-pad or left stick moves focus; any other
    /// button falls through to the base menu.
    /// </summary>
    public override void receiveGamePadButton(Buttons button)
    {
        switch (button)
        {
            case Buttons.B:
                this.exitThisMenu();
                break;
            case Buttons.A:
                this.SelectFocused();
                break;
            case Buttons.DPadLeft:
            case Buttons.LeftThumbstickLeft:
                this.MoveHorizontal(-1);
                break;
            case Buttons.DPadRight:
            case Buttons.LeftThumbstickRight:
                this.MoveHorizontal(1);
                break;
            case Buttons.DPadUp:
            case Buttons.LeftThumbstickUp:
                this.MoveVertical(-1);
                break;
            case Buttons.DPadDown:
            case Buttons.LeftThumbstickDown:
                this.MoveVertical(1);
                break;
            default:
                base.receiveGamePadButton(button);
                break;
        }
    }

    /// <summary>
    /// The cancel and menu bindings are checked first, then the action binding, Enter or Space. A
    /// key bound to both cancel and action therefore closes the menu. Arrow keys move focus.
    /// </summary>
    public override void receiveKeyPress(Keys key)
    {
        if (Game1.options.doesInputListContain(Game1.options.cancelButton, key) || Game1.options.doesInputListContain(Game1.options.menuButton, key))
        {
            this.exitThisMenu();
            return;
        }
        if (Game1.options.doesInputListContain(Game1.options.actionButton, key) || key == Keys.Enter || key == Keys.Space)
        {
            this.SelectFocused();
            return;
        }
        switch (key)
        {
            case Keys.Left:
                this.MoveHorizontal(-1);
                break;
            case Keys.Right:
                this.MoveHorizontal(1);
                break;
            case Keys.Up:
                this.MoveVertical(-1);
                break;
            case Keys.Down:
                this.MoveVertical(1);
                break;
            default:
                base.receiveKeyPress(key);
                break;
        }
    }

    /// <summary>
    /// Recenters on the new viewport and rebuilds the rectangles, since they hold absolute screen
    /// positions.
    /// </summary>
    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds)
    {
        this.xPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Width, MenuWidth);
        this.yPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Height, MenuHeight);
        this.UpdateLayout();
    }

    /// <summary>
    /// Turns FocusIndex into a setting and a value by subtracting the group's first index; for
    /// example, focus 7 becomes Channel with value 5.
    /// </summary>
    private void SelectFocused()
    {
        RelaySetting setting;
        int value;
        if (this.FocusIndex < 2)
        {
            value = this.FocusIndex;
            setting = RelaySetting.Role;
        }
        else if (this.FocusIndex < 10)
        {
            value = this.FocusIndex - 2;
            setting = RelaySetting.Channel;
        }
        else if (this.FocusIndex < 14)
        {
            value = this.FocusIndex - 10;
            setting = RelaySetting.Direction;
        }
        else if (this.FocusIndex == 14)
        {
            // Sends the opposite of the current lock (0 when locked, 1 when not), so pressing the
            // control toggles it.
            value = LogisticsSafetyContract.IsRemovalLocked(this.Device.modData) ? 0 : 1;
            setting = RelaySetting.Removal;
        }
        else
        {
            // Index 15 (Done) and any higher index close the menu instead of sending a request.
            this.exitThisMenu();
            return;
        }
        // Nothing changes locally; the sound reflects only whether the manager accepted the
        // request, and the result appears on the next draw.
        Game1.playSound(this.Manager.RequestSetting(this.Location, this.DeviceTile, this.Device, setting, value) ? "smallSelect" : "cancel");
    }

    /// <summary>
    /// Keeps focus inside its own group, and focus 14 and 15 form a two-entry group of their own.
    /// Channels move only within their row of four. Focus 5, for example, is relative 3, row 0,
    /// column 3; the row is kept, and only the column goes through WrapIndex with a count of 4.
    /// </summary>
    private void MoveHorizontal(int offset)
    {
        if (this.FocusIndex < 2)
            this.FocusIndex = MenuLayout.WrapIndex(this.FocusIndex, offset, this.RoleLabels.Length);
        else if (this.FocusIndex < 10)
        {
            int relative = this.FocusIndex - 2;
            int row = relative / 4;
            int column = MenuLayout.WrapIndex(relative % 4, offset, 4);
            this.FocusIndex = 2 + row * 4 + column;
        }
        else if (this.FocusIndex < 14)
            this.FocusIndex = 10 + MenuLayout.WrapIndex(this.FocusIndex - 10, offset, this.DirectionLabels.Length);
        else
            this.FocusIndex = 14 + MenuLayout.WrapIndex(this.FocusIndex - 14, offset, 2);
        Game1.playSound("shiny4");
    }

    /// <summary>
    /// Moves between groups from top to bottom: roles, first channel row, second channel row,
    /// directions, then the removal/Done row. Going up from the bottom row lands on the selected
    /// direction, and going up from the first channel row lands on the selected role, not on the
    /// same column. Up from the roles and down from the bottom row leave focus unchanged, though
    /// the sound still plays.
    /// </summary>
    private void MoveVertical(int offset)
    {
        if (offset < 0)
        {
            bool bottomRow = this.FocusIndex is 14 or 15;
            if (bottomRow)
                this.FocusIndex = 10 + (int)this.Direction;
            else if (this.FocusIndex >= 10 && this.FocusIndex < 14)
                this.FocusIndex = 6 + (this.FocusIndex - 10);
            else if (this.FocusIndex >= 6 && this.FocusIndex < 10)
                this.FocusIndex -= 4;
            else if (this.FocusIndex >= 2 && this.FocusIndex < 6)
                this.FocusIndex = (int)this.Role;
        }
        else
        {
            // Going down from the roles lands on the selected channel's column in the first row;
            // channel 6 gives 2 + 6 % 4 = 4. Going down from any direction always lands on the
            // removal button.
            if (this.FocusIndex < 2)
                this.FocusIndex = 2 + (int)this.Channel % 4;
            else if (this.FocusIndex < 6)
                this.FocusIndex += 4;
            else if (this.FocusIndex < 10)
                this.FocusIndex = 10 + (this.FocusIndex - 6);
            else if (this.FocusIndex < 14)
                this.FocusIndex = 14;
        }
        Game1.playSound("shiny4");
    }

    /// <summary>
    /// Each group is centered by subtracting its total width from the panel width. For the 720-wide
    /// panel: the roles span 2*220+18 = 458 and start 131 in. The channels span 3*94+76 = 358, the
    /// value of the constant, and start 181 in. The directions span 4*126+3*12 = 540 and start 90
    /// in, with a step of 138 = 126+12.
    /// </summary>
    private void UpdateLayout()
    {
        const int ChannelGroupWidth = 4 * 94 - (ChoiceSize - 58);
        const int DirectionWidth = 4 * 126 + 3 * 12;
        int roleLeft = xPositionOnScreen + (width - 2 * 220 - 18) / 2;
        for (int i = 0; i < this.RoleBounds.Length; i++)
            this.RoleBounds[i] = new Rectangle(roleLeft + i * 238, this.yPositionOnScreen + 110, 220, 50);
        int channelLeft = this.xPositionOnScreen + (this.width - ChannelGroupWidth) / 2;
        // Index i goes to column i % 4 and row i / 4, with rows 82 pixels apart, so channel 5 sits
        // in column 1 of the second row at y + 310.
        for (int i = 0; i < this.ChannelBounds.Length; i++)
            this.ChannelBounds[i] = new Rectangle(channelLeft + i % 4 * 94, this.yPositionOnScreen + 228 + i / 4 * 82, ChoiceSize, ChoiceSize);
        int directionLeft = this.xPositionOnScreen + (this.width - DirectionWidth) / 2;
        for (int i = 0; i < this.DirectionBounds.Length; i++)
            this.DirectionBounds[i] = new Rectangle(directionLeft + i * 138, this.yPositionOnScreen + 424, 126, 52);
        // 358 is the removal button (220), an 18-pixel gap and Done (120) added together, which
        // centers the pair.
        int actionLeft = this.xPositionOnScreen + (this.width - 358) / 2;
        this.RemovalBounds = new Rectangle(actionLeft, this.yPositionOnScreen + 548, 220, 54);
        this.DoneBounds = new Rectangle(this.RemovalBounds.Right + 18, this.RemovalBounds.Y, 120, 54);
    }

    /// <summary>
    /// Centers the text by its measured size; the resulting position can be fractional.
    /// </summary>
    private static void DrawCentered(SpriteBatch batch, string text, Rectangle bounds, SpriteFont font, Color color)
    {
        Vector2 size = font.MeasureString(text);
        batch.DrawString(font, text, new Vector2(bounds.Center.X - size.X / 2f, bounds.Center.Y - size.Y / 2f), color);
    }

    /// <summary>
    /// Draws four strips inside the bounds, so the border covers the button's edge rather than
    /// enlarging it; the corner pixels are drawn twice.
    /// </summary>
    private static void DrawBorder(SpriteBatch batch, Rectangle bounds, Color color, int thickness)
    {
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), color);
        batch.Draw(Game1.staminaRect, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), color);
    }
}
