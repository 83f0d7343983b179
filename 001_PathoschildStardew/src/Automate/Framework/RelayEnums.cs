namespace Pathoschild.Stardew.Automate.Framework;

/// <summary>The result of a logistics route audit; sent between host and clients, so the values are fixed.</summary>
public enum RouteSafetyResult
{
    Safe = 0,
    Cycle = 1,
    HopLimitExceeded = 2,
    NodeBudgetExceeded = 3,
    EdgeBudgetExceeded = 4,
    RuleBudgetExceeded = 5
}

/// <summary>A relay setting edited through the menu or a multiplayer request.</summary>
public enum RelaySetting
{
    Role = 0,
    Channel = 1,
    Direction = 2,
    Removal = 3
}
