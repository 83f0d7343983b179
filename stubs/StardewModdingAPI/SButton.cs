// Stand-in for the mod loader's input types: SButton (keyboard values mirror MonoGame Keys), its extensions and the cursor.
using Microsoft.Xna.Framework;

namespace StardewModdingAPI
{
    /// <summary>A keyboard key, mouse button or controller button.</summary>
    public enum SButton
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Pause = 19, CapsLock = 20, Escape = 27, Space = 32,
        PageUp = 33, PageDown = 34, End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40,
        Select = 41, Print = 42, Execute = 43, PrintScreen = 44, Insert = 45, Delete = 46, Help = 47,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftWindows = 91, RightWindows = 92, Apps = 93, Sleep = 95,
        NumPad0 = 96, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        Multiply = 106, Add = 107, Separator = 108, Subtract = 109, Decimal = 110, Divide = 111,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        NumLock = 144, Scroll = 145,
        LeftShift = 160, RightShift = 161, LeftControl = 162, RightControl = 163, LeftAlt = 164, RightAlt = 165,
        OemSemicolon = 186, OemPlus = 187, OemComma = 188, OemMinus = 189, OemPeriod = 190, OemQuestion = 191,
        OemTilde = 192, OemOpenBrackets = 219, OemPipe = 220, OemCloseBrackets = 221, OemQuotes = 222,
        MouseLeft = 1000, MouseRight = 1001, MouseMiddle = 1002, MouseX1 = 1003, MouseX2 = 1004,
        ControllerA = 2000, ControllerB, ControllerX, ControllerY, ControllerBack, ControllerStart,
        LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, LeftStick, RightStick,
        DPadUp, DPadDown, DPadLeft, DPadRight
    }

    public static class SButtonExtensions
    {
        /// <summary>Whether the button does the game's action (check/open/harvest).</summary>
        public static bool IsActionButton(this SButton button) => button is SButton.MouseRight or SButton.ControllerA or SButton.X;

        /// <summary>Whether the button uses the tool or places the held item.</summary>
        public static bool IsUseToolButton(this SButton button) => button is SButton.MouseLeft or SButton.C or SButton.ControllerX;
    }

    /// <summary>Where the cursor was when a button was pressed.</summary>
    public interface ICursorPosition
    {
        Vector2 Tile { get; }
        Vector2 GrabTile { get; }
        Vector2 ScreenPixels { get; }
        Vector2 GetScaledScreenPixels();
    }
}
