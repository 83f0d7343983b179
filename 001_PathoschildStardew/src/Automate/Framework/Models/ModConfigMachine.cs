namespace Pathoschild.Stardew.Automate.Framework.Models;

/// <summary>A machine type's override: whether it automates and its priority in a group (higher goes first).</summary>
internal class ModConfigMachine
{
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; }
}
