/*
 * Keeps router and hopper settings as string entries in each object's ModDataDictionary, parsed
 * with invariant culture so all players read the same values. ItemRouterContract reads and writes
 * a router's input side, default output and per-item and per-category output rules. Its setters
 * keep two rules: the default output never equals the input, and no rule points back at the input.
 * LogisticsSafetyContract and LogisticsRemovalPolicy turn hopper ownership and removal-lock flags
 * into fragility and tool decisions. CardinalConnectionPolicy does the tile geometry for
 * side-by-side neighbours, and MachineInventoryAccess reports whether a machine's replicated
 * fields have finished syncing.
 */
using Microsoft.Xna.Framework;
using Netcode;
using Newtonsoft.Json;
using Pathoschild.Stardew.Automate;
using HarmonyLib;
using DalroVel.Multiplayer;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Mods;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using Object = StardewValley.Object;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Runtime.ExceptionServices;
using System.Reflection;

namespace DalroVel.Automation;

public static class ItemRouterContract
{
    public const int SchemaVersion = 4;
    public const string ItemId = "garnovex.WelraRix_Router";
    public const string QualifiedItemId = "(BC)garnovex.WelraRix_Router";
    public const string RecipeName = "Fjord Router";
    private const string Prefix = "garnovex.WelraRix/Router";

    /// <summary>
    /// Every key shares the prefix, e.g. SchemaKey is the prefix followed by "/Schema".
    /// </summary>
    public const string SchemaKey = Prefix + "/Schema";
    public const string OwnerKey = Prefix + "/OwnerId";
    public const string InputKey = Prefix + "/Input";
    public const string DefaultOutputKey = Prefix + "/DefaultOutput";
    public const string RulesKey = Prefix + "/Rules";
    public const string CategoryRulesKey = Prefix + "/CategoryRules";

    /// <summary>
    /// This is an exact, case-sensitive match against the qualified id, type prefix included.
    /// </summary>
    public static bool IsRouter(string qualifiedItemId) => qualifiedItemId == QualifiedItemId;

    /// <summary>
    /// A missing or unparsable owner reads as 0, which IsConfigured and Configure treat as having
    /// no owner.
    /// </summary>
    public static long ReadOwnerId(ModDataDictionary data) =>
        long.TryParse(
            data.GetValueOrDefault(OwnerKey),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out long ownerId
        ) ? ownerId : 0L;


    /// <summary>
    /// When the input entry is missing or invalid, the input falls back to Up.
    /// </summary>
    public static RelayDirection ReadInput(ModDataDictionary data) =>
        ReadDirection(data.GetValueOrDefault(InputKey), RelayDirection.Up);

    /// <summary>
    /// The parse ignores case; a missing or invalid default output becomes the side opposite the
    /// current input.
    /// </summary>
    public static RelayDirection ReadDefaultOutput(ModDataDictionary data) =>
        Enum.TryParse(data.GetValueOrDefault(DefaultOutputKey), true, out RelayDirection direction)
            ? direction
            : Opposite(ReadInput(data));

    public static Dictionary<string, RelayDirection> ReadRules(ModDataDictionary data) => ReadRuleMap(data, RulesKey);

    public static Dictionary<string, RelayDirection> ReadCategoryRules(ModDataDictionary data) => ReadRuleMap(data, CategoryRulesKey);

    private static Dictionary<string, RelayDirection> ReadRuleMap(ModDataDictionary data, string key)
    {
        try
        {
            // A missing entry is parsed as "{}", and a stored JSON null gives an empty ordinal map
            // instead of null.
            return JsonConvert.DeserializeObject<Dictionary<string, RelayDirection>>(data.GetValueOrDefault(key) ?? "{}") ??
                new Dictionary<string, RelayDirection>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty map. The next write of that map then removes the key,
            // which drops the corrupt text.
            return new Dictionary<string, RelayDirection>(StringComparer.Ordinal);
        }
    }

    public static bool IsConfigured(ModDataDictionary data) =>
        int.TryParse(
            data.GetValueOrDefault(SchemaKey),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int schema
        ) &&
        schema == SchemaVersion &&
        ReadOwnerId(data) != 0L;

