// Stands in for the game's art: plain generated textures, the glyph-atlas fonts, and item/object drawing as sprites or plain squares.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Objects;

namespace StardewValley;

internal static class Sprites
{
    private static readonly Dictionary<string, Texture2D> Generated = new();
    private static readonly Dictionary<string, ulong> FailedUntil = new();

    /// <summary>A one-colour texture (white ones are tinted when drawn).</summary>
    public static Texture2D Solid(GraphicsDevice device, int width, int height, Color color)
    {
        Texture2D texture = new(device, width, height);
        texture.SetData(Enumerable.Repeat(color, width * height).ToArray());
        return texture;
    }

    /// <summary>The game's own placeholder for a texture it lacks (null without a graphics device).</summary>
    public static Texture2D? Placeholder(string name)
    {
        if (Game1.Device is not GraphicsDevice device)
            return null;
        if (!Generated.TryGetValue(name, out Texture2D? texture))
            Generated[name] = texture = name switch
            {
                "LooseSprites/Cursors" => Game1.mouseCursors,
                "Maps/MenuTiles" => Game1.menuTexture,
                _ => Solid(device, 64, 64, new Color(245, 225, 180)),
            };
        return texture;
    }

    /// <summary>The monospace glyph atlas (ASCII 32–126 in rows of 16 cells) as a font, '?' for other characters.</summary>
    public static SpriteFont LoadFont(GraphicsDevice device)
    {
        using Stream stream = typeof(Sprites).Assembly.GetManifestResourceStream("font.png") ?? throw new InvalidOperationException("The font atlas is missing.");
        Texture2D atlas = Texture2D.FromStream(device, stream);
        Color[] pixels = new Color[atlas.Width * atlas.Height];
        atlas.GetData(pixels);
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Color.FromNonPremultiplied(pixels[i].R, pixels[i].G, pixels[i].B, pixels[i].A);
        atlas.SetData(pixels);
        int cellWidth = atlas.Width / 16, cellHeight = atlas.Height / 6;
        List<Rectangle> bounds = new(), cropping = new();
        List<char> chars = new();
        List<Vector3> kerning = new();
        for (char c = ' '; c <= '~'; c++)
        {
            int i = c - ' ';
            bounds.Add(new Rectangle(i % 16 * cellWidth, i / 16 * cellHeight, cellWidth, cellHeight));
            cropping.Add(new Rectangle(0, 0, cellWidth, cellHeight));
            chars.Add(c);
            kerning.Add(new Vector3(0, cellWidth, 0));
        }
        return new SpriteFont(atlas, bounds, cropping, chars, cellHeight, 0, kerning, '?');
    }

    /// <summary>A texture asset, or null if it can't be loaded (retried every 10 seconds).</summary>
    public static Texture2D? TryTexture(string? name)
    {
        if (string.IsNullOrEmpty(name) || Game1.Device is null || FailedUntil.GetValueOrDefault(name) > Game1.ticks)
            return null;
        try { return Game1.content.Load<Texture2D>(name); }
        catch (Exception) { FailedUntil[name] = Game1.ticks + 600; return null; }
    }

    /// <summary>A stable colour for an item ID.</summary>
    public static Color ColorFor(string id)
    {
        int hash = id.Aggregate(17, (h, c) => h * 31 + c);
        return new Color(80 + (hash & 0x7F), 80 + ((hash >> 7) & 0x7F), 80 + ((hash >> 14) & 0x7F));
    }

    /// <summary>An item in a square: its sprite from its data texture, else a plain coloured square with its initials.</summary>
    public static void DrawItem(SpriteBatch b, Item item, Rectangle dest, Color tint)
    {
        Object? obj = item as Object;
        bool big = obj?.bigCraftable.Value == true;
        string? textureName = obj is null ? null : big
            ? Game1.bigCraftableData.TryGetValue(obj.ItemId, out var bc) ? bc.Texture : null
            : Game1.objectData.TryGetValue(obj.ItemId, out var o) ? o.Texture : null;
        if (TryTexture(textureName) is Texture2D texture)
        {
            int w = 16, h = big ? 32 : 16, columns = Math.Max(1, texture.Width / w);
            Rectangle source = new(item.ParentSheetIndex % columns * w, item.ParentSheetIndex / columns * h, w, h);
            Rectangle target = big ? new Rectangle(dest.X + dest.Width / 4, dest.Y, dest.Width / 2, dest.Height) : dest;
            b.Draw(texture, target, source, tint);
            return;
        }
        Color color = item is ColoredObject colored ? colored.color.Value : Menus.TailoringMenu.GetDyeColor(item) ?? ColorFor(item.QualifiedItemId);
        int inset = dest.Width / 8;
        b.Draw(Game1.staminaRect, new Rectangle(dest.X + inset, dest.Y + inset, dest.Width - 2 * inset, dest.Height - 2 * inset), Color.Black * (tint.A / 255f));
        b.Draw(Game1.staminaRect, new Rectangle(dest.X + inset + 2, dest.Y + inset + 2, dest.Width - 2 * inset - 4, dest.Height - 2 * inset - 4), color * (tint.A / 255f));
        string initials = string.Concat(item.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]).Take(3));
        if (Game1.tinyFont is not null && dest.Width >= 32)
            b.DrawString(Game1.tinyFont, initials, new Vector2(dest.X + inset + 4, dest.Y + inset + 2), Color.Black * (tint.A / 255f));
    }

    /// <summary>An object on its tile (a big craftable stands one tile tall above it), with its machine state.</summary>
    public static void DrawObject(SpriteBatch b, Object obj, Rectangle tile)
    {
        DrawItem(b, obj, tile, Color.White);
        if (obj.heldObject.Value is Object held && obj is not Chest)
        {
            if (obj.readyForHarvest.Value)
                DrawItem(b, held, new Rectangle(tile.X + 16, tile.Y - 36, 32, 32), Color.White);
            else
                b.Draw(Game1.staminaRect, new Rectangle(tile.X + 8, tile.Bottom - 10, 48, 6), Color.Orange);
        }
        if (obj is Chest { SpecialChestType: Chest.SpecialChestTypes.AutoLoader })
            b.Draw(Game1.staminaRect, new Rectangle(tile.Center.X - 4, tile.Bottom - 8, 8, 8), Color.DarkSlateGray);
    }
}
