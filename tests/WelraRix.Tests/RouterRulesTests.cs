/*
 * Calls the routing, category, edit-permission and graph-audit policies and the router's mod-data
 * contract directly. No game or fixture is involved, so every rule is checked on plain
 * dictionaries, numbers and a bare ModDataDictionary.
 */
using DalroVel.Automation;
using Pathoschild.Stardew.Automate.Framework;
using StardewValley.Mods;
using Xunit;

namespace WelraRix.Tests;

/// <summary>The routing, editing and safety rules the relays and routers rest on.</summary>
public class RouterRulesTests
{
    [Fact]
    public void RoutingPrefersItemRuleThenCategoryAndNeverSendsBack()
    {
        var items = new Dictionary<string, int> { ["(O)613"] = 1 };
        var categories = new Dictionary<string, int> { ["fruit"] = 3, ["vegetables"] = 0 };

        // Resolve is called with input 0 and default output 2. Apple (613) has an item rule
        // pointing to 1, and that wins over its fruit category rule pointing to 3.
        Assert.Equal(1, RouterRoutingPolicy.Resolve(0, 2, items, categories, "(O)613", "fruit"));
        // An item with no item rule falls back to its category: fruit gives 3.
        Assert.Equal(3, RouterRoutingPolicy.Resolve(0, 2, items, categories, "(O)634", "fruit"));
        // Neither an item rule nor a category rule matches "resources", so the default output 2 is
        // returned.
        Assert.Equal(2, RouterRoutingPolicy.Resolve(0, 2, items, categories, "(O)388", "resources"));
        // A matching rule that points back at the input stops the item instead of falling through.
        Assert.Null(RouterRoutingPolicy.Resolve(0, 2, items, categories, "(O)24", "vegetables"));
    }

    [Fact]
    public void ItemCategoryKeysPreferTheForageTag()
    {
        // Category number -79 maps to "fruit". The forage tag overrides that key, and an unlisted
        // number gives "other".
        Assert.Equal("fruit", RouterItemCategoryPolicy.GetKey(-79));
        Assert.Equal("forage", RouterItemCategoryPolicy.GetKey(-79, hasForageTag: true));
        Assert.Equal("other", RouterItemCategoryPolicy.GetKey(12345));
    }

    [Fact]
    public void RelayEditsAreRangeCheckedAndOwnerGated()
    {
        var current = new RelayConfiguration(0, 0, 0);
        // Channel 7 is accepted and 8 is refused. A refused edit leaves updated equal to the
        // unchanged current configuration.
        Assert.True(RelayEditPolicy.TryApply(current, RelaySetting.Channel, 7, out var updated));
        Assert.Equal(7, updated.Channel);
        Assert.False(RelayEditPolicy.TryApply(current, RelaySetting.Channel, 8, out updated));
        Assert.Equal(current, updated);
        // The Removal setting cannot be set to 1 through TryApply.
        Assert.False(RelayEditPolicy.TryApply(current, RelaySetting.Removal, 1, out _));

        // Equal first and second ids may edit, unless both are 0. A first id equal to the third
        // may also edit, and any other id may not.
        Assert.True(RelayEditPolicy.CanEdit(5, 5, 1));
        Assert.True(RelayEditPolicy.CanEdit(1, 5, 1));
        Assert.False(RelayEditPolicy.CanEdit(6, 5, 1));
        Assert.False(RelayEditPolicy.CanEdit(0, 0, 1));
    }

    [Fact]
    public void RouteAuditFindsCyclesAndHopLimits()
    {
        var chain = new Dictionary<int, HashSet<int>> { [1] = new() { 2 }, [2] = new() { 3 } };
        // The chain 1→2→3 takes two hops. A hop limit of 2 passes, a limit of 1 fails, and a node
        // budget of 2 is too small for its three nodes.
        Assert.Equal(RouteSafetyResult.Safe, TransferRouteGraphPolicy.Audit(chain, 2, 100));
        Assert.Equal(RouteSafetyResult.HopLimitExceeded, TransferRouteGraphPolicy.Audit(chain, 1, 100));
        Assert.Equal(RouteSafetyResult.NodeBudgetExceeded, TransferRouteGraphPolicy.Audit(chain, 5, 2));

        // Adding 3→1 closes the loop 1→2→3→1, which generous limits still report as Cycle. A
        // self-edge 4→4 counts as a cycle even though node 4 is absent from the graph.
        chain[3] = new() { 1 };
        Assert.Equal(RouteSafetyResult.Cycle, TransferRouteGraphPolicy.Audit(chain, 5, 100));
        Assert.True(TransferRouteGraphPolicy.WouldCreateCycle(4, 4, chain));
    }

    [Fact]
    public void RouterSettingsNeverRouteBackToTheInput()
    {
        var data = new ModDataDictionary();
        // A rule pointing Left is stored first. Once Left becomes the input, that rule is gone,
        // the default output reads Right, and Left is refused as the default output.
        Assert.True(ItemRouterContract.SetRule(data, "(O)613", RelayDirection.Left));
        Assert.True(ItemRouterContract.SetInput(data, RelayDirection.Left));

        Assert.Equal(RelayDirection.Right, ItemRouterContract.ReadDefaultOutput(data));
        Assert.Empty(ItemRouterContract.ReadRules(data));
        Assert.False(ItemRouterContract.SetDefaultOutput(data, RelayDirection.Left));

        // Configure marks the data as set up and stores the owner id as given, including a
        // negative one.
        ItemRouterContract.Configure(data, ownerId: -42);
        Assert.True(ItemRouterContract.IsConfigured(data));
        Assert.Equal(-42, ItemRouterContract.ReadOwnerId(data));
    }
}