    public static void Configure(ModDataDictionary data, long ownerId)
    {
        // With a zero owner the data is left untouched, so the router still counts as
        // unconfigured.
        if (ownerId == 0L) return;

        RelayDirection input = ReadInput(data);
        RelayDirection output = ReadDefaultOutput(data);
        // This repairs stored data where the output equals the input, so Configure always leaves
        // the two different.
        if (output == input) output = Opposite(input);

        // The normalized input and output are written back even when they were read from
        // fallbacks, so later reads no longer depend on defaults.
        data[SchemaKey] = SchemaVersion.ToString(CultureInfo.InvariantCulture);
        data[OwnerKey] = ownerId.ToString(CultureInfo.InvariantCulture);
        data[InputKey] = input.ToString();
        data[DefaultOutputKey] = output.ToString();
        Dictionary<string, RelayDirection> itemRules = ReadRules(data);
        // The keys are copied into a list first, because removing entries while enumerating the
        // live Keys collection would throw.
        foreach (string key in new List<string>(itemRules.Keys))
            if (itemRules[key] == input) itemRules.Remove(key);
        WriteRuleMap(data, RulesKey, itemRules);
        Dictionary<string, RelayDirection> categoryRules = ReadCategoryRules(data);
        foreach (string key in new List<string>(categoryRules.Keys))
            if (categoryRules[key] == input) categoryRules.Remove(key);
        WriteRuleMap(data, CategoryRulesKey, categoryRules);
    }

    public static bool SetInput(ModDataDictionary data, RelayDirection input)
    {
        // This rejects integers cast to RelayDirection that match no named member.
        if (!Enum.IsDefined(typeof(RelayDirection), input)) return false;
        data[InputKey] = input.ToString();
        // Changing the input can collide with the old default output; in that case the output is
        // moved to the opposite side.
        if (ReadDefaultOutput(data) == input) data[DefaultOutputKey] = Opposite(input).ToString();
        RemoveDirection(data, RulesKey, input);
        RemoveDirection(data, CategoryRulesKey, input);
        return true;
    }

    public static bool SetDefaultOutput(ModDataDictionary data, RelayDirection output)
    {
        // Only the input side is refused; no other check is made here.
        if (output == ReadInput(data)) return false;
        data[DefaultOutputKey] = output.ToString();
        return true;
    }

    public static bool SetRule(ModDataDictionary data, string qualifiedItemId, RelayDirection? output)
    {
        // A null output means "remove the rule". Null never equals the input, so removal always
        // passes this check unless the id is blank.
        if (string.IsNullOrWhiteSpace(qualifiedItemId) || output == ReadInput(data)) return false;
        Dictionary<string, RelayDirection> rules = ReadRules(data);
        if (!output.HasValue) rules.Remove(qualifiedItemId);
        else rules[qualifiedItemId] = output.Value;
        WriteRuleMap(data, RulesKey, rules);
        return true;
    }

    public static bool SetCategoryRule(ModDataDictionary data, string categoryKey, RelayDirection? output)
    {
        if (string.IsNullOrWhiteSpace(categoryKey) || output == ReadInput(data)) return false;
        Dictionary<string, RelayDirection> rules = ReadCategoryRules(data);
        if (!output.HasValue) rules.Remove(categoryKey);
        else rules[categoryKey] = output.Value;
        WriteRuleMap(data, CategoryRulesKey, rules);
        return true;
    }

    /// <summary>
    /// Maps value n to (n + 2) mod 4, e.g. 1 becomes 3 and 3 becomes 5 mod 4 = 1, so applying it
    /// twice returns the start.
    /// </summary>
    public static RelayDirection Opposite(RelayDirection direction) => (RelayDirection)(((int)direction + 2) % 4);

    private static RelayDirection ReadDirection(string raw, RelayDirection fallback)
    {
        return Enum.TryParse(raw, true, out RelayDirection direction) ? direction : fallback;
    }

    private static void RemoveDirection(ModDataDictionary data, string key, RelayDirection direction)
    {
        // This goes through ReadRuleMap, so unreadable JSON is treated as empty and is removed by
        // the write below.
        Dictionary<string, RelayDirection> rules = ReadRuleMap(data, key);
        foreach (string target in new List<string>(rules.Keys))
            if (rules[target] == direction) rules.Remove(target);
        WriteRuleMap(data, key, rules);
    }

    private static void WriteRuleMap(ModDataDictionary data, string key, Dictionary<string, RelayDirection> rules)
    {
        // An empty map deletes the key instead of storing "{}", so an absent key and no rules look
        // the same.
        if (rules.Count == 0) data.Remove(key);
        else data[key] = JsonConvert.SerializeObject(rules, Formatting.None);
    }
}

/// <summary>Pure invariants for physical Router/hopper control in multiplayer.</summary>
public static class LogisticsSafetyContract
{
    /// <summary>
    /// The three hopper flags count as set only when their value equals "true", ignoring case.
    /// </summary>
    public const string LeftHopperKey = "RotatableHoppers.LeftHopper";
    public const string UpHopperKey = "RotatableHoppers.UpHopper";
    public const string RightHopperKey = "RotatableHoppers.RightHopper";
    public const string HopperOwnerKey = "garnovex.WelraRix/HopperOwnerId";
    public const string RemovalLockedKey = "garnovex.WelraRix/RemovalLocked";
    public const string LegacyRemovalAllowedKey = "garnovex.WelraRix/RemovalAllowed";

