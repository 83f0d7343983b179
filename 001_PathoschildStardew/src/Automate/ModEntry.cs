/*
 * Wires the parent mod together and feeds the game the content it needs. Entry builds the machine
 * manager first, then the router and relay managers on its automation factory, then the hosted
 * modules and the API over all of them. After that, game events drive everything. Save load and
 * day start reset the groups. On the host, each automation interval runs the machine groups before
 * the relays. Object and floor changes queue a rescan of their location. Asset requests add the
 * textures, the relay, router and pathway items, their recipes, and upgraded keg copies. Those
 * kegs carry the batch maximum that GenericObjectMachine.BatchCapacity reads under the same key.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Pathoschild.Stardew.Automate.Framework;
using Pathoschild.Stardew.Automate.Hosting;
using Pathoschild.Stardew.Common.Integrations.GenericModConfigMenu;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.FloorsAndPaths;
using StardewValley.GameData.Machines;
using StardewValley.GameData.Objects;
using StardewValley.GameData.Shops;
using DalroVel.Automation;
using SObject = StardewValley.Object;

namespace Pathoschild.Stardew.Automate;

/// <summary>The parent mod's entry point: wires automation, relays, routers, pathways, the hosted modules and the content.</summary>
public sealed class ModEntry : Mod, IGenericModConfigMenuIntegrationFor<ModConfig>
{
    /// <summary>
    /// Both the loaded textures and the Texture fields of the added data entries use this prefix,
    /// so the two must stay in step.
    /// </summary>
    private const string AssetPrefix = "Mods/garnovex.WelraRix/";
    private const string PathwayItemId = "garnovex.WelraRix_Pathway";
    private const string PathwayRecipe = "Fjord Pathway";

    /// <summary>The textures under <see cref="AssetPrefix"/>, each loaded from assets/&lt;name&gt;.png.</summary>
    private static readonly string[] Textures = ["RelayDevices", "Router", "RouterGlow", "PathwayItem", "PathwayFloor"];

    /// <summary>The upgraded kegs: tier and the most input one batch takes.</summary>
    private static readonly (string Tier, int Capacity)[] Kegs =
        [("Copper", 10), ("Iron", 50), ("Gold", 100), ("Iridium", 200), ("Prismatic", 400)];

    /// <summary>
    /// Set once in Entry; the null! initial values hold only until the game calls it.
    /// </summary>
    private ModConfig Config = null!;
    private MachineManager MachineManager = null!;
    private ItemRouterManager RouterManager = null!;
    private NetworkRelayManager RelayManager = null!;
    private WelraRixApi Api = null!;

    public override void Entry(IModHelper helper)
    {
        I18n.Init(helper.Translation);
        this.Config = helper.ReadConfig<ModConfig>();

        // No override callback is passed, so GetMachineOverrides yields only the built-in keg
        // priorities.
        this.MachineManager = new MachineManager(this.Monitor);
        this.RouterManager = new ItemRouterManager(this.MachineManager.AutomationFactory, this.MachineManager, helper);
        this.RelayManager = new NetworkRelayManager(this.MachineManager.AutomationFactory, this.MachineManager, this.RouterManager, helper);
        // The router manager borrows two relay behaviours: it asks the relay manager whether a
        // device's owner is disabled, and a router configuration change calls the relay manager's
        // Invalidate.
        this.RouterManager.IsOwnerDisabled = this.RelayManager.IsOwnerDisabled;
        this.RouterManager.ConfigurationChanged = this.RelayManager.Invalidate;
        var modules = new HostedAutomationModules(helper, this.Monitor, this.ModManifest);
        modules.LoadAll();
        this.Api = new WelraRixApi(this.Monitor, this.MachineManager, this.RelayManager, this.RouterManager, modules);

        helper.Events.GameLoop.GameLaunched += (_, _) => this.AddGenericModConfigMenu(this, () => this.Config, config => this.Config = config);
        helper.Events.GameLoop.SaveLoaded += this.OnSaveLoaded;
        helper.Events.GameLoop.DayStarted += this.OnDayStarted;
        helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
        helper.Events.Input.ButtonPressed += this.OnButtonPressed;
        helper.Events.Multiplayer.ModMessageReceived += this.OnModMessageReceived;
        // A player who joins is sent the current route safety status.
        helper.Events.Multiplayer.PeerConnected += (_, e) => this.RelayManager.SyncSafetyStatus(e.Peer.PlayerID);
        helper.Events.World.ObjectListChanged += this.OnObjectListChanged;
        // Placing or removing a pathway floor changes which tiles join a group, so the location is
        // rescanned.
        helper.Events.World.TerrainFeatureListChanged += (_, e) => this.Api.QueueReload(e.Location);
        helper.Events.Content.AssetRequested += this.OnAssetRequested;
    }

    public override object GetApi() => this.Api;

    /// <summary>A farmer who knows the Furnace recipe learns the Fjord Pathway recipe; returns whether the farmer knows it.</summary>
    public static bool EnsurePathwayRecipeUnlocked(Farmer player)
    {
        // TryAdd keeps an existing entry, so a recipe already learned (for example bought from the
        // shop) keeps its craft count.
        if (player.craftingRecipes.ContainsKey("Furnace"))
            player.craftingRecipes.TryAdd(PathwayRecipe, 0);
        // This is checked after the add, so it is also true for a farmer who lacks the Furnace but
        // bought the recipe.
        return player.craftingRecipes.ContainsKey(PathwayRecipe);
    }

    /// <summary>The config page: Enabled and AutomationInterval.</summary>
    void IGenericModConfigMenuIntegrationFor<ModConfig>.Register(GenericModConfigMenuIntegration<ModConfig> menu, IMonitor monitor)
    {
        // The menu bounds the interval to 1–600 ticks, but a hand-edited config.json can still
        // hold 0 or less, which OnUpdateTicked clamps.
        menu.Register()
            .AddSectionTitle(I18n.Config_Title_MainOptions)
            .AddCheckbox(I18n.Config_Enabled_Name, I18n.Config_Enabled_Desc, config => config.Enabled, (config, value) => config.Enabled = value)
            .AddNumberField(I18n.Config_AutomationInterval_Name, I18n.Config_AutomationInterval_Desc, config => config.AutomationInterval, (config, value) => config.AutomationInterval = value, min: 1, max: 600);
    }

    private void OnSaveLoaded(object? sender, SaveLoadedEventArgs e)
    {
        this.RouterManager.NormalizeExistingRouters();
        this.RelayManager.NormalizeExistingDevices();
        // Loading a save also runs the day-start reset and recipe check, after existing devices
        // are normalized.
        this.OnDayStarted(sender, e);
    }

    /// <summary>Groups are rescanned each day (objects may have moved overnight), and the pathway recipe unlocks with the Furnace.</summary>
    private void OnDayStarted(object? sender, EventArgs e)
    {
        // Groups are only forgotten here; each location is rescanned when it is next used.
        this.MachineManager.Reset();
        EnsurePathwayRecipeUnlocked(Game1.player);
    }

    /// <summary>Every automation interval the host runs the machine groups, then the relays.</summary>
    private void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        // Math.Max keeps the divisor at least 1, so an interval of 0 still runs every tick instead
        // of never. Farmhand clients return early, so automation only runs on the host.
        if (!Context.IsWorldReady || !Context.IsMainPlayer || !this.Config.Enabled || !e.IsMultipleOf((uint)Math.Max(1, this.Config.AutomationInterval)))
            return;
        this.MachineManager.Automate();
        this.RelayManager.TransferAll();
    }

    /// <summary>The action button on a router or relay within reach opens its menu instead of the game's action.</summary>
    private void OnButtonPressed(object? sender, ButtonPressedEventArgs e)
    {
        // DistanceSquared above 9 means more than 3 tiles in a straight line. A tile at offset
        // (2,2), squared distance 8, is in reach; one at (3,1), squared distance 10, is not.
        Vector2 tile = e.Cursor.GrabTile;
        if (!Context.IsWorldReady || Game1.activeClickableMenu != null || !e.Button.IsActionButton() || Game1.currentLocation is not { } location
            || Vector2.DistanceSquared(Game1.player.Tile, tile) > 9)
            return;
        // The router gets the first chance. Only when a menu opens is the button suppressed, so
        // other clicks keep the game's own action.
        if (this.RouterManager.TryOpenMenu(location, tile) || this.RelayManager.TryOpenMenu(location, tile))
            this.Helper.Input.Suppress(e.Button);
    }

    private void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        // Every message is offered to each handler in turn.
        this.RouterManager.ReceiveSetting(e);
        this.RelayManager.ReceiveSetting(e);
        this.RelayManager.ReceiveSafetyStatus(e);
        this.RelayManager.ReceiveSafetyInvalidation(e);
    }

    /// <summary>Placed relays and routers get their defaults; any object change rebuilds that location's groups.</summary>
    private void OnObjectListChanged(object? sender, ObjectListChangedEventArgs e)
    {
        foreach ((Vector2 tile, SObject placed) in e.Added)
        {
            // newlyPlaced marks these objects as just placed, unlike the save-load normalization
            // of existing devices.
            this.RelayManager.InitializeDevice(e.Location, tile, placed, newlyPlaced: true);
            this.RouterManager.InitializeRouter(e.Location, tile, placed, newlyPlaced: true);
        }
        this.Api.QueueReload(e.Location);
    }

    private void OnAssetRequested(object? sender, AssetRequestedEventArgs e)
    {
        foreach (string texture in Textures)
        {
            // Each foreach iteration has its own texture variable, so every deferred loader reads
            // its own file.
            if (e.NameWithoutLocale.IsEquivalentTo(AssetPrefix + texture))
                e.LoadFrom(() => this.Helper.ModContent.Load<Texture2D>($"assets/{texture}.png"), AssetLoadPriority.Exclusive);
        }

        // The branches form an else-if chain because an event carries one asset name.
        if (e.NameWithoutLocale.IsEquivalentTo("Data/BigCraftables"))
            e.Edit(asset =>
            {
                var data = asset.AsDictionary<string, BigCraftableData>().Data;
                data[NetworkRelayContract.ItemId] = new BigCraftableData { Name = "Fjord Relay", DisplayName = "Fjord Relay", Description = "Sends items to, or receives them from, the relays on its colour channel.", Price = 100, Texture = AssetPrefix + "RelayDevices" };
                data[ItemRouterContract.ItemId] = new BigCraftableData { Name = ItemRouterContract.RecipeName, DisplayName = ItemRouterContract.RecipeName, Description = "Sends each item it receives out of the side its rules pick.", Price = 100, Texture = AssetPrefix + "Router" };
                // The upgraded kegs are cloned from the entry under key "12"; if it is missing, no
                // upgraded keg entries are added.
                if (data.TryGetValue("12", out BigCraftableData? keg))
                {
                    foreach ((string tier, int capacity) in Kegs)
                    {
                        // Renaming an unshared copy keeps the base entry intact; the five tiers
                        // come out as separate entries.
                        BigCraftableData upgraded = Copy(keg);
                        upgraded.Name = upgraded.DisplayName = $"{tier} Keg";
                        upgraded.Description = $"Ferments up to {capacity} items at once.";
                        // The key has no "(BC)" here, while Data/Machines needs the qualified
                        // "(BC)" form. GetOverrideKey reduces the Copper ID to
                        // "garnovexWelraRixMachinesKegCopper", which matches the default priority
                        // key in MachineManager.
                        data["garnovex.WelraRix.Machines_Keg-" + tier] = upgraded;
                    }
                }
            });
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/Objects"))
            e.Edit(asset => asset.AsDictionary<string, ObjectData>().Data[PathwayItemId] = new ObjectData { Name = PathwayRecipe, DisplayName = PathwayRecipe, Description = "Place it to join the machines and chests along it into one network.", Type = "Crafting", Category = -24, Price = 1, Texture = AssetPrefix + "PathwayItem" });
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/FloorsAndPaths"))
            e.Edit(asset => asset.AsDictionary<string, FloorPathData>().Data["garnovex.WelraRix_PathwayFloor"] = new FloorPathData { Id = "garnovex.WelraRix_PathwayFloor", ItemId = PathwayItemId, Texture = AssetPrefix + "PathwayFloor" });
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/CraftingRecipes"))
            e.Edit(asset =>
            {
                var data = asset.AsDictionary<string, string>().Data;
                // The recipe fields are separated by '/', and the ingredient field alternates item
                // IDs and counts; relay and router share the same ingredients.
                data["Fjord Relay"] = $"335 2 338 2 787 1/Home/{NetworkRelayContract.ItemId}/true/default/Fjord Relay";
                data[ItemRouterContract.RecipeName] = $"335 2 338 2 787 1/Home/{ItemRouterContract.ItemId}/true/default/{ItemRouterContract.RecipeName}";
                // Unlike the devices, the pathway yields an object, not a big craftable ("false"),
                // and has the unlock field "none". Farmers get it through
                // EnsurePathwayRecipeUnlocked or the shop.
                data[PathwayRecipe] = $"378 1 380 1/Home/{PathwayItemId}/false/none/{PathwayRecipe}";
            });
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/Shops"))
            e.Edit(asset =>
            {
                // The recipe is added only when a Carpenter shop entry exists.
                if (asset.AsDictionary<string, ShopData>().Data.TryGetValue("Carpenter", out ShopData? shop))
                    shop.Items.Add(new ShopItemData { Id = PathwayItemId + "_Recipe", ItemId = "(O)" + PathwayItemId, IsRecipe = true, Price = 500 });
            });
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/Machines"))
            e.Edit(asset =>
            {
                var data = asset.AsDictionary<string, MachineData>().Data;
                // Without the base machine rules, none of the upgraded kegs get machine data.
                if (!data.TryGetValue("(BC)12", out MachineData? keg))
                    return;
                foreach ((string tier, int capacity) in Kegs)
                {
                    MachineData upgraded = Copy(keg);
                    // Every output of every rule gets the same maximum, so BatchCapacity, which
                    // takes the largest, equals the tier's capacity. A 40-item stack then goes to
                    // an Iron keg (50) before a Gold one (100), because MachineGroup.TryLoad
                    // prefers the smallest capacity that holds it.
                    foreach (MachineItemOutput output in upgraded.OutputRules.SelectMany(rule => rule.OutputItem))
                        (output.CustomData ??= [])["selph.ExtraMachineConfig.RequiredCountMax"] = capacity.ToString();
                    // The capacity is stored as text, and GenericObjectMachine parses it back with
                    // int.TryParse.
                    data["(BC)garnovex.WelraRix.Machines_Keg-" + tier] = upgraded;
                }
            });
    }

    /// <summary>A deep copy of game data, so an edit to the copy leaves the vanilla entry alone.</summary>
    private static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;
}
