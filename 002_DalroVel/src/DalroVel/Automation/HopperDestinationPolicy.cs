namespace DalroVel.Automation;

internal static class HopperDestinationPolicy
{
    /// <summary>
    /// Vanilla merging into an existing stack is allowed only when the destination neither applies hopper filters nor is a fridge.
    /// </summary>
    internal static bool CanMergeDirectly(bool filteringEnabled, bool destinationIsFridge, bool hasExistingStack)
        => !filteringEnabled && !destinationIsFridge && hasExistingStack;
}
