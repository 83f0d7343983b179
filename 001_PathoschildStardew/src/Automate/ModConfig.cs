namespace Pathoschild.Stardew.Automate;

/// <summary>The parent mod's settings (config.json).</summary>
public sealed class ModConfig
{
    /// <summary>Whether machines, chests, relays and routers are automated.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How often automation runs, in update ticks.</summary>
    public int AutomationInterval { get; set; } = 60;
}