    public static long ReadHopperOwnerId(ModDataDictionary data) =>
        long.TryParse(
            data.GetValueOrDefault(HopperOwnerKey),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out long ownerId
        ) ? ownerId : 0L;

    public static void SetHopperOwnerId(ModDataDictionary data, long ownerId)
    {
        // An owner of 0 clears the entry, so ReadHopperOwnerId returns 0 for it again.
        if (ownerId == 0L)
            data.Remove(HopperOwnerKey);
        else
            data[HopperOwnerKey] = ownerId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The flag is true when at least one of the left, up or right flags is "true"; the others may
    /// be missing.
    /// </summary>
    public static bool HasDirectionalHopperFlag(ModDataDictionary data) =>
        string.Equals(data.GetValueOrDefault(LeftHopperKey), "true", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(data.GetValueOrDefault(UpHopperKey), "true", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(data.GetValueOrDefault(RightHopperKey), "true", StringComparison.OrdinalIgnoreCase);

    public static bool IsRemovalLocked(ModDataDictionary data) =>
        string.Equals(data.GetValueOrDefault(RemovalLockedKey), "true", StringComparison.OrdinalIgnoreCase);

    public static void ApplyManualRemovalLock(ModDataDictionary data, bool locked)
    {
        // Unlocking deletes the key rather than writing "false", and IsRemovalLocked reads a
        // missing key as unlocked.
        if (locked)
            data[RemovalLockedKey] = "true";
        else
            data.Remove(RemovalLockedKey);

        // Remove the old removable-only flag even when unlocking.
        data.Remove(LegacyRemovalAllowedKey);
    }
}

/// <summary>Pure Stardew placement/removal policy for Logistics devices.</summary>
public static class LogisticsRemovalPolicy
{
    public const int ProtectedFragility = Object.fragility_Indestructable;
    public const int RemovableFragility = Object.fragility_Removable;

    /// <summary>
    /// A freshly placed device always starts unlocked. Only an already-placed device keeps its
    /// saved lock.
    /// </summary>
    public static bool NormalizeLocked(bool newlyPlaced, bool persistedLocked) =>
        !newlyPlaced && persistedLocked;

    /// <summary>
    /// A locked device gets the game's indestructible fragility; an unlocked one gets the removable
    /// value.
    /// </summary>
    public static int GetFragility(bool removalLocked) =>
        removalLocked ? ProtectedFragility : RemovableFragility;

    /// <summary>
    /// Any real configuration change locks the device, and an unchanged configuration leaves the
    /// lock as it was.
    /// </summary>
    public static bool ShouldLockAfterConfigurationChange(bool changed) => changed;

    public static bool ShouldRejectToolAction(bool removalLocked) => removalLocked;
}

internal static class CardinalConnectionPolicy
{
    /// <summary>
    /// The step must have a Manhattan length of exactly 1, e.g. (1,0) or (0,-1); (1,1) and (0,0)
    /// fail.
    /// </summary>
    internal static bool IsCardinalStep(int offsetX, int offsetY) =>
        Math.Abs(offsetX) + Math.Abs(offsetY) == 1;

    internal static bool IsCardinalPerimeterTile(
        int x,
        int y,
        int areaX,
        int areaY,
        int areaWidth,
        int areaHeight)
    {
        // These test whether the tile lies within the area's columns or rows, using half-open
        // ranges.
        bool inX = x >= areaX && x < areaX + areaWidth;
        bool inY = y >= areaY && y < areaY + areaHeight;

        // Example: an area at (10,20), 2 wide and 3 tall. (10,19) is directly above it and passes;
        // (12,22) is directly right of it and passes; the diagonal corner (12,23) is in neither
        // range and fails.
        return (inX && (y == areaY - 1 || y == areaY + areaHeight)) ||
               (inY && (x == areaX - 1 || x == areaX + areaWidth));
    }
}

/// <summary>
/// Whether a processing machine's replicated fields have no pending network changes.
/// </summary>
internal static class MachineInventoryAccess
{
    /// <summary>
    /// All four replicated fields must be settled, so one pending change in any of them makes the
    /// machine count as unsettled.
    /// </summary>
    internal static bool IsSettled(StardewValley.Object machine) =>
        InventoryReplication.IsSettled(machine.heldObject) &&
        InventoryReplication.IsSettled(machine.readyForHarvest) &&
        InventoryReplication.IsSettled(machine.lastInputItem) &&
        InventoryReplication.IsSettled(machine.lastOutputRuleId);
}
