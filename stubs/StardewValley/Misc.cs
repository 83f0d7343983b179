// Stands in for the game's small support types: IInventory/Inventory, NetMutex, ModDataDictionary and the Tools namespace.
namespace StardewValley.Inventories
{
    /// <summary>A list of item slots; a slot may be null.</summary>
    public interface IInventory : IList<Item> { }

    public class Inventory : List<Item>, IInventory { }
}

namespace StardewValley.Network
{
    /// <summary>A lock on a shared object (a chest while its menu is open). One process holds the world, so a request is answered at once.</summary>
    public class NetMutex
    {
        private bool locked;
        public void Update(IEnumerable<Farmer> farmers) { }
        public bool IsLocked() => this.locked;
        public void RequestLock(Action? acquired = null, Action? failed = null)
        {
            if (this.locked) { failed?.Invoke(); return; }
            this.locked = true;
            acquired?.Invoke();
        }
        public void ReleaseLock() => this.locked = false;
    }
}

namespace StardewValley.Mods
{
    /// <summary>Custom string data that mods attach to items, terrain features and locations.</summary>
    public class ModDataDictionary : Dictionary<string, string>
    {
        public IEnumerable<KeyValuePair<string, string>> Pairs => this;
        public string? GetValueOrDefault(string key, string? defaultValue = null) => this.TryGetValue(key, out string? value) ? value : defaultValue;
    }
}

namespace StardewValley.Tools
{
    /// <summary>A tool (nothing in these parts uses tools; the namespace is imported).</summary>
    public abstract class Tool : Item { }
}
