// Stands in for the game's Item and Object (StardewValley): data-driven items with stacks, quality and context tags.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Mods;

namespace StardewValley;

public enum StackDrawType { Hide, Draw, HideButShowQuality, Draw_OneInclusive }

/// <summary>Anything that can sit in an inventory.</summary>
public abstract class Item : INetObject<NetFields>
{
    public NetFields NetFields { get; } = new();
    public ModDataDictionary modData { get; } = new();
    public string ItemId { get; set; } = "";
    public virtual string TypeDefinitionId => "(O)";
    public string QualifiedItemId => this.TypeDefinitionId + this.ItemId;
    private int stack = 1;
    public int Stack { get => this.stack; set => this.stack = Math.Max(0, value); }
    public string Name { get; set; } = "";
    public virtual string DisplayName => this.Name;
    public int Quality { get; set; }
    public int Category { get; set; }
    public int ParentSheetIndex { get; set; }

    public virtual int maximumStackSize() => 999;
    public abstract Item getOne();

    public virtual bool canStackWith(Item other) =>
        other is not null && other != this && other.QualifiedItemId == this.QualifiedItemId && other.Quality == this.Quality
        && other.Name == this.Name && this.maximumStackSize() > 1 && other.maximumStackSize() > 1;

    /// <summary>Moves as much of <paramref name="other"/> onto this stack as fits; returns what is left of it.</summary>
    public int addToStack(Item other)
    {
        int moved = Math.Max(0, Math.Min(other.Stack, this.maximumStackSize() - this.Stack));
        this.Stack += moved;
        return other.Stack - moved;
    }

    /// <summary>
    /// Only tags built from the id, category and quality are produced here; the tags listed in the
    /// item's ObjectData ContextTags are left out, unlike the game, which includes them.
    /// </summary>
    public virtual IEnumerable<string> GetContextTags()
    {
        yield return "id_" + this.QualifiedItemId.ToLowerInvariant();
        yield return "category_" + this.Category;
        if (CategoryNames.TryGetValue(this.Category, out string? name))
            yield return "category_" + name;
        yield return "quality_" + (this.Quality switch { 1 => "silver", 2 => "gold", 4 => "iridium", _ => "none" });
    }

    private static readonly Dictionary<int, string> CategoryNames = new()
    {
        [-2] = "gems", [-4] = "fish", [-5] = "egg", [-6] = "milk", [-7] = "cooking", [-8] = "crafting", [-9] = "big_craftable",
        [-12] = "minerals", [-15] = "metal_resources", [-16] = "building_resources", [-26] = "artisan_goods",
        [-74] = "seeds", [-75] = "vegetables", [-79] = "fruits", [-80] = "flowers", [-81] = "greens", [-24] = "furniture",
    };

    /// <summary>A tag with a leading '!' matches when the item lacks it.</summary>
    public bool HasContextTag(string tag) =>
        tag.StartsWith('!') ? !this.GetContextTags().Contains(tag[1..]) : this.GetContextTags().Contains(tag);

    /// <summary>Draws the item's sprite (or a plain coloured square with its initials) and its stack.</summary>
    public virtual void drawInMenu(SpriteBatch spriteBatch, Vector2 location, float scaleSize, float transparency, float layerDepth, StackDrawType drawStackNumber, Color color, bool drawShadow)
    {
        // drawShadow is ignored and no quality star is drawn here, unlike the game's object
        // drawing, which adds the quality icon.
        int size = (int)(64 * scaleSize);
        Sprites.DrawItem(spriteBatch, this, new Rectangle((int)location.X, (int)location.Y, size, size), color * transparency);
        if (drawStackNumber != StackDrawType.Hide && (this.Stack > 1 || drawStackNumber == StackDrawType.Draw_OneInclusive) && Game1.tinyFont is not null)
        {
            Vector2 text = Game1.tinyFont.MeasureString(this.Stack.ToString()) * 0.75f, at = location + new Vector2(size - text.X - 3, size - text.Y - 1);
            spriteBatch.DrawString(Game1.tinyFont, this.Stack.ToString(), at + Vector2.One, Color.Black * transparency, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 1);
            spriteBatch.DrawString(Game1.tinyFont, this.Stack.ToString(), at, Color.White * transparency, 0, Vector2.Zero, 0.75f, SpriteEffects.None, 1);
        }
    }

    public override string ToString() => $"{this.QualifiedItemId} x{this.Stack}";
}
