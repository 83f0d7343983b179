namespace Pathoschild.Stardew.Automate.Framework.Machines;

/// <summary>Represents the upgraded-keg batch row that should be tested before accepting items.</summary>
/// <param name="ItemId">The fully qualified item being tested.</param>
/// <param name="AvailableCount">The count of that item the keg can actually take.</param>
/// <param name="Capacity">The number of processing slots available for that item.</param>
internal readonly record struct KegBatchPlan(string ItemId, int AvailableCount, int Capacity);
