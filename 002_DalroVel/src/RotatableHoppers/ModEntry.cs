/*
 * Turns hoppers into direction-aware item movers by tagging them through mod data and running its
 * own transfer pass on the host. Placement with a modifier key, the vanilla placement postfix or
 * an object-list change records the facing flag, owner and removal instance id, and the hopper's
 * menu gains DirectionButtons for facing and removal lock. On each update tick the host decides by
 * clock or tick count whether to run a pass, which rebuilds the cached hopper index when dirty and
 * feeds each hopper's neighbour tiles to ProcessDirectionalTransfer. Farmhands' lock changes reach
 * the host as mod messages it validates before applying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using Netcode;
using HarmonyLib;
using System.Reflection;

using DalroVel.Automation;
using DalroVel.Multiplayer;
namespace RotatableHoppers;

public class ModEntry : Mod
{
    /*********
    ** Fields
    *********/
    private static IMonitor ModMonitor;
    private static IModHelper StaticHelper;
    /// <summary>
    /// Shared by the static transfer code and read on every pass, so settings changed in the config
    /// menu take effect on the next transfer; reset replaces the whole object rather than editing
    /// it.
    /// </summary>
    private static ModConfig Config;
    /// <summary>
    /// Both stay null when the matching mod is missing; vault calls are only reached after a
    /// VaultAPI != null check, and router calls go through ?. or return early.
    /// </summary>
    private static IVaultAPI VaultAPI;
    private static IFjordRouterApi RouterAPI;
    /// <summary>
    /// Counts only ticks in TickBased mode on which time is passing; the modulo in OnUpdateTicked
    /// turns it into an every-Nth-tick trigger.
    /// </summary>
    private int updateCounter = 0;
    /// <summary>
    /// -1 means no clock time has been seen yet; the first observed time is only recorded, so no
    /// pass runs on that tick.
    /// </summary>
    private int lastGameTimeUpdate = -1;
    /// <summary>
    /// One instance per split-screen player, null whenever that player has no directional hopper
    /// menu open.
    /// </summary>
    private static readonly PerScreen<DirectionButtons> DirectionButtons = new();
    private HopperValidationApi validationApi;
    private static Texture2D CustomArrowTexture;
    /// <summary>
    /// Cached list of every directional hopper found by EnsureHopperIndex; entries can go stale
    /// between rebuilds, so every user compares the object now at the tile with the stored hopper
    /// by reference before trusting an entry.
    /// </summary>
    private readonly List<HopperEntry> hopperIndex = new();
    /// <summary>
    /// Decides when hopperIndex is rebuilt: change events mark it dirty, and it also ages out after
    /// a fixed number of ticks.
    /// </summary>
    private readonly HopperIndexPolicy hopperIndexPolicy = new();
    
    // Special flags for hoppers facing different directions
    private const string LEFT_HOPPER_FLAG = "RotatableHoppers.LeftHopper";
    private const string UP_HOPPER_FLAG = "RotatableHoppers.UpHopper";
    private const string RIGHT_HOPPER_FLAG = "RotatableHoppers.RightHopper";

    // Removal lock synchronization
    private const string RemovalInstanceKey = "garnovex.WelraRix/HopperRemovalInstance";
    private const string RemovalRequestType = "FjordHopperRemovalRequest";

    /*********
    ** Public methods
    *********/
    /// <summary>The mod entry point, called after the mod is first loaded.</summary>
    /// <param name="helper">Provides simplified APIs for writing mods.</param>
    public override void Entry(IModHelper helper)
    {
        ModMonitor = this.Monitor;
        StaticHelper = helper;
        
        // Load config
        Config = this.Helper.ReadConfig<ModConfig>();
        
        this.Monitor.Log("RotatableHoppers mod is loading...", LogLevel.Info);
        
        // Apply Harmony patches
        var harmony = new Harmony(this.ModManifest.UniqueID);
        // Applies attribute-declared patches in this assembly; the three patches further down are
        // registered by hand on the same Harmony instance.
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        
        this.Monitor.Log("Harmony patches applied.", LogLevel.Debug);
        
        // Initialize DirectionButtons with the mod's monitor and load custom sprite
        RotatableHoppers.DirectionButtons.SetMonitor(this.Monitor);
        RotatableHoppers.DirectionButtons.LoadCustomSprite(this.Helper);
        
        // Load custom arrow texture
        try
        {
            CustomArrowTexture = this.Helper.ModContent.Load<Texture2D>("assets/arrow.png");
            this.Monitor.Log("Loaded custom arrow texture", LogLevel.Info);
        }
        catch (Exception ex)
        {
            this.Monitor.Log($"Failed to load custom arrow texture: {ex.Message}", LogLevel.Error);
            // A null texture makes DrawDirectionArrow fall back to the cursor-sheet arrow at a
            // different scale.
            CustomArrowTexture = null;
        }
        
        // Register event handlers
        helper.Events.GameLoop.GameLaunched += this.OnGameLaunched;
        helper.Events.GameLoop.UpdateTicked += this.OnUpdateTicked;
        helper.Events.Input.ButtonPressed += this.OnButtonPressed;
        helper.Events.Multiplayer.ModMessageReceived += this.OnModMessageReceived;
        helper.Events.Display.MenuChanged += this.OnMenuChanged;
        helper.Events.Display.RenderedActiveMenu += this.OnRenderedActiveMenu;
        helper.Events.Display.RenderedWorld += this.OnRenderedWorld;
        helper.Events.World.ObjectListChanged += this.OnObjectListChanged;
        // World and save events only mark the index dirty; the rebuild waits until a transfer pass
        // or the arrow renderer next calls EnsureHopperIndex.
        helper.Events.World.LocationListChanged += (_, _) => this.InvalidateHopperIndex();
        helper.Events.World.BuildingListChanged += (_, _) => this.InvalidateHopperIndex();
        helper.Events.GameLoop.SaveLoaded += (_, _) => this.InvalidateHopperIndex();
        helper.Events.GameLoop.DayStarted += (_, _) => this.InvalidateHopperIndex();
        
        // Console commands for testing
        helper.ConsoleCommands.Add("left_hopper", "Create a Left-Facing Hopper (right->left)", this.CreateLeftHopper);
        helper.ConsoleCommands.Add("up_hopper", "Create an Up-Facing Hopper (down->up)", this.CreateUpHopper);
        helper.ConsoleCommands.Add("right_hopper", "Create a Right-Facing Hopper (left->right)", this.CreateRightHopper);
        this.Monitor.Log("Registered directional hopper console commands", LogLevel.Info);
        
        // Apply Object.DayUpdate patch for our special hoppers
        var originalDayUpdate = AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.DayUpdate));
        var dayUpdatePrefix = new HarmonyMethod(typeof(ModEntry), nameof(Object_DayUpdate_Prefix));
        // The prefix skips DayUpdate for every chest IsDirectionalHopper accepts, plain hoppers
        // included.
        harmony.Patch(originalDayUpdate, prefix: dayUpdatePrefix);
        
        // Also patch minutesElapsed (used for hourly updates)
        var originalMinutesElapsed = AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.minutesElapsed));
        var minutesElapsedPrefix = new HarmonyMethod(typeof(ModEntry), nameof(Object_minutesElapsed_Prefix));
        harmony.Patch(originalMinutesElapsed, prefix: minutesElapsedPrefix);
        
        // Also patch placementAction to record owner and removal state of newly placed hoppers
        var originalPlacementAction = AccessTools.Method(typeof(StardewValley.Object), nameof(StardewValley.Object.placementAction));
        var placementPostfix = new HarmonyMethod(typeof(ModEntry), nameof(Object_placementAction_Postfix));
        // A postfix runs after vanilla placement, so it can read back the hopper the game actually
        // put in the location.
        harmony.Patch(originalPlacementAction, postfix: placementPostfix);
    }

    /// <summary>Exposes automation's hopper classification for dependent routers.</summary>
    public override object GetApi()
    {
        // Created on first request and then reused, so every dependent mod gets the same
        // HopperValidationApi.
        return this.validationApi ??= new HopperValidationApi(this);
    }

    internal bool IsFilteringEnabled => Config.EnableFiltering;

    internal void InitializeRemovalForValidation(Chest hopper)
    {
        // Treats the hopper as newly placed: any saved lock is cleared, fragility becomes
        // removable and a new instance id is issued.
        NormalizeHopperRemoval(hopper, newlyPlaced: true);
    }

    internal bool IsBatchFilteringEnabled => Config.EnableFiltering;

    internal void ProcessForValidation(string direction, Chest hopper,
        GameLocation location, Vector2 tile)
    {
        // Any direction other than Left, Up or Right, including null, runs the Down path.
        switch (direction)
        {
            case "Left": this.ProcessLeftHopper(hopper, location, tile); break;
            case "Up": this.ProcessUpHopper(hopper, location, tile); break;
            case "Right": this.ProcessRightHopper(hopper, location, tile); break;
            default: this.ProcessDownHopper(hopper, location, tile); break;
        }
    }

    /// <summary>
    /// Runs at GameLaunched, after all mods are loaded, so the registry can return their APIs; the
    /// first vault mod id is tried before the second.
    /// </summary>
    private void OnGameLaunched(object sender, GameLaunchedEventArgs e)
    {
        // Get VaultAPI if available - try both old and new mod IDs
        VaultAPI = this.Helper.ModRegistry.GetApi<IVaultAPI>("garnovex.FjordStorage") ??
                   this.Helper.ModRegistry.GetApi<IVaultAPI>("garnovex.VaultOfHolding");
        if (VaultAPI != null)
        {
            this.Monitor.Log("Found VaultOfHolding API - vault integration enabled", LogLevel.Info);
        }

        // RouterAPI stays null without the router mod, which turns off endpoint transfers,
        // disabled-device checks and the warning badges.
        RouterAPI = this.Helper.ModRegistry.GetApi<IFjordRouterApi>("garnovex.WelraRix");
        
        this.Helper.Events.Content.AssetRequested += OnAssetRequested;
        
        // Setup GMCM integration
        this.SetupGenericModConfigMenu();
    }
    
    /// <summary>
    /// Any object change in any location, even an unrelated one, marks the hopper index dirty.
    /// </summary>
    private void OnObjectListChanged(object sender, ObjectListChangedEventArgs e)
    {
        this.InvalidateHopperIndex();

        // Only the host writes owner and lock data here; on farmhands this handler only marks the
        // index dirty and notifies the router.
        if (Context.IsMainPlayer)
        {
            foreach ((Vector2 _, StardewValley.Object added) in e.Added)
            {
                // IsDirectionalHopper also accepts any plain hopper-type chest, so hoppers placed
                // without a modifier key are recorded here too.
                if (added is Chest chest && IsDirectionalHopper(chest))
                {
                    // Keep the first recorded owner; fall back to the host.
                    if (LogisticsSafetyContract.ReadHopperOwnerId(chest.modData) == 0L)
                    {
                        // The chest's own owner field is used when set; 0 there means none, so the
                        // master player takes ownership instead.
                        long ownerId = chest.owner.Value != 0L ? chest.owner.Value : Game1.MasterPlayer.UniqueMultiplayerID;
                        LogisticsSafetyContract.SetHopperOwnerId(chest.modData, ownerId);
                    }
                    // newlyPlaced false keeps any saved lock; it only refreshes fragility from it,
                    // drops the legacy key and makes sure a valid instance id exists.
                    NormalizeHopperRemoval(chest, newlyPlaced: false);
                }
            }
        }

        // The router is told after every object change, not only after hopper changes.
        RouterAPI?.InvalidateLogisticsSafety();
    }

    private void OnAssetRequested(object sender, AssetRequestedEventArgs e)
    {
    }

    // Records the placing player as the owner of a newly placed directional hopper.
    public static void Object_placementAction_Postfix(
        StardewValley.Object __instance,
        bool __result,
        GameLocation location,
        int x,
        int y)
    {
        // Skipped when placement failed, when the placed item is not the qualified id (BC)275, or
        // when no location was given.
        if (!__result || __instance?.QualifiedItemId != "(BC)275" || location == null)
        {
            return;
        }

        // placementAction takes pixel coordinates; integer division by the 64 px tile size gives
        // the tile, so x 200, y 130 becomes tile (3, 2).
        Vector2 tile = new(x / Game1.tileSize, y / Game1.tileSize);
        if (location.Objects.GetValueOrDefault(tile) is not Chest hopper || !IsDirectionalHopper(hopper))
        {
            return;
        }

        // Runs on whichever game instance performs the placement and overwrites any earlier owner,
        // making the local placer the owner in both the chest field and mod data.
        hopper.owner.Value = Game1.player.UniqueMultiplayerID;

        LogisticsSafetyContract.SetHopperOwnerId(hopper.modData, Game1.player.UniqueMultiplayerID);

        // A newly placed hopper always starts unlocked with a fresh instance id, and the router's
        // safety data is invalidated so it sees the new device.
        NormalizeHopperRemoval(hopper, newlyPlaced: true);
        RouterAPI?.InvalidateLogisticsSafety();
    }

    private void OnModMessageReceived(object sender, ModMessageReceivedEventArgs e)
    {
        // Only the host acts, and only on this mod's own removal-request messages; everything else
        // returns here untouched.
        if (!Context.IsWorldReady || !Context.IsMainPlayer
            || e.Type != RemovalRequestType || e.FromModID != this.ModManifest.UniqueID)
        {
            return;
        }

        // The sender is looked up among online farmers so the request is judged against that
        // player's own location and position; a sender not found online gets nothing applied.
        Farmer player = Game1.getOnlineFarmers()
            .FirstOrDefault(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID);
        if (player != null)
        {
            ApplyRemovalRequest(e.ReadAs<HopperRemovalRequest>(), player);
        }
    }

    private void SetupGenericModConfigMenu()
    {
        // Any exception during registration is logged instead of propagating out of the
        // GameLaunched handler.
        try
        {
            var configMenu = this.Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (configMenu is null)
            {
                this.Monitor.Log("Generic Mod Configuration Menu not found. Install GMCM to configure hopper options in-game.", LogLevel.Info);
                return;
            }

            this.Monitor.Log("Found Generic Mod Configuration Menu, setting up integration...", LogLevel.Info);
            
            // Register mod configuration
            configMenu.Register(
                mod: this.ModManifest,
                reset: () => Config = new ModConfig(),
                save: () => this.Helper.WriteConfig(Config)
            );

            // Filtering Options
            configMenu.AddSectionTitle(
                mod: this.ModManifest,
                text: () => "Filtering Options"
            );

            // With filtering on, chest-to-chest moves become whole-batch moves whenever the hopper
            // holds items, and endpoint transfers offer only filtered batches.
            configMenu.AddBoolOption(
                mod: this.ModManifest,
                name: () => "Enable Filtering",
                tooltip: () => "Whether hoppers use their inventory items as filters. Each filter stack's number is that item's batch size: 25 transfers only complete groups of 25.",
                getValue: () => Config.EnableFiltering,
                setValue: enableFiltering => Config.EnableFiltering = enableFiltering
            );

            configMenu.AddBoolOption(
                mod: this.ModManifest,
                name: () => "Compare Quality",
                tooltip: () => "Whether to compare item quality when filtering hoppers.",
                getValue: () => Config.CompareQuality,
                setValue: compareQuality => Config.CompareQuality = compareQuality
            );


            // Machine Interaction
            configMenu.AddSectionTitle(
                mod: this.ModManifest,
                text: () => "Machine Interaction"
            );
            
            configMenu.AddBoolOption(
                mod: this.ModManifest,
                name: () => "Push to Machines",
                tooltip: () => "Allow hoppers to push items into machines for processing (e.g., eggs into mayonnaise machine).",
                getValue: () => Config.AllowPushToMachines,
                setValue: allowPushToMachines => Config.AllowPushToMachines = allowPushToMachines
            );
            
            configMenu.AddBoolOption(
                mod: this.ModManifest,
                name: () => "Pull from Machines", 
                tooltip: () => "Allow hoppers to pull finished products from machines (e.g., mayonnaise from mayonnaise machine).",
                getValue: () => Config.AllowPullFromMachines,
                setValue: allowPullFromMachines => Config.AllowPullFromMachines = allowPullFromMachines
            );
            
            // Timing Options
            configMenu.AddSectionTitle(
                mod: this.ModManifest,
                text: () => "Timing Options"
            );
            
            // Any other stored value is treated like Vanilla by OnUpdateTicked.
            configMenu.AddTextOption(
                mod: this.ModManifest,
                name: () => "Update Mode",
                tooltip: () => "How often hoppers process items. Vanilla: Every 10 in-game minutes like vanilla hoppers (recommended for compatibility). TickBased: Process based on configurable real-time ticks.",
                getValue: () => Config.UpdateMode,
                setValue: updateMode => Config.UpdateMode = updateMode,
                allowedValues: new[] { "Vanilla", "TickBased" }
            );
            
            // The menu only offers 10 to 600 in steps of 10.
            configMenu.AddNumberOption(
                mod: this.ModManifest,
                name: () => "Ticks Between Updates",
                tooltip: () => "For TickBased mode: Number of game ticks between hopper updates (60 = once per second). Lower = faster processing. Only applies when Update Mode is 'TickBased'.",
                getValue: () => Config.TicksBetweenUpdates,
                setValue: ticksBetweenUpdates => Config.TicksBetweenUpdates = ticksBetweenUpdates,
                min: 10,
                max: 600,
                interval: 10
            );

            
            // The config stores an int with -1 meaning All; the menu works with text, converted
            // both ways by the two helpers below.
            configMenu.AddTextOption(
                mod: this.ModManifest,
                name: () => "Stacks Per Operation",
                tooltip: () => "Maximum number of item stacks to transfer per hopper operation. Each different item type counts as one stack. 'All' transfers all available stacks per operation.",
                getValue: () => GetItemsPerOperationName(),
                setValue: amountName => 
                {
                    // Convert friendly name back to number
                    Config.ItemsPerOperation = GetItemsPerOperationValue(amountName);
                },
                allowedValues: new[] { "1", "5", "10", "20", "50", "100", "All" }
            );

            
            // Visual Options
            configMenu.AddSectionTitle(
                mod: this.ModManifest,
                text: () => "Visual Options"
            );
            
            configMenu.AddBoolOption(
                mod: this.ModManifest,
                name: () => "Show Direction Arrows",
                tooltip: () => "Whether to show direction arrows above hoppers in the world, indicating which direction items flow.",
                getValue: () => Config.ShowDirectionArrows,
                setValue: showDirectionArrows => Config.ShowDirectionArrows = showDirectionArrows
            );
            
            // Add color dropdown for direction arrows
            configMenu.AddTextOption(
                mod: this.ModManifest,
                name: () => "Arrow Color",
                tooltip: () => "Color of the direction arrows displayed above hoppers.",
                getValue: () => GetArrowColorName(),
                setValue: colorName => 
                {
                    // Convert friendly color name back to Color object
                    Config.ArrowColor = GetArrowColor(colorName);
                },
                allowedValues: GetColorOptions()
            );
            
            this.Monitor.Log("Successfully registered Rotatable Hoppers configuration with GMCM.", LogLevel.Info);
        }
        catch (Exception ex)
        {
            this.Monitor.Log($"Failed to set up Generic Mod Configuration Menu: {ex}", LogLevel.Error);
        }
    }
    
    private string[] GetColorOptions()
    {
        return new[] {
            "Black", "Blue", "Light Blue", "Teal", "Aqua", "Green", "Lime Green", 
            "Yellow", "Orange", "Red Orange", "Red", "Dark Red", 
            "Pink", "Hot Pink", "Purple", "Blue Purple", "Dark Purple",
            "Dark Gray", "Gray", "Light Gray", "White"
        };
    }
    
    /// <summary>
    /// Values outside the offered list, such as 7, show as "All"; saving from the menu then stores
    /// -1.
    /// </summary>
    private string GetItemsPerOperationName()
    {
        return Config.ItemsPerOperation switch
        {
            -1 => "All",
            1 => "1",
            5 => "5", 
            10 => "10",
            20 => "20",
            50 => "50",
            100 => "100",
            _ => "All"
        };
    }
    
    /// <summary>
    /// Unrecognised text becomes -1, the All setting.
    /// </summary>
    private int GetItemsPerOperationValue(string amountName)
    {
        return amountName switch
        {
            "All" => -1,
            "1" => 1,
            "5" => 5,
            "10" => 10,
            "20" => 20,
            "50" => 50,
            "100" => 100,
            _ => -1
        };
    }
    
    /// <summary>
    /// Matches exact RGBA values; a colour not in the table shows as "Green", and saving from the
    /// menu then stores green.
    /// </summary>
    private string GetArrowColorName()
    {
        // Find the color name by comparing RGB values with known colors
        if (Config.ArrowColor == new Color(40, 40, 40)) return "Black";
        if (Config.ArrowColor == new Color(120, 120, 255)) return "Blue";
        if (Config.ArrowColor == new Color(150, 210, 255)) return "Light Blue";
        if (Config.ArrowColor == new Color(0, 220, 220)) return "Teal";
        if (Config.ArrowColor == new Color(60, 255, 220)) return "Aqua";
        if (Config.ArrowColor == new Color(50, 220, 50)) return "Green";
        if (Config.ArrowColor == new Color(180, 255, 50)) return "Lime Green";
        if (Config.ArrowColor == new Color(255, 255, 80)) return "Yellow";
        if (Config.ArrowColor == new Color(255, 200, 50)) return "Orange";
        if (Config.ArrowColor == new Color(255, 140, 50)) return "Red Orange";
        if (Config.ArrowColor == new Color(255, 50, 50)) return "Red";
        if (Config.ArrowColor == new Color(200, 50, 80)) return "Dark Red";
        if (Config.ArrowColor == new Color(255, 200, 220)) return "Pink";
        if (Config.ArrowColor == new Color(255, 150, 220)) return "Hot Pink";
        if (Config.ArrowColor == new Color(220, 50, 255)) return "Purple";
        if (Config.ArrowColor == new Color(180, 50, 255)) return "Blue Purple";
        if (Config.ArrowColor == new Color(150, 50, 200)) return "Dark Purple";
        if (Config.ArrowColor == new Color(120, 120, 120)) return "Dark Gray";
        if (Config.ArrowColor == new Color(160, 160, 160)) return "Gray";
        if (Config.ArrowColor == new Color(220, 220, 220)) return "Light Gray";
        if (Config.ArrowColor == new Color(255, 255, 255)) return "White";
        return "Green"; // Default fallback
    }
    
    /// <summary>
    /// Inverse of GetArrowColorName; unrecognised names give the same green.
    /// </summary>
    private Color GetArrowColor(string colorName)
    {
        return colorName switch
        {
            "Black" => new Color(40, 40, 40),
            "Blue" => new Color(120, 120, 255),
            "Light Blue" => new Color(150, 210, 255),
            "Teal" => new Color(0, 220, 220),
            "Aqua" => new Color(60, 255, 220),
            "Green" => new Color(50, 220, 50),
            "Lime Green" => new Color(180, 255, 50),
            "Yellow" => new Color(255, 255, 80),
            "Orange" => new Color(255, 200, 50),
            "Red Orange" => new Color(255, 140, 50),
            "Red" => new Color(255, 50, 50),
            "Dark Red" => new Color(200, 50, 80),
            "Pink" => new Color(255, 200, 220),
            "Hot Pink" => new Color(255, 150, 220),
            "Purple" => new Color(220, 50, 255),
            "Blue Purple" => new Color(180, 50, 255),
            "Dark Purple" => new Color(150, 50, 200),
            "Dark Gray" => new Color(120, 120, 120),
            "Gray" => new Color(160, 160, 160),
            "Light Gray" => new Color(220, 220, 220),
            "White" => new Color(255, 255, 255),
            _ => new Color(50, 220, 50) // Default green
        };
    }

    private void OnButtonPressed(object sender, ButtonPressedEventArgs e)
    {
        if (!Context.IsWorldReady)
            return;

        // Handle clicks on the direction and removal buttons of hopper menus
        if ((e.Button == SButton.MouseLeft || e.Button == SButton.ControllerA)
            && Game1.activeClickableMenu is ItemGrabMenu itemGrabMenu
            && itemGrabMenu.context is Chest chest
            && IsDirectionalHopper(chest)
            && DirectionButtons.Value != null)
        {
            // The lock button is tested before the facing buttons. A gamepad press is matched by
            // the snapped component's id, a mouse click by the cursor converted to UI-scaled
            // pixels, the same space the button bounds are laid out in.
            bool handled = e.Button == SButton.ControllerA
                ? DirectionButtons.Value.TrySelectRemoval(
                    itemGrabMenu.currentlySnappedComponent?.myID)
                : DirectionButtons.Value.TryToggleRemoval(
                    Utility.ModifyCoordinatesForUIScale(
                        e.Cursor.GetScaledScreenPixels()).ToPoint().X,
                    Utility.ModifyCoordinatesForUIScale(
                        e.Cursor.GetScaledScreenPixels()).ToPoint().Y);
            if (handled)
            {
                // The request carries the opposite of the current lock, so each press toggles it.
                // RequestHopperRemoval returns true on the host only if the lock changed, and on a
                // farmhand once the message is sent, which picks the sound.
                bool locked = !LogisticsSafetyContract.IsRemovalLocked(chest.modData);
                Game1.playSound(this.RequestHopperRemoval(chest, locked) ? "smallSelect" : "cancel");
                // Suppressed so the underlying menu does not also react to this press.
                this.Helper.Input.Suppress(e.Button);
                return;
            }

            if (e.Button == SButton.MouseLeft)
            {
                // Same UI-scaled conversion as the lock check, so the click and the drawn buttons
                // share one coordinate space.
                var cursor = Utility.ModifyCoordinatesForUIScale(
                    e.Cursor.GetScaledScreenPixels()).ToPoint();
                handled = DirectionButtons.Value.TryClick(cursor.X, cursor.Y);
            }
            else
            {
                // A gamepad press selects by snapped component id; the lock button's id never maps
                // to a facing.
                handled = DirectionButtons.Value.TrySelectButton(
                    itemGrabMenu.currentlySnappedComponent?.myID);
            }
            // A hit on a facing button writes the new facing to the hopper at once, before the
            // menu sees the press.
            if (handled)
            {
                // Apply the selected direction
                ApplyDirectionToHopper(chest, DirectionButtons.Value.GetSelectedDirection());
                this.Helper.Input.Suppress(e.Button);
                return;
            }
        }
        
        // Check if player has our special hopper (vanilla hopper with flags)
        if (e.Button == SButton.MouseLeft && 
            Game1.player.ActiveObject?.QualifiedItemId == "(BC)275")
        {
            // With the (BC)275 item held, LeftShift picks Left, LeftControl Up and LeftAlt Right;
            // the checks run in that order, so Shift wins when several are held. No modifier
            // leaves the click to vanilla placement and the postfix.
            string hopperType = null;
            string flag = null;
            
            // Check for modifier keys using the input helper
            if (this.Helper.Input.IsDown(SButton.LeftShift)) {
                hopperType = "Left-Facing";
                flag = LEFT_HOPPER_FLAG;
            } else if (this.Helper.Input.IsDown(SButton.LeftControl)) {
                hopperType = "Up-Facing";
                flag = UP_HOPPER_FLAG;
            } else if (this.Helper.Input.IsDown(SButton.LeftAlt)) {
                hopperType = "Right-Facing";
                flag = RIGHT_HOPPER_FLAG;
            }
            
            // The tile under the cursor is used; if it is not open or already holds an object the
            // method returns without suppressing, so the game still handles the click.
            if (hopperType != null)
            {
                // Get the tile where we're trying to place
                Vector2 placementTile = e.Cursor.GrabTile;
                
                // Check if location is valid for placement
                if (!Game1.currentLocation.isTileLocationOpen(placementTile) || Game1.currentLocation.objects.ContainsKey(placementTile))
                    return;
                
                // Create a regular hopper to preserve the vanilla hopper look and functionality
                var hopper = new Chest(true, placementTile, "275");
                // Set up to match a vanilla hopper: not a fridge and typed AutoLoader, which is
                // also what IsDirectionalHopper looks for.
                hopper.fridge.Value = false;
                hopper.SpecialChestType = Chest.SpecialChestTypes.AutoLoader;
                
                // Set the modData to mark direction
                hopper.modData[flag] = "true";

                // Ownership, unlocked state and instance id are set here because assigning into
                // objects below does not go through placementAction, so the postfix never sees
                // this hopper.
                hopper.owner.Value = Game1.player.UniqueMultiplayerID;
                LogisticsSafetyContract.SetHopperOwnerId(hopper.modData, Game1.player.UniqueMultiplayerID);
                NormalizeHopperRemoval(hopper, newlyPlaced: true);
                
                // Set proper sprite info
                hopper.ParentSheetIndex = 275; // Hopper sprite index
                hopper.bigCraftable.Value = true;
                
                // Place the hopper
                Game1.currentLocation.objects[placementTile] = hopper;
                
                // The new hopper joins the index on the next rebuild, and the router's safety data
                // is invalidated for it.
                this.InvalidateHopperIndex();
                RouterAPI?.InvalidateLogisticsSafety();
                
                // Use one of the items from the player's inventory
                Game1.player.reduceActiveItemByOne();
                
                // Play placement sound
                Game1.playSound("axe");
                
                // Suppress input to prevent the game from processing this click
                // (which would otherwise double-place the hopper)
                this.Helper.Input.Suppress(e.Button);
            }
        }
    }
    
    private void CreateLeftHopper(string command, string[] args)
    {
        this.CreateDirectionalHopper("Left-Facing", "Hold Shift while placing");
    }
    
    private void CreateUpHopper(string command, string[] args)
    {
        this.CreateDirectionalHopper("Up-Facing", "Hold Ctrl while placing");
    }
    
    private void CreateRightHopper(string command, string[] args)
    {
        this.CreateDirectionalHopper("Right-Facing", "Hold Alt while placing");
    }
    
    /// <summary>
    /// Needs a loaded save; adds one (BC)275 item to the player's inventory, and the facing is
    /// chosen later by modifier key at placement or in the hopper menu.
    /// </summary>
    private void CreateDirectionalHopper(string hopperType, string instruction)
    {
        if (!Context.IsWorldReady)
        {
            this.Monitor.Log("Cannot create hopper - no save game loaded", LogLevel.Warn);
            return;
        }
        
        // Create an item that can be placed as a hopper
        var hopperItem = ItemRegistry.Create("(BC)275", 1); // Stack of 1 Hopper
        
        // Add to the player's inventory
        Game1.player.addItemToInventory(hopperItem);
        
    }
    
    /// <summary>
    /// Flags are checked in the order Left, Up, Right, so if several are present the first wins; no
    /// flag means the vanilla Down facing.
    /// </summary>
    public static string GetHopperDirection(Chest hopper)
    {
        bool isLeft = IsLeftHopper(hopper);
        bool isUp = IsUpHopper(hopper);
        bool isRight = IsRightHopper(hopper);
            
        if (isLeft) return "Left";
        if (isUp) return "Up";
        if (isRight) return "Right";
        return "Down"; // Vanilla direction
    }
    
    /// <summary>
    /// Any other menu, or no menu, clears this screen's buttons so the click and render handlers
    /// stop using the previous menu's instance.
    /// </summary>
    private void OnMenuChanged(object sender, MenuChangedEventArgs e)
    {
        // Check for ItemGrabMenu with directional hoppers
        if (e.NewMenu is ItemGrabMenu itemGrabMenu && 
            itemGrabMenu.context is Chest chest && 
            IsDirectionalHopper(chest))
        {
            // A new instance is built every time a directional hopper's grab menu opens.
            this.InitializeDirectionButtons(itemGrabMenu);
        }
        else
        {
            // Clear direction buttons when menu closes
            DirectionButtons.Value = null;
        }
    }
    
    private void OnRenderedActiveMenu(object sender, RenderedActiveMenuEventArgs e)
    {

        // Runs on every frame the hopper menu is drawn. Reattaching follows any change in the
        // menu's layout, and RemovalLocked is re-read from mod data so a lock change applied by
        // the host shows without reopening the menu.
        if (DirectionButtons.Value != null &&
            Game1.activeClickableMenu is ItemGrabMenu itemGrabMenu &&
            itemGrabMenu.context is Chest chest &&
            IsDirectionalHopper(chest))
        {
            // Update direction buttons position and selection
            DirectionButtons.Value.AttachToMenu(itemGrabMenu);
            DirectionButtons.Value.RemovalLocked =
                LogisticsSafetyContract.IsRemovalLocked(chest.modData);

            // Draw only hopper-specific direction buttons from OnRenderedActiveMenu
            var spriteBatch = e.SpriteBatch;
            DirectionButtons.Value.Draw(spriteBatch);

            // Draw the mouse cursor on top so it's always visible over the buttons
            Game1.activeClickableMenu?.drawMouse(spriteBatch, true);
        }
    }
    
    private void OnRenderedWorld(object sender, RenderedWorldEventArgs e)
    {
        if (Context.IsWorldReady)
        {
            // Arrows first, then the router's warning badges, both in world-to-screen coordinates.
            this.DrawHopperDirectionArrows(e.SpriteBatch);
            DrawLogisticsSafetyIcons(e.SpriteBatch);
        }
    }

    /// <summary>Draws a warning badge over logistics devices that the router reports as disabled.</summary>
    private static void DrawLogisticsSafetyIcons(SpriteBatch spriteBatch)
    {
        if (RouterAPI == null || Game1.currentLocation == null)
        {
            return;
        }

        foreach (Vector2 device in RouterAPI.GetDisabledLogisticsTiles(Game1.currentLocation))
        {
            // The badge sits 38 px right of and 10 px above the tile's top-left on screen; tile
            // (5, 3) with the viewport at the origin maps to (320, 192) and the badge to (358,
            // 182).
            Vector2 badgePosition = Game1.GlobalToLocal(Game1.viewport, device * Game1.tileSize) + new Vector2(38f, -10f);
            Rectangle badge = new((int)badgePosition.X, (int)badgePosition.Y, 24, 24);
            // A 24×24 dark-red square at layer depth 1, with two white bars forming a mark: a tall
            // one 11 px high and a short 3 px one below it.
            spriteBatch.Draw(Game1.staminaRect, badge, null, Color.DarkRed * 0.95f, 0f, Vector2.Zero, SpriteEffects.None, 1f);
            spriteBatch.Draw(Game1.staminaRect, new Rectangle(badge.X + 10, badge.Y + 4, 4, 11), Color.White);
            spriteBatch.Draw(Game1.staminaRect, new Rectangle(badge.X + 10, badge.Y + 18, 4, 3), Color.White);
        }
    }
    
    /// <summary>Draws directional arrows above the hoppers in the current location.</summary>
    private void DrawHopperDirectionArrows(SpriteBatch spriteBatch)
    {
        if (!Config.ShowDirectionArrows || Game1.currentLocation == null)
            return;
        
        // May rebuild the index during drawing when it is dirty, on host and farmhands alike;
        // farmhands rebuild without touching mod data.
        this.EnsureHopperIndex();

        // ReferenceEquals on the location limits drawing to hoppers in the location currently
        // shown.
        IEnumerable<HopperEntry> hoppers = this.hopperIndex
            .Where(entry => ReferenceEquals(entry.Location, Game1.currentLocation));
        foreach (HopperEntry entry in hoppers)
        {
            // Stale entries are skipped by comparing the object now at the tile by reference;
            // unlike a transfer pass this does not mark the index dirty.
            if (Game1.currentLocation.objects.TryGetValue(entry.Tile, out StardewValley.Object current)
                && ReferenceEquals(current, entry.Hopper))
            {
                this.DrawDirectionArrow(spriteBatch, entry.Tile, GetHopperDirection(entry.Hopper));
            }
        }
    }
    
    /// <summary>Draws the custom arrow sprite above a hopper.</summary>
    private void DrawDirectionArrow(SpriteBatch spriteBatch, Vector2 tile, string direction)
    {
        // Offset (32, -24) puts the arrow's centre at the tile's horizontal middle, 24 px above
        // its top edge; since the origin below is the source centre, the rotation turns about that
        // point.
        Vector2 globalPos = tile * Game1.tileSize;
        Vector2 localPos = Game1.GlobalToLocal(Game1.viewport, globalPos);
        
        // Position above hopper
        Vector2 arrowPos = localPos + new Vector2(32, -24);
        
        float rotation = 0f;
        Texture2D texture;
        Rectangle sourceRect;
        
        // Check if we have a custom texture loaded
        if (CustomArrowTexture != null)
        {
            // Use custom 64x64 arrow texture
            texture = CustomArrowTexture;
            sourceRect = new Rectangle(0, 0, 64, 64); // Full texture
            
            // Rotation is clockwise in screen space: Up 0, Right π/2, Down π, Left −π/2. Any other
            // name returns without drawing.
            switch (direction)
            {
                case "Up": rotation = 0f; break;
                case "Down": rotation = MathHelper.Pi; break;
                case "Left": rotation = -MathHelper.PiOver2; break;
                case "Right": rotation = MathHelper.PiOver2; break;
                default: return;
            }
        }
        else
        {
            // Fallback to the game's arrow sprite
            texture = Game1.mouseCursors;
            sourceRect = new Rectangle(12, 76, 40, 44);
            
            switch (direction)
            {
                case "Up": rotation = 0f; break;
                case "Down": rotation = MathHelper.Pi; break;
                case "Left": rotation = -MathHelper.PiOver2; break;
                case "Right": rotation = MathHelper.PiOver2; break;
                default: return;
            }
        }
        
        // The 64 px texture at 0.75 draws 48 px wide; the 40×44 fallback at 0.95 draws about
        // 38×42.
        float scale = CustomArrowTexture != null ? 0.75f : 0.95f; // Smaller scale for custom texture
        
        // Draw the arrow with configured color
        spriteBatch.Draw(
            texture,
            arrowPos,
            sourceRect,
            Config.ArrowColor,  // Use configured color
            rotation,
            new Vector2(sourceRect.Width / 2f, sourceRect.Height / 2f),
            scale,
            SpriteEffects.None,
            0.9f
        );
    }

    // Initializes the direction buttons UI for an item grab menu
    private void InitializeDirectionButtons(ItemGrabMenu itemGrabMenu)
    {
        // Only built when the chest grid exists, since positioning and gamepad wiring read
        // ItemsToGrabMenu. The selection and lock flag are then copied from the hopper's mod data.
        if (itemGrabMenu?.ItemsToGrabMenu != null)
        {
            // Create direction buttons instance
            DirectionButtons.Value = new DirectionButtons(itemGrabMenu);
            
            // Set the current selection based on the hopper's current direction
            if (itemGrabMenu.context is Chest chest)
            {
                string currentDirection = GetHopperDirection(chest);
                DirectionButtons.Value.SetSelectedDirection(currentDirection);
                DirectionButtons.Value.RemovalLocked =
                    LogisticsSafetyContract.IsRemovalLocked(chest.modData);
            }
        }
    }
    
    private void ApplyDirectionToHopper(Chest hopper, string direction)
    {
        // The old facing is read before any flag changes, for the relock test further down.
        string currentHopperType = GetHopperDirection(hopper);
        
        // Ensure the hopper is properly configured
        hopper.fridge.Value = false;
        // Forcing the AutoLoader type keeps IsDirectionalHopper true for Down, which has no flag
        // of its own.
        hopper.SpecialChestType = Chest.SpecialChestTypes.AutoLoader;
        
        // Ensure sprite is correct
        hopper.ParentSheetIndex = 275;
        hopper.bigCraftable.Value = true;
        
        // Ensure an owner is recorded
        if (LogisticsSafetyContract.ReadHopperOwnerId(hopper.modData) == 0L)
        {
            // Unlike the object-list handler, the fallback owner here is the local player, not the
            // master player.
            long ownerId = hopper.owner.Value != 0L ? hopper.owner.Value : Game1.player.UniqueMultiplayerID;
            LogisticsSafetyContract.SetHopperOwnerId(hopper.modData, ownerId);
        }
        
        // Clear all direction flags first
        hopper.modData.Remove(LEFT_HOPPER_FLAG);
        // All three flags are removed before one is set, so at most one remains and
        // GetHopperDirection's check order no longer decides anything.
        hopper.modData.Remove(UP_HOPPER_FLAG); 
        hopper.modData.Remove(RIGHT_HOPPER_FLAG);
        
        // Apply the new direction
        switch (direction)
        {
            case "Left":
                hopper.modData[LEFT_HOPPER_FLAG] = "true";
                break;
            case "Up":
                hopper.modData[UP_HOPPER_FLAG] = "true";
                break;
            case "Right":
                hopper.modData[RIGHT_HOPPER_FLAG] = "true";
                break;
            // Down direction: no flags (vanilla behavior)
        }

        // Changing the direction may lock removal again.
        if (LogisticsRemovalPolicy.ShouldLockAfterConfigurationChange(
                !string.Equals(currentHopperType, direction, StringComparison.Ordinal)))
        {
            // Relocks only when the facing changed: Left to Up locks, while clicking the current
            // facing leaves the lock as it was.
            LogisticsSafetyContract.ApplyManualRemovalLock(hopper.modData, locked: true);
        }

        // Fragility follows whatever the mod data now says, so the game's own removal rules match
        // the lock.
        hopper.Fragility = LogisticsRemovalPolicy.GetFragility(
            LogisticsSafetyContract.IsRemovalLocked(hopper.modData));
        
        // The coin sound plays on every apply, including reselecting the current facing.
        Game1.playSound("coin");
        // Both caches are invalidated so arrows and router safety reflect the new facing.
        this.InvalidateHopperIndex();
        RouterAPI?.InvalidateLogisticsSafety();
        
    }
    
    internal static bool IsDirectionalHopper(Chest chest)
    {
        // Null gives false. Any AutoLoader-type chest counts even without a flag, as does any
        // chest carrying one of the three flag keys.
        return chest?.SpecialChestType == Chest.SpecialChestTypes.AutoLoader ||
               IsLeftHopper(chest) || IsUpHopper(chest) || IsRightHopper(chest);
    }
    
    // Logging helper
    public static void LogError(string message)
    {
        ModMonitor?.Log(message, LogLevel.Error);
    }
    
    private void OnUpdateTicked(object sender, UpdateTickedEventArgs e)
    {
        // Farmhands return here, so only the host ages the index and runs transfer passes from
        // this handler.
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        // Ages the index on every ready tick, paused or not, so the periodic rebuild still comes
        // due.
        this.hopperIndexPolicy.ObserveTick();
            
        bool shouldUpdateHoppers = false;
        
        // Check update mode
        switch (Config.UpdateMode)
        {
            // Any unrecognised UpdateMode string falls into this case. Example: 610 seen first is
            // only recorded; when the clock shows 620, a pass runs and 620 becomes the last time.
            case "Vanilla":
            default:
                // Only update during active gameplay, not in menus or events
                if (!Game1.paused && Game1.shouldTimePass())
                {
                    // Update every 10 in-game minutes like vanilla hoppers
                    int currentTime = Game1.timeOfDay;
                    if (this.lastGameTimeUpdate == -1)
                    {
                        this.lastGameTimeUpdate = currentTime;
                    }
                    else if (currentTime != this.lastGameTimeUpdate && currentTime % 10 == 0)
                    {
                        shouldUpdateHoppers = true;
                        this.lastGameTimeUpdate = currentTime;
                    }
                }
                break;
            case "TickBased":
                // Only update during active gameplay, not in menus or events
                if (!Game1.paused && Game1.shouldTimePass())
                {
                    this.updateCounter++;
                    // With TicksBetweenUpdates 60, a pass runs on every 60th tick on which time
                    // passes.
                    if (this.updateCounter % Config.TicksBetweenUpdates == 0)
                    {
                        shouldUpdateHoppers = true;
                    }
                }
                break;
        }
        
        if (shouldUpdateHoppers)
        {
            // One pass handles every indexed hopper on the same tick.
            this.CheckAllDirectionalHoppers();
        }
    }
    
    private void CheckAllDirectionalHoppers()
    {
        this.EnsureHopperIndex();

        // Iterate over a snapshot so transfers that change the index cannot
        // modify the collection being enumerated.
        foreach (HopperEntry entry in this.hopperIndex.ToArray())
        {
            // An entry whose tile no longer holds the same hopper object marks the index dirty and
            // is skipped; the rest still run this pass, and the rebuild happens on the next call
            // to EnsureHopperIndex.
            if (!entry.Location.objects.TryGetValue(entry.Tile, out StardewValley.Object currentObject)
                || !ReferenceEquals(currentObject, entry.Hopper))
            {
                this.InvalidateHopperIndex();
                continue;
            }

            this.ProcessHopper(entry.Hopper, entry.Location, entry.Tile);
        }
    }

    private void EnsureHopperIndex()
    {
        // Returns early unless the policy reports dirty, or when no world or location list exists;
        // in those cases the old index stays as it is.
        if (!this.hopperIndexPolicy.IsDirty || !Context.IsWorldReady || Game1.locations == null)
        {
            return;
        }

        this.hopperIndex.Clear();
        // Top-level locations plus every building interior; null interiors are dropped and
        // Distinct removes repeats.
        IEnumerable<GameLocation> locations = Game1.locations
            .Concat(Game1.locations.SelectMany(location => location.buildings?.Select(building => building.indoors.Value) ?? Enumerable.Empty<GameLocation>()))
            .Where(location => location is not null)
            .Distinct();
        foreach (GameLocation location in locations)
        {
            foreach ((Vector2 tile, StardewValley.Object obj) in location.objects.Pairs)
            {
                if (obj is Chest hopper && IsDirectionalHopper(hopper))
                {
                    // Only the host normalizes lock state while indexing; farmhands just collect
                    // entries.
                    if (Context.IsMainPlayer)
                    {
                        NormalizeHopperRemoval(hopper, newlyPlaced: false);
                    }
                    // Each entry keeps the hopper object itself so later users can detect
                    // replacement by reference.
                    this.hopperIndex.Add(new HopperEntry(location, tile, hopper));
                }
            }
        }

        this.hopperIndexPolicy.MarkBuilt();
    }

    private void InvalidateHopperIndex()
    {
        this.hopperIndexPolicy.MarkChanged();
    }

    private static void NormalizeHopperRemoval(Chest hopper, bool newlyPlaced)
    {
        // A new placement is always unlocked and its saved lock key removed; otherwise the saved
        // lock stands. Either way the legacy key goes and fragility is set from the result, so a
        // saved lock on a loaded hopper gives indestructible fragility.
        bool locked = LogisticsRemovalPolicy.NormalizeLocked(
            newlyPlaced, LogisticsSafetyContract.IsRemovalLocked(hopper.modData));
        if (newlyPlaced)
        {
            hopper.modData.Remove(LogisticsSafetyContract.RemovalLockedKey);
        }

        hopper.modData.Remove(LogisticsSafetyContract.LegacyRemovalAllowedKey);
        hopper.Fragility = LogisticsRemovalPolicy.GetFragility(locked);
        // A fresh instance id is issued on new placement, or when the stored one is missing or not
        // a GUID; a valid existing id is kept, so requests already carrying it still match.
        if (newlyPlaced
            || !Guid.TryParse(hopper.modData.GetValueOrDefault(RemovalInstanceKey, null), out _))
        {
            hopper.modData[RemovalInstanceKey] = Guid.NewGuid().ToString("N");
        }
    }

    private bool RequestHopperRemoval(Chest hopper, bool locked)
    {
        GameLocation location = Game1.player.currentLocation;
        Vector2 tile = hopper.TileLocation;
        long ownerId = LogisticsSafetyContract.ReadHopperOwnerId(hopper.modData);
        // Checked locally first: the hopper must still be the object at its tile in the player's
        // current location, the player must be the host or the recorded owner, and an instance id
        // must exist. With no owner recorded the id reads 0, so only the host passes.
        if (location.objects.GetValueOrDefault(tile) != hopper
            || (Game1.player.UniqueMultiplayerID != Game1.MasterPlayer.UniqueMultiplayerID
            && Game1.player.UniqueMultiplayerID != ownerId)
            || !hopper.modData.TryGetValue(RemovalInstanceKey, out string instance))
        {
            return false;
        }

        // SaveId, location name, tile and instance id pin the request to this exact hopper
        // placement in this save.
        HopperRemovalRequest request = new()
        {
            SaveId = Game1.uniqueIDForThisGame,
            Location = location.NameOrUniqueName,
            Tile = tile,
            Instance = instance,
            Locked = locked
        };

        // The host applies immediately and reports whether the lock changed.
        if (Context.IsMainPlayer)
        {
            return ApplyRemovalRequest(request, Game1.player);
        }

        // Farmhands send only to the master player and only to this mod; true here means sent, not
        // yet applied.
        this.Helper.Multiplayer.SendMessage(
            request,
            RemovalRequestType,
            new[] { this.ModManifest.UniqueID },
            new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        return true;
    }

    private static bool ApplyRemovalRequest(HopperRemovalRequest request, Farmer player)
    {
        GameLocation location = player.currentLocation;
        // Rejects a request from another save, from a player not in the named location, for a tile
        // more than 3 tiles away by straight-line distance, or for a tile whose directional hopper
        // has a different instance id. Player at (10, 10): tile (12, 12) gives 8 and passes; (13,
        // 11) gives 10 and fails.
        if (request.SaveId != Game1.uniqueIDForThisGame
            || location?.NameOrUniqueName != request.Location
            || Vector2.DistanceSquared(player.Tile, request.Tile) > 9f
            || location.objects.GetValueOrDefault(request.Tile) is not Chest hopper
            || !IsDirectionalHopper(hopper)
            || hopper.modData.GetValueOrDefault(RemovalInstanceKey, null) != request.Instance)
        {
            return false;
        }

        // Only the host or the hopper's owner may change the lock.
        long ownerId = LogisticsSafetyContract.ReadHopperOwnerId(hopper.modData);
        // Repeated here because this is the check the host itself runs on a remote player's
        // request.
        if (player.UniqueMultiplayerID != Game1.MasterPlayer.UniqueMultiplayerID
            && player.UniqueMultiplayerID != ownerId)
        {
            return false;
        }

        // The lock and fragility are written even when unchanged; the return value only reports
        // whether the state flipped.
        bool changed = LogisticsSafetyContract.IsRemovalLocked(hopper.modData) != request.Locked;
        LogisticsSafetyContract.ApplyManualRemovalLock(hopper.modData, request.Locked);
        hopper.Fragility = LogisticsRemovalPolicy.GetFragility(request.Locked);
        return changed;
    }
    
    private void ProcessHopper(Chest hopper, GameLocation location, Vector2 tile)
    {
        // Same flag order as GetHopperDirection; a directional hopper with no flag takes the Down
        // path.
        if (IsLeftHopper(hopper))
        {
            this.ProcessLeftHopper(hopper, location, tile);
        }
        else if (IsUpHopper(hopper))
        {
            this.ProcessUpHopper(hopper, location, tile);
        }
        else if (IsRightHopper(hopper))
        {
            this.ProcessRightHopper(hopper, location, tile);
        }
        else if (IsDirectionalHopper(hopper))
        {
            this.ProcessDownHopper(hopper, location, tile);
        }
    }
    
    private void ProcessLeftHopper(Chest hopper, GameLocation location, Vector2 hopperTile)
    {
        // Left hopper: takes items from east (right) and outputs to west (left)
        Vector2 sourceTile = hopperTile + new Vector2(1, 0); // East side (right)
        // For a hopper at (10, 5) the source is (11, 5) and the target (9, 5).
        Vector2 targetTile = hopperTile + new Vector2(-1, 0); // West side (left)
        
        this.ProcessDirectionalTransfer(hopper, location, hopperTile, sourceTile, targetTile, "right", "left", "Left");
    }
    
    private void ProcessDirectionalTransfer(Chest hopper, GameLocation location, Vector2 hopperTile, Vector2 sourceTile, Vector2 targetTile, string sourceDirection, string targetDirection, string hopperType)
    {
        // Gate before anything moves: host only, the router has not disabled this hopper, the
        // hopper's mutex is free (a player opening a chest takes it), and its inventory has
        // finished replicating.
        if (!Context.IsMainPlayer
            || RouterAPI?.IsLogisticsDeviceDisabled(location, hopperTile) == true
            || hopper.GetMutex().IsLocked()
            || !InventoryReplication.IsSettled(hopper))
        {
            return;
        }

        StardewValley.Object source = null;
        // A source tile matching the location's fridge position uses the chest from GetFridge
        // rather than the objects dictionary; otherwise an empty tile ends the pass.
        Point? fridgePosition = location.GetFridgePosition();
        if (fridgePosition != null && fridgePosition.Value.X == (int)sourceTile.X && fridgePosition.Value.Y == (int)sourceTile.Y)
        {
            source = location.GetFridge(true);
        }
        else if (!location.objects.TryGetValue(sourceTile, out source))
        {
            return;
        }
        
        // Handle pathway output - deliver into an adjacent pathway input.
        // Checked before the target lookup so pathways don't cause an early return.
        if (RouterAPI?.IsPathwayInput(location, targetTile) == true)
        {
            // A chest source must be unlocked and replicated, a machine source replicated, before
            // anything is pushed to the pathway.
            if (source is Chest pathwaySourceChest
                ? pathwaySourceChest.GetMutex().IsLocked() || !InventoryReplication.IsSettled(pathwaySourceChest)
                : !MachineInventoryAccess.IsSettled(source))
            {
                return;
            }
            // After the pathway push the pass ends; the target tile's object, if any, is not
            // consulted.
            ProcessPathwayTransfer(hopper, source, location, targetTile);
            return;
        }

        StardewValley.Object target = null;
        // The target is found the same way; no object there and no pathway means nothing to do.
        if (fridgePosition != null && fridgePosition.Value.X == (int)targetTile.X && fridgePosition.Value.Y == (int)targetTile.Y)
        {
            target = location.GetFridge(true);
        }
        else if (!location.objects.TryGetValue(targetTile, out target))
        {
            return;
        }
        
        // Skip chests that are in use or not yet synchronized
        if (source is Chest && (source as Chest).GetMutex().IsLocked()
            || target is Chest && (target as Chest).GetMutex().IsLocked()
            || source is Chest && !InventoryReplication.IsSettled(source as Chest)
            || target is Chest && !InventoryReplication.IsSettled(target as Chest))
        {
            return;
        }

        // Machines on either side must also have replicated held output and state; together with
        // the chest checks above, where && binds before ||, both neighbours are settled before any
        // transfer.
        if ((source is not Chest && !MachineInventoryAccess.IsSettled(source))
            || (target is not Chest && !MachineInventoryAccess.IsSettled(target)))
        {
            return;
        }

        // An item router at the target receives items through the router API, told which side they
        // enter from; nothing else below runs.
        if (RouterAPI?.IsItemRouter(location, targetTile) == true)
        {
            ProcessRouterTransfer(
                hopper,
                source,
                location,
                targetTile,
                OppositeDirection(hopperType));
            return;
        }

        if (SupportsAutoLoad(target))
        {
            TriggerMachineAutoLoad(target, hopper);
            return;
        }

        // Nothing moves when either neighbour is itself a directional hopper, so hoppers never
        // pass items to each other directly.
        if (((source is Chest adjacentSourceChest) && IsDirectionalHopper(adjacentSourceChest)) ||
            ((target is Chest adjacentTargetChest) && IsDirectionalHopper(adjacentTargetChest)))
        {
            return;
        }
        
        // Move complete filter batches between chests
        if (Config.EnableFiltering && 
            source is Chest filteredSourceChest && 
            target is Chest filteredTargetChest && 
            ProcessFilteredChestBatches(hopper, filteredSourceChest, filteredTargetChest))
        {
            // ProcessFilteredChestBatches returns true whenever the hopper holds any filter item,
            // even if no batch moved, so the generic path below is skipped; with an empty hopper
            // it returns false and the pass continues.
            return;
        }
        
        // --- Pull behaviour: extract produce from machine ----
        // Vanilla only pushes INTO machines via AutoLoad. Hoppers can
        // also PULL finished products (e.g. wine, juice, pickles)
        // out of a machine and put them into the target chest.
        if (Config.AllowPullFromMachines
            && source is not Chest)
        {
            // Non-Chest machine fully done (heldObject ready)
            if (source.heldObject.Value != null && source.readyForHarvest.Value)
            {
                // Only a finished product with a chest target is pulled. The machine is cleared
                // only when addItem returns null; a partial fit leaves the remainder of the
                // product in the machine.
                Chest outputChest = target as Chest;
                if (outputChest != null)
                {
                    var product = source.heldObject.Value;
                    if (outputChest.addItem(product) == null)
                    {
                        // Resets the machine to empty: no held object, not ready, showNextIndex
                        // off and no timer.
                        source.heldObject.Value = null;
                        source.readyForHarvest.Value = false;
                        source.showNextIndex.Value = false;
                        source.MinutesUntilReady = -1;
                        return;
                    }
                }
            }

            // A machine source never reaches the chest code below, whether or not a product was
            // pulled.
            if (source is not Chest)
            {
                return;
            }
        }
        
        // Chest-to-anything movement -----------------
        if (IsStorageContainer(source))
        {
            // Handle transfer - supports both Chest and non-Chest targets
            if (source is not Chest sourceChest)
            {
                return;
            }

            // Check if this is a Vault chest
            if (VaultAPI != null && VaultAPI.IsVault(sourceChest))
            {
                // Vault chests support transfers to any target type
                int maxTransfers = (Config.ItemsPerOperation == -1) ? 
                    (target is Chest targetChest && VaultAPI.IsVault(targetChest) ? 100 : 20) : // Unlimited for Vault->Vault, 20 for other
                    (IsMachine(target) ? 1 : Config.ItemsPerOperation);
                    
                // Caps for a vault source: with All (-1), a vault target allows 100 and any other
                // target 20; with 5, a machine target gets 1 and a chest 5.
                int vaultTransferCount = 0;
                HandleVaultExtraction(sourceChest, target, hopper, maxTransfers, ref vaultTransferCount);
                return;
            }
            
            // Regular chest-to-anything transfer
            {
                // Filters are the hopper's own non-null stacks; each stack's size becomes the
                // batch threshold for matching items.
                List<Item> filterItems = new List<Item>();
                
                // Add items from the hopper's chest as filters
                if (Config.EnableFiltering)
                {
                    foreach (var item in hopper.GetItemsForPlayer())
                    {
                        if (item != null)
                        {
                            filterItems.Add(item);
                        }
                    }
                }
                
                bool hasFilterItems = Config.EnableFiltering && filterItems.Count > 0;
                
                // Optimization: when filtering is OFF, skip scanning if target chest is full
                if (!Config.EnableFiltering)
                {
                    // With filtering off, a small target (capacity up to 70) is scanned first: an
                    // empty slot, or 100 occupied slots counted, means room; otherwise any stack
                    // below its maximum does. If none is found the pass ends without scanning the
                    // source.
                    Chest targetChest = target as Chest;
                    if (targetChest != null)
                    {
                        // Only check small chests
                        if (targetChest.GetActualCapacity() <= 70)
                        {
                            bool hasSpace = false;
                            int targetItemCount = 0;
                            
                            // Count occupied slots and check for space
                            foreach (var item in targetChest.GetItemsForPlayer())
                            {
                                if (item == null)
                                {
                                    hasSpace = true; // Empty slot
                                    break;
                                }
                                
                                targetItemCount++;
                                
                                // Stop counting on very large inventories
                                if (targetItemCount >= 100)
                                {
                                    hasSpace = true;
                                    break;
                                }
                            }
                            
                            // If all slots are occupied, check if any stacks aren't full
                            if (!hasSpace && targetItemCount < 100)
                            {
                                foreach (var item in targetChest.GetItemsForPlayer())
                                {
                                    if (item != null && item.Stack < item.maximumStackSize())
                                    {
                                        hasSpace = true; // Can stack
                                        break;
                                    }
                                }
                            }
                            
                            // Only skip if target chest is definitely full
                            if (!hasSpace)
                            {
                                return; // Skip scanning since target is full
                            }
                        }
                    }
                }
                
                // Check if target is a machine - machines need special handling
                bool isMachine = IsMachine(target);
                
                bool targetIsVaultForMaxSize = target is Chest && VaultAPI != null && VaultAPI.IsVault(target as Chest);
                
                // Batch size based on transfer type and config
                int maxTransfers = (Config.ItemsPerOperation != -1) ? // If not unlimited
                    (isMachine ? 1 : Config.ItemsPerOperation) :
                    (targetIsVaultForMaxSize ? 100 :  // Unlimited for Vault targets
                     (isMachine ? 1 :              // Machine safety
                      (Config.EnableFiltering ? 20 : 5)));
                // Caps per pass: with a set ItemsPerOperation, machines get 1 and others that
                // number; with All, vault targets get 100, machines 1, filtering 20, otherwise 5.
                // Machines tolerate 100 consecutive failures, other targets 10.
                int maxAttempts = isMachine ? 100 : 10;
                
                int transferCount = 0;
                int consecutiveFailures = 0;
                int emptySlots = 0;
                
                // Collect partially filled target stacks that can take more items directly
                Dictionary<string, List<Item>> mergeTargets = new Dictionary<string, List<Item>>();
                // With filtering off and a chest target, non-full stacks are indexed by qualified
                // id for direct merging. The scan stops at the 20th empty slot, so stacks after it
                // are not indexed.
                if (!Config.EnableFiltering && target is Chest mergeTargetChest)
                {
                    foreach (var item in mergeTargetChest.GetItemsForPlayer())
                    {
                        if (item == null)
                        {
                            emptySlots++;
                            if (emptySlots < 20)
                            {
                                continue;
                            }
                            break;
                        }
                        
                        if (item.Stack < item.maximumStackSize())
                        {
                            if (!mergeTargets.ContainsKey(item.QualifiedItemId))
                            {
                                mergeTargets[item.QualifiedItemId] = new List<Item>();
                            }
                            mergeTargets[item.QualifiedItemId].Add(item);
                        }
                    }
                }
                
                // Slots are walked from last to first; the loop ends when the cap is reached or
                // maxAttempts failures occur in a row.
                IInventory sourceItems = sourceChest.GetItemsForPlayer();
                
                // Iterate backwards through source inventory slots
                for (int slot = sourceItems.Count - 1;
                     slot >= 0 && (maxTransfers == -1 || transferCount < maxTransfers) && consecutiveFailures < maxAttempts;
                     slot--)
                {
                    Item item = sourceItems[slot];
                    
                    // Skip empty slots
                    if (item == null || item.Stack <= 0)
                    {
                        continue;
                    }
                    
                    // No filtering - transfer any available item
                    bool shouldTransfer = !Config.EnableFiltering || !hasFilterItems;
                    // Items matching no filter are skipped without counting as failures, since the
                    // failure counter only changes inside the shouldTransfer branch.
                    int filterCount = 0; // Filter stack size used as batch threshold
                    
                    if (Config.EnableFiltering && hasFilterItems)
                    {
                        foreach (var filterItem in filterItems)
                        {
                            if (DoesItemMatchFilter(item, filterItem))
                            {
                                shouldTransfer = true;
                                // The first matching filter decides; a filter stack of 25 eggs
                                // makes 25 the threshold for eggs.
                                filterCount = filterItem.Stack; // Use the count as the batch size threshold
                                break; // Found match, use this filter count
                            }
                        }
                    }
                    
                    if (shouldTransfer)
                    {
                        // For machines, require at least one complete batch
                        if (isMachine && filterCount > 1)
                        {
                            // The item itself serves as the filter here, so the sum covers stacks
                            // that match it. Filter 5 with 3 and 1 matching in the source gives 4,
                            // so the slot is skipped and no failure is counted.
                            int matchingItemsTotal = sourceItems
                                .Where(i => i != null && DoesItemMatchFilter(i, item))
                                .Sum(i => i.Stack);

                            // Less than one complete batch: do nothing for machine targets.
                            if (matchingItemsTotal < filterCount)
                            {
                                continue;
                            }
                        }
                        
                        // A non-chest target with pushing disabled leaves this false, so the slot
                        // counts as a failure.
                        bool itemTransferred = false;
                        
                        // Chest targets go to the vault API when VaultAPI recognises them; other
                        // chests go through direct merging or addItem.
                        if (target is Chest destinationChest)
                        {
                            // Check if target is a Vault chest
                            if (VaultAPI != null && VaultAPI.IsVault(destinationChest))
                            {
                                // Use special Vault transfer handling
                                itemTransferred = HandleVaultTransfer(item, destinationChest, sourceItems, slot, filterCount);
                                if (itemTransferred)
                                {
                                    transferCount++;
                                }
                            }
                            else
                            {
                                // Normal transfer to chest with filtering support.
                                // When filtering is enabled, limit the target's total to the filter count.
                                int stackLimit = item.Stack;
                                // With a positive filter count, the target's total of stackable
                                // items is held at that count: filter 25 with 10 already stored
                                // and a stack of 40 offers 15; with 25 stored the slot is skipped.
                                if (Config.EnableFiltering && filterCount > 0)
                                {
                                    int alreadyStored = 0;
                                    foreach (Item storedItem in destinationChest.GetItemsForPlayer())
                                    {
                                        if (storedItem != null && storedItem.canStackWith(item))
                                        {
                                            alreadyStored += storedItem.Stack;
                                        }
                                    }
                                    stackLimit = Math.Min(filterCount - alreadyStored, stackLimit);
                                    if (stackLimit <= 0)
                                    {
                                        continue;
                                    }
                                }
                                bool targetMergedDirectly = false;
                                // Direct merging needs filtering off, a non-fridge target and an
                                // indexed non-full stack with this id.
                                if (HopperDestinationPolicy.CanMergeDirectly(
                                        Config.EnableFiltering,
                                        destinationChest.fridge.Value,
                                        mergeTargets.ContainsKey(item.QualifiedItemId)))
                                {
                                    foreach (var destinationItem in mergeTargets[item.QualifiedItemId])
                                    {
                                        if (destinationItem == null || !destinationItem.canStackWith(item))
                                        {
                                            continue;
                                        }

                                        // Indexed stacks are the live item objects, so earlier
                                        // merges are visible and a now-full stack is passed over.
                                        int space = destinationItem.maximumStackSize() - destinationItem.Stack;
                                        if (space <= 0)
                                        {
                                            continue;
                                        }

                                        // Fill the destination stack's free space in a single batch.
                                        int movedTotal = Math.Min(space, Math.Min(item.Stack, stackLimit));
                                        // Fills one stack per slot visit: a 950 stack with max 999
                                        // and a 120 source moves 49, leaving 71 in the source
                                        // slot, and counts one transfer.
                                        destinationItem.Stack += movedTotal;
                                        item.Stack -= movedTotal;
                                        if (item.Stack <= 0)
                                        {
                                            // An emptied source slot is set to null rather than
                                            // left as a zero stack.
                                            sourceItems[slot] = null;
                                        }

                                        itemTransferred = true;
                                        targetMergedDirectly = true;
                                        transferCount++;
                                        break;
                                    }
                                }

                                if (!targetMergedDirectly)
                                {
                                    // getOne copies the item's identity at stack 1, then the stack
                                    // is set to the offer size.
                                    StardewValley.Item itemToStore = item.getOne();
                                    itemToStore.Stack = stackLimit;

                                    Item leftOver = destinationChest.addItem(itemToStore);
                                    if (leftOver == null)
                                    {
                                        // Complete transfer - remove the limited amount from source
                                        item.Stack -= stackLimit;
                                        if (item.Stack <= 0)
                                        {
                                            sourceItems[slot] = null;
                                        }
                                        itemTransferred = true;
                                        transferCount++;
                                    }
                                    else if (leftOver.Stack < stackLimit)
                                    {
                                        // Partial transfer - remove only what was actually transferred.
                                        // addItem returns the offered item itself with its stack
                                        // reduced, so the offer is compared with stackLimit.
                                        int actuallyTransferred = stackLimit - leftOver.Stack;
                                        // For example an offer of 30 with 12 left over moves 18.
                                        item.Stack -= actuallyTransferred;
                                        if (item.Stack <= 0)
                                        {
                                            sourceItems[slot] = null;
                                        }
                                        itemTransferred = true;
                                        transferCount++;
                                    }
                                    // If leftOver.Stack == stackLimit, no transfer occurred
                                }
                            }
                        }
                        else if ((Config.AllowPushToMachines) && IsMachine(target)) // Transfer to machine
                        {
                            // ---- Push item into a machine for processing (e.g. egg into Mayonnaise Machine)
                            StardewValley.Object.autoLoadFrom = sourceItems;
                            // autoLoadFrom points the drop-in logic at the source chest's
                            // inventory rather than the player's, and the finally clears it so no
                            // later drop-in sees it. The probe call asks whether the machine
                            // accepts the item before the real call.
                            bool loaded = false;
                            try
                            {
                                if (target.performObjectDropInAction(item, probe: true, Game1.player))
                                {
                                    loaded = target.performObjectDropInAction(item, probe: false, Game1.player);
                                }
                            }
                            finally
                            {
                                StardewValley.Object.autoLoadFrom = null;
                            }

                            if (loaded)
                            {
                                itemTransferred = true;
                                transferCount++;
                            }
                        }
                        
                        // Reset counter after a successful transfer, count failures otherwise
                        consecutiveFailures = itemTransferred ? 0 : consecutiveFailures + 1;
                    }
                }
                
                return;
                
            }
        }
    }

    private static int OppositeDirection(string hopperType)
    {
        // Maps the hopper's facing to the router's input-side number: Down 0, anything else (Left)
        // 1, Up 2, Right 3.
        return hopperType switch
        {
            "Up" => 2,
            "Right" => 3,
            "Down" => 0,
            _ => 1,
        };
    }

    private static void ProcessRouterTransfer(
        Chest hopper,
        StardewValley.Object source,
        GameLocation location,
        Vector2 routerTile,
        int inputDirection)
    {
        if (RouterAPI == null)
        {
            return;
        }

        // The delegate returns how many items the router accepted; ProcessEndpointTransfer removes
        // exactly that many.
        ProcessEndpointTransfer(
            hopper,
            source,
            (item, count) => RouterAPI.RouteItem(
                location, routerTile, inputDirection, item, count));
    }

    private static void ProcessPathwayTransfer(
        Chest hopper,
        StardewValley.Object source,
        GameLocation location,
        Vector2 pathwayTile)
    {
        if (RouterAPI == null)
        {
            return;
        }

        // Same flow as the router case, with the pathway's push in place of routing.
        ProcessEndpointTransfer(
            hopper,
            source,
            (item, count) => RouterAPI.PushToPathway(
                location, pathwayTile, item, count));
    }

    private static void ProcessEndpointTransfer(
        Chest hopper,
        StardewValley.Object source,
        Func<Item, int, int> push)
    {
        // A machine source only offers its finished product, and only with pulling enabled. A
        // partial acceptance lowers the product's stack and leaves the rest in the machine; a full
        // one clears the machine's held output, ready flag and timer.
        if (source is not Chest container)
        {
            if (Config.AllowPullFromMachines
                && source.heldObject.Value is { } output
                && source.readyForHarvest.Value)
            {
                int moved = push(output, output.Stack);
                if (moved <= 0)
                {
                    return;
                }
                output.Stack -= moved;
                if (output.Stack <= 0)
                {
                    source.heldObject.Value = null;
                    source.readyForHarvest.Value = false;
                    source.showNextIndex.Value = false;
                    source.MinutesUntilReady = -1;
                }
            }
            return;
        }

        // Filters are the hopper's non-empty stacks; a negative ItemsPerOperation means no cap.
        List<Item> filters = Config.EnableFiltering
            ? hopper.GetItemsForPlayer().Where(item => item != null && item.Stack > 0).ToList()
            : new List<Item>();
        int maxTransfers = Config.ItemsPerOperation < 0
            ? int.MaxValue : Config.ItemsPerOperation;
        int transfers = 0;

        IInventory inventory = container.GetItemsForPlayer();
        if (filters.Count > 0)
        {
            foreach (Item filter in filters)
            {
                if (transfers >= maxTransfers)
                {
                    break;
                }

                // Only whole batches are offered: batch 10 with 37 matching gives 30, so at most
                // three pushes of 10. Each push offers the first matching stack with the batch
                // count, and the moved amount is taken from matching stacks starting at the last
                // slot.
                int batch = Math.Max(1, filter.Stack);
                int available = inventory
                    .Where(item => item != null && DoesItemMatchFilter(item, filter))
                    .Sum(item => item.Stack);
                available -= available % batch;
                bool transferred = false;

                while (available >= batch)
                {
                    Item match = inventory.FirstOrDefault(
                        item => item != null && DoesItemMatchFilter(item, filter));
                    if (match == null)
                    {
                        break;
                    }
                    int moved = push(match, batch);
                    if (moved <= 0)
                    {
                        break;
                    }
                    RemoveMatchingItems(inventory, filter, moved);
                    transferred = true;
                    available -= moved;
                    // A short acceptance ends this filter's loop; a filter that moved anything
                    // counts as one transfer.
                    if (moved != batch)
                    {
                        break;
                    }
                }

                if (transferred)
                {
                    transfers++;
                }
            }
            // With filters present there is no unfiltered fallback.
            return;
        }

        // Without filters each stack is offered whole, last slot first; a refused stack does not
        // stop the loop, and each accepted stack counts once.
        for (int i = inventory.Count - 1; i >= 0 && transfers < maxTransfers; i--)
        {
            Item item = inventory[i];
            if (item == null || item.Stack <= 0)
            {
                continue;
            }
            int moved = push(item, item.Stack);
            if (moved > 0)
            {
                item.Stack -= moved;
                if (item.Stack <= 0)
                {
                    inventory[i] = null;
                }
                transfers++;
            }
        }
    }

    /// <summary>Moves only complete filter batches between two chests.</summary>
    private static bool ProcessFilteredChestBatches(
        Chest hopper, Chest source, Chest target)
    {
        List<Item> filters = hopper.GetItemsForPlayer()
            .Where(item => item != null && item.Stack > 0).ToList();
        // Returns false only when the hopper holds no filter items; from here on it returns true
        // even if nothing moved.
        if (filters.Count == 0)
        {
            return false;
        }

        int transfers = 0;
        IInventory items = source.GetItemsForPlayer();
        int maxTransfers = Config.ItemsPerOperation < 0
            ? int.MaxValue
            : Config.ItemsPerOperation;
        foreach (Item filter in filters)
        {
            if (transfers >= maxTransfers)
            {
                break;
            }

            // Batches are capped by both supply and target room, each rounded down to whole
            // batches: batch 25 with 60 available gives 50; room for 40 rounds to 25, so one batch
            // moves. With room for only 20, nothing moves.
            int batch = Math.Max(1, filter.Stack);
            int available = items.Where(item => item != null && DoesItemMatchFilter(item, filter))
                .Sum(item => item.Stack);
            int complete = available - available % batch;
            int capacity = GetAvailableSpace(target, filter);
            complete = Math.Min(complete, capacity - capacity % batch);
            if (complete < batch)
            {
                continue;
            }

            bool movedBatch = false;
            while (complete >= batch)
            {
                Item match = items.FirstOrDefault(item => item != null && DoesItemMatchFilter(item, filter));
                if (match == null)
                {
                    break;
                }

                // getOne preserves quality, flavor, preserved object id, and color.
                Item payload = match.getOne();
                payload.Stack = batch;
                // The target is expected to take the whole payload since room was counted first; a
                // partial fit is logged as an error and ends this filter.
                Item leftover = target.addItem(payload);
                int moved = batch - (leftover?.Stack ?? 0);
                if (moved <= 0)
                {
                    break;
                }
                // Removes the moved amount across matching stacks; each filter that moved a batch
                // counts one transfer toward the cap.
                RemoveMatchingItems(items, filter, moved);
                movedBatch = true;
                complete -= moved;
                if (moved != batch)
                {
                    ModMonitor.Log($"Hopper destination unexpectedly accepted a partial {filter.DisplayName} batch ({moved}/{batch}).", LogLevel.Error);
                    break;
                }
            }
            if (movedBatch)
            {
                transfers++;
            }
        }

        return true;
    }

    private static int GetAvailableSpace(Chest chest, Item item)
    {
        // Adds the room left in every stack that can take the item to empty slots times the item's
        // maximum stack, summed in long and clamped to int. Capacity 36 with 30 occupied and
        // stacks at 990 and 500 of a 999-max item: 9 + 499 + 6 × 999 = 6502.
        IInventory items = chest.GetItemsForPlayer();
        long matchingSpace = items
            .Where(stored => stored != null && stored.canStackWith(item))
            .Sum(stored => (long)Math.Max(0, stored.maximumStackSize() - stored.Stack));
        int occupiedSlots = items.Count(stored => stored != null);
        int emptySlots = Math.Max(0, chest.GetActualCapacity() - occupiedSlots);
        matchingSpace += (long)emptySlots * item.maximumStackSize();
        return (int)Math.Min(int.MaxValue, matchingSpace);
    }

    private static void RemoveMatchingItems(IInventory items, Item filter, int amount)
    {
        // Takes from the last matching slot backwards, clearing slots that reach zero.
        for (int i = items.Count - 1; i >= 0 && amount > 0; i--)
        {
            Item stored = items[i];
            if (stored == null || !DoesItemMatchFilter(stored, filter))
            {
                continue;
            }
            int removable = Math.Min(amount, stored.Stack);
            stored.Stack -= removable;
            amount -= removable;
            if (stored.Stack <= 0)
            {
                items[i] = null;
            }
        }

        // Throws if the matching stacks held less than requested; amounts already removed are not
        // restored.
        if (amount > 0)
        {
            throw new InvalidOperationException(
                $"Hopper source changed while removing a completed {filter.DisplayName} batch.");
        }
    }

    private void ProcessUpHopper(Chest hopper, GameLocation location, Vector2 hopperTile)
    {
        // Up hopper: takes items from below (south) and outputs to above (north)
        Vector2 sourceTile = hopperTile + new Vector2(0, 1); // Below
        // Tile y grows downward, so below is +1 and above is −1: a hopper at (4, 7) takes from (4,
        // 8) and gives to (4, 6).
        Vector2 targetTile = hopperTile + new Vector2(0, -1); // Above
        
        this.ProcessDirectionalTransfer(hopper, location, hopperTile, sourceTile, targetTile, "below", "above", "Up");
    }
    
    private void ProcessRightHopper(Chest hopper, GameLocation location, Vector2 hopperTile)
    {
        // Right hopper: takes items from west (left) and outputs to east (right)
        Vector2 sourceTile = hopperTile + new Vector2(-1, 0); // West side (left)
        // Mirror of the left hopper: a hopper at (10, 5) takes from (9, 5) and gives to (11, 5).
        Vector2 targetTile = hopperTile + new Vector2(1, 0); // East side (right)
        
        this.ProcessDirectionalTransfer(hopper, location, hopperTile, sourceTile, targetTile, "left", "right", "Right");
    }
    
    private void ProcessDownHopper(Chest hopper, GameLocation location, Vector2 hopperTile)
    {
        // Vanilla hopper: takes items from above (north) and outputs to below (south)
        // This ensures the vanilla hopper flag uses the same directional logic for consistency
        Vector2 sourceTile = hopperTile + new Vector2(0, -1); // Above (north)
        // A hopper at (4, 7) takes from (4, 6) and gives to (4, 8).
        Vector2 targetTile = hopperTile + new Vector2(0, 1); // Below (south)
        
        this.ProcessDirectionalTransfer(hopper, location, hopperTile, sourceTile, targetTile, "above", "below", "Down");
    }
    
    private static bool IsLeftHopper(Chest chest)
    {
        // Only the key's presence counts; its value is not read, and a null chest or mod data
        // gives false.
        return chest?.modData?.ContainsKey(LEFT_HOPPER_FLAG) == true;
    }
    
    private static bool IsUpHopper(Chest chest)
    {
        return chest?.modData?.ContainsKey(UP_HOPPER_FLAG) == true;
    }
    
    private static bool IsRightHopper(Chest chest)
    {
        return chest?.modData?.ContainsKey(RIGHT_HOPPER_FLAG) == true;
    }
    
    
    private static bool IsMachine(StardewValley.Object obj)
    {
        // A machine is anything that's not a storage container (chest, etc.)
        // This includes crafting machines, furnaces, process machines, etc.
        return !IsStorageContainer(obj);
    }
    
    private static bool SupportsAutoLoad(StardewValley.Object obj)
    {
        return false;
    }

    private static async void TriggerMachineAutoLoad(StardewValley.Object machine, Chest hopper)
    {
        try
        {
            await machine.AttemptAutoLoad(Game1.player);
        }
        catch (Exception exception)
        {
            ModMonitor.Log($"Error in TriggerMachineAutoLoad: {exception}", LogLevel.Error);
        }
    }
    
    private static bool IsStorageContainer(StardewValley.Object obj)
    {
        // Only Chest objects are counted as valid filter sources
        // This ensures figurines (which aren't Chests) are treated as machines
        return obj is Chest;
    }
    
    
    private static bool DoesItemMatchFilter(Item item, Item filterItem)
    {
        // Requires the same qualified id and the same preserve tag text, null on both sides for
        // items without one; quality is compared only when CompareQuality is on.
        if (item == null || filterItem == null)
            return false;
        
        // Check if items are the same type
        if (item.QualifiedItemId != filterItem.QualifiedItemId)
            return false;
        
        // Verify Flavor IDs match if this is a preserved (flavored) item
        string itemFlavorID = GetItemFlavorID(item);
        string filterItemFlavorID = GetItemFlavorID(filterItem);
        if (itemFlavorID != filterItemFlavorID)
            return false;
        
        // Check quality if enabled
        if (Config.CompareQuality && item.Quality != filterItem.Quality)
            return false;
        
        return true;
    }
    
    private static string GetItemFlavorID(Item item)
    {
        // Check context tags for preserve_sheet_index_ tags
        foreach (string tag in item.GetContextTags())
        {
            // Takes the first tag containing the marker anywhere and strips it, so
            // "preserve_sheet_index_123" yields "123"; no such tag gives null.
            if (tag.Contains("preserve_sheet_index_"))
            {
                return tag.Replace("preserve_sheet_index_", "");
            }
        }
        return null;
    }
    
    // Static method for Harmony patching - blocks vanilla processing for our special hoppers
    public static bool Object_DayUpdate_Prefix(StardewValley.Object __instance)
    {
        // Returning false skips the vanilla DayUpdate for any chest IsDirectionalHopper accepts,
        // plain hoppers included; on an exception the original still runs.
        try
        {
            // Only handle chest objects (hoppers are chests)
            if (__instance is Chest chest)
            {
                // Check if this is any of our directional hoppers
                if (IsDirectionalHopper(chest))
                {
                    return false; // Skip original DayUpdate method entirely
                }
            }
            
            return true; // Run original method for regular objects
        }
        catch (Exception ex)
        {
            ModMonitor.Log($"Error in Object_DayUpdate_Prefix: {ex}", LogLevel.Error);
            return true;
        }
    }
    
    // Prefix patch for minutesElapsed - lets the original method run for all objects
    public static bool Object_minutesElapsed_Prefix(StardewValley.Object __instance, int minutes)
    {
        try
        {
            return true; // Allow vanilla logic for all chest types
        }
        catch (Exception ex)
        {
            ModMonitor.Log($"Error in Object_minutesElapsed_Prefix: {ex}", LogLevel.Error);
            return true;
        }
    }
    
    /// <summary>Handles transfers to Vault chests using the VaultAPI</summary>
    private static bool HandleVaultTransfer(Item item, Chest vaultChest, IList<Item> sourceItems, int sourceIndex, int filterCount)
    {
        // Offers the whole stack, or, with filtering, a positive filter count and the item already
        // in the vault, the smaller of count and stack. Stack 40, filter 10, vault holds it: 10
        // offered; 4 left over means 6 moved and 34 stay in the source. Returns true if anything
        // moved; an exception is logged and counts as no transfer.
        try
        {
            // Determine how many to transfer
            int transferCount = item.Stack;
            
            // If we have a filter (>0), only transfer that specific count
            if (Config.EnableFiltering && filterCount > 0 && VaultAPI.ContainsItem(vaultChest, item))
            {
                transferCount = Math.Min(filterCount, item.Stack);
            }
            
            // Try inserting this limited number of items with proper flavor preservation
            Item itemToStore = item.getOne();
            itemToStore.Stack = transferCount;
            
            Item leftover = VaultAPI.TryInsertItem(vaultChest, itemToStore);
            
            if (leftover == null)
            {
                // All items were inserted, reduce source stack by transferCount
                item.Stack -= transferCount;
                
                // Clear slot if emptied
                if (item.Stack <= 0)
                {
                    sourceItems[sourceIndex] = null;
                }
                
                return true;
            }
            else if (leftover.Stack < itemToStore.Stack)
            {
                // Some items were transferred
                int transferred = itemToStore.Stack - leftover.Stack;
                item.Stack -= transferred;
                
                // Clear slot if emptied
                if (item.Stack <= 0)
                {
                    sourceItems[sourceIndex] = null;
                }
                
                return true;
            }
            
            // No items were transferred
            return false;
        }
        catch (Exception ex)
        {
            ModMonitor.Log($"Error in vault transfer: {ex}", LogLevel.Error);
            return false;
        }
    }
    
    /// <summary>Handles extraction from Vault chests to any target type using the VaultAPI</summary>
    private static void HandleVaultExtraction(Chest vaultChest, StardewValley.Object targetObject, Chest hopper, int maxTransfers, ref int transferCount)
    {
        // Each round pulls up to 999 of the first filter item the vault yields, or of any item
        // when there are no filters, and delivers it: another vault through its API, a chest
        // through addItem, a machine through drop-in when pushing is allowed. The loop ends at
        // maxTransfers rounds, when the vault gives nothing, or when a delivery moves nothing.
        try
        {
            // Get filter items if filtering is enabled
            List<Item> filterItems = new List<Item>();
            if (Config.EnableFiltering)
            {
                // Get all items in the hopper
                foreach (var item in hopper.GetItemsForPlayer())
                {
                    if (item != null)
                    {
                        filterItems.Add(item);
                    }
                }
            }
            
            bool hasFilterItems = Config.EnableFiltering && filterItems.Count > 0;
            
            // Process items until we reach maxTransfers or can't extract anymore
            for (int i = 0; i < maxTransfers; i++)
            {
                // Check if we've reached the maximum items to transfer
                if (transferCount >= maxTransfers)
                    break;
                
                Item extracted = null;
                
                // Determine if we should extract specific items or just any item
                if (hasFilterItems)
                {
                    // Try to extract each item type from the filter until one works
                    foreach (var filterItem in filterItems)
                    {
                        extracted = VaultAPI.TryExtractItem(vaultChest, filterItem, 999);
                        
                        if (extracted != null)
                        {
                            break; // Found an item to extract
                        }
                    }
                }
                else
                {
                    // Try extracting any item
                    extracted = VaultAPI.TryExtractItem(vaultChest, null, 999);
                }
                
                // Exit loop if we can't extract anything
                if (extracted == null)
                    break;
                
                // Track if we successfully transferred this item
                bool transferred = false;
                
                // Target: another chest
                Item notAdded = null;
                if (targetObject is Chest targetChest)
                {
                    if (VaultAPI != null && VaultAPI.IsVault(targetChest))
                    {
                        notAdded = VaultAPI.TryInsertItem(targetChest, extracted);
                        // A delivery counts as soon as at least one unit was taken.
                        transferred = notAdded == null || notAdded.Stack < extracted.Stack;
                    }
                    else
                    {
                        notAdded = targetChest.addItem(extracted); // Returns items that couldn't fit
                        transferred = notAdded == null || notAdded.Stack < extracted.Stack;
                    }
                }
                // --- Target: processing machine ---
                else if (Config.AllowPushToMachines && IsMachine(targetObject))
                {
                    // As in the chest path, drop-in works against the source inventory while
                    // autoLoadFrom is set, and the finally clears it.
                    StardewValley.Object.autoLoadFrom = vaultChest.GetItemsForPlayer();
                    bool loaded = false;
                    try
                    {
                        if (targetObject.performObjectDropInAction(extracted, probe: true, Game1.player))
                        {
                            loaded = targetObject.performObjectDropInAction(extracted, probe: false, Game1.player);
                        }
                    }
                    finally
                    {
                        StardewValley.Object.autoLoadFrom = null;
                    }

                    if (loaded)
                    {
                        // A successful load is counted as consuming one unit; whatever remains
                        // goes back to the vault below.
                        extracted.Stack--;
                        if (extracted.Stack > 0)
                        {
                            notAdded = extracted; // return remainder to vault below
                        }
                        transferred = true;
                    }
                    else
                    {
                        // A refused load leaves transferred false, so the else branch below
                        // returns the extracted items to the vault and stops the loop.
                        notAdded = extracted; // couldn't load – return to vault
                    }
                }
                
                if (transferred)
                {
                    transferCount++;
                    
                    // If we transferred but not the entire stack, put leftovers back in the vault
                    if (notAdded != null && notAdded.Stack > 0)
                    {
                        // Leftovers from a partial delivery go back into the vault.
                        VaultAPI.TryInsertItem(vaultChest, notAdded);
                    }
                }
                else
                {
                    // Couldn't insert anything at all
                    if (extracted != null)
                    {
                        // Put it back in the vault if we couldn't deposit it to the target
                        VaultAPI.TryInsertItem(vaultChest, extracted);
                    }
                    
                    // Exit loop since we couldn't insert anything
                    break;
                }
            } // End of main transfer loop
        }
        catch (Exception ex)
        {
            ModMonitor.Log($"Error in vault extraction: {ex}", LogLevel.Error);
        }
    }

    /// <summary>A directional hopper found in a location.</summary>
    private sealed record HopperEntry(GameLocation Location, Vector2 Tile, Chest Hopper);

    /// <summary>A request to change a hopper's removal lock, sent to the host.</summary>
    private sealed class HopperRemovalRequest
    {
        public ulong SaveId { get; set; }

        public Vector2 Tile { get; set; }

        public bool Locked { get; set; }

        public string Location { get; set; } = "";

        public string Instance { get; set; } = "";
    }
}
