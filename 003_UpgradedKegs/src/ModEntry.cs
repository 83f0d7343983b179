/*
 * Changes the processing times of tiered keg machines in the game's Data/Machines asset to match
 * the user's config, and exposes config values to Content Patcher. Entry reads the config and
 * flattens it into the static Options map of strings, which the ConfigValue token and
 * ConfigOptions read. At game launch it registers Content Patcher tokens, including some that
 * mirror two other mods' config files, and builds the Generic Mod Config Menu page. On save load
 * it settles conflicting speed options, rebuilds Options and invalidates Data/Machines. The
 * AssetRequested handler then reapplies the percentage changes to freshly loaded machine data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using StardewValley;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using GenericModConfigMenu;
using StardewValley.GameData.Machines;

namespace UpgradedKegs
{
    public class ModEntry : Mod
    {
        /// <summary>
        /// Live settings, edited by the config menu and read by the asset edit each time it runs.
        /// The menu's reset replaces the whole object, so always read it through this field rather
        /// than keeping a reference elsewhere.
        /// </summary>
        public ModConfig Config;
        public static IModHelper SHelper { get; private set; }

        /// <summary>
        /// Written by the ConfigValue token's GetValues with the last property name it was asked
        /// for.
        /// </summary>
        internal static string lastRequestedPropertyName;

        public override void Entry(IModHelper helper)
        {
            // Harmony patches are applied before any event handler is attached, so they are
            // already in place when the events below first fire.
            BatchMachinePatches.Apply(new Harmony(this.ModManifest.UniqueID), this.Monitor);

            this.Helper.Events.GameLoop.GameLaunched += this.OnGameLaunched;
            this.Helper.Events.GameLoop.SaveLoaded += this.OnSaveLoaded;
            this.Helper.Events.Content.AssetRequested += this.OnAssetRequested;

            // Options is filled here as well as on save load, so the ConfigValue token can answer
            // from game launch onwards, before any save exists.
            this.Config = helper.ReadConfig<ModConfig>();
            Options = GetTokenValues(this.Config);
        }

        /// <summary>
        /// This object is what other mods receive when they ask SMAPI's mod registry for this mod's
        /// API.
        /// </summary>
        public override object GetApi() {
            return new LogisticsValidationApi(Helper);
        }

        /// <summary>
        /// Maps each public ModConfig property name to its value as invariant-culture text, with
        /// case-sensitive keys. It is replaced as a whole by GetTokenValues, only in Entry and
        /// OnSaveLoaded, and is never edited in place.
        /// </summary>
        internal static Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.Ordinal);

        private void OnGameLaunched(object? sender, GameLaunchedEventArgs e)
        {
            // Content Patcher is optional. If it is absent, no token below is registered, but the
            // machine-time edit in OnAssetRequested still runs.
            IContentPatcherAPI api = this.Helper.ModRegistry.GetApi<IContentPatcherAPI>("Pathoschild.ContentPatcher");
            if (api != null)
            {
                // The ConfigValue token takes a ModConfig property name as input and answers with
                // that property's entry in Options.
                api.RegisterToken(this.ModManifest, "ConfigValue", new UpgradedKegs.Tokens.ConfigValue());
            }

            // Mirror tokens are registered only when the other mod is loaded. Each lambda rereads
            // and parses that mod's config.json every time Content Patcher evaluates the token,
            // and returns the named setting as a one-element string array.
            if (api != null && Helper.ModRegistry.IsLoaded("NCarigon.MoreSensibleJuicesCP"))
            {
                api.RegisterToken(this.ModManifest, "UseNormalWineRecipeMSJ", () => new string[]{ModHelperExtensions.ReadContentPackConfigMSJ(this.Helper)["UseNormalWineRecipe"].ToString()});
                api.RegisterToken(this.ModManifest, "UseNormalBeerRecipeMSJ", () => new string[]{ModHelperExtensions.ReadContentPackConfigMSJ(this.Helper)["UseNormalBeerRecipe"].ToString()});
                api.RegisterToken(this.ModManifest, "UseNormalPaleAleRecipeMSJ", () => new string[]{ModHelperExtensions.ReadContentPackConfigMSJ(this.Helper)["UseNormalPaleAleRecipe"].ToString()});
                api.RegisterToken(this.ModManifest, "UseNormalSakeRecipeMSJ", () => new string[]{ModHelperExtensions.ReadContentPackConfigMSJ(this.Helper)["UseNormalSakeRecipe"].ToString()});
            }

            // This block follows the same pattern for the second mod. The keys contain spaces
            // because they are looked up by their exact property names in that mod's JSON.
            if (api != null && Helper.ModRegistry.IsLoaded("Cornucopia.ArtisanMachines"))
            {
                api.RegisterToken(this.ModManifest, "EnableVegetableWineCAM", () => new string[]{ModHelperExtensions.ReadContentPackConfigCAM(this.Helper)["Enable Vegetable Wine"].ToString()});
                api.RegisterToken(this.ModManifest, "EnableJuicerCAM", () => new string[]{ModHelperExtensions.ReadContentPackConfigCAM(this.Helper)["Enable Juicer"].ToString()});
            }

            // The config menu is also optional. Without it, settings come only from config.json as
            // read in Entry.
            IGenericModConfigMenuApi gmcm = this.Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (gmcm != null)
            {
                // Reset swaps in a new ModConfig holding its defaults. Save writes Config to disk
                // and then invalidates Data/Machines, so the asset edit runs again with the new
                // percentages on the next load of that asset.
                gmcm.Register(
                    mod: this.ModManifest,
                    reset: () => this.Config = new ModConfig(),
                    save: () => 
                    {
                        this.Helper.WriteConfig(this.Config);
                        this.Helper.GameContent.InvalidateCache("Data\\Machines");
                    }
                );

                // The menu shows entries in the order they are added, so each section title must
                // be added before the options that belong under it.
                gmcm.AddSectionTitle(
                    mod: this.ModManifest,
                    text: () => this.Helper.Translation.Get("config.section.Tier.name"),
                    tooltip: () => this.Helper.Translation.Get("config.section.Tier.description")
                );

                // Switching prismatic kegs off skips only their time adjustment in
                // OnAssetRequested. The other tiers are unaffected.
                gmcm.AddBoolOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.EnablePrismaticKegs.name"),
                    tooltip: () => this.Helper.Translation.Get("config.EnablePrismaticKegs.description"),
                    getValue: () => this.Config.EnablePrismaticKegs,
                    setValue: value => this.Config.EnablePrismaticKegs = value
                );

                gmcm.AddSectionTitle(
                    mod: this.ModManifest,
                    text: () => this.Helper.Translation.Get("config.section.Recipe.name"),
                    tooltip: () => this.Helper.Translation.Get("config.section.Recipe.description")
                );

                // Recipe values are free text and are stored as typed, with no checks made here.
                gmcm.AddTextOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.CopperKegRecipe.name"),
                    getValue: () => this.Config.CopperKegRecipe,
                    setValue: value => this.Config.CopperKegRecipe = value
                );

                gmcm.AddTextOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.IronKegRecipe.name"),
                    getValue: () => this.Config.IronKegRecipe,
                    setValue: value => this.Config.IronKegRecipe = value
                );

                gmcm.AddTextOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.GoldKegRecipe.name"),
                    getValue: () => this.Config.GoldKegRecipe,
                    setValue: value => this.Config.GoldKegRecipe = value
                );

                gmcm.AddTextOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.IridiumKegRecipe.name"),
                    getValue: () => this.Config.IridiumKegRecipe,
                    setValue: value => this.Config.IridiumKegRecipe = value
                );

                gmcm.AddTextOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.PrismaticKegRecipe.name"),
                    getValue: () => this.Config.PrismaticKegRecipe,
                    setValue: value => this.Config.PrismaticKegRecipe = value
                );

                gmcm.AddSectionTitle(
                    mod: this.ModManifest,
                    text: () => this.Helper.Translation.Get("config.section.Shop.name"),
                    tooltip: () => this.Helper.Translation.Get("config.section.Shop.description")
                );

                // The shop settings are only stored here. Nothing in this class reads them.
                gmcm.AddBoolOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.PurchaseKegs.name"),
                    tooltip: () => this.Helper.Translation.Get("config.PurchaseKegs.description"),
                    getValue: () => this.Config.PurchaseKegs,
                    setValue: value => this.Config.PurchaseKegs = value
                );

                // Prices are plain numbers with no minimum or maximum set in the menu.
                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.CopperKegRecipePrice.name"), 
                    getValue: () => this.Config.CopperKegRecipePrice, 
                    setValue: value => this.Config.CopperKegRecipePrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IronKegRecipePrice.name"), 
                    getValue: () => this.Config.IronKegRecipePrice, 
                    setValue: value => this.Config.IronKegRecipePrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.GoldKegRecipePrice.name"), 
                    getValue: () => this.Config.GoldKegRecipePrice, 
                    setValue: value => this.Config.GoldKegRecipePrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IridiumKegRecipePrice.name"), 
                    getValue: () => this.Config.IridiumKegRecipePrice, 
                    setValue: value => this.Config.IridiumKegRecipePrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.PrismaticKegRecipePrice.name"), 
                    getValue: () => this.Config.PrismaticKegRecipePrice, 
                    setValue: value => this.Config.PrismaticKegRecipePrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.CopperKegPrice.name"), 
                    getValue: () => this.Config.CopperKegPrice, 
                    setValue: value => this.Config.CopperKegPrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IronKegPrice.name"), 
                    getValue: () => this.Config.IronKegPrice, 
                    setValue: value => this.Config.IronKegPrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.GoldKegPrice.name"), 
                    getValue: () => this.Config.GoldKegPrice, 
                    setValue: value => this.Config.GoldKegPrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IridiumKegPrice.name"), 
                    getValue: () => this.Config.IridiumKegPrice, 
                    setValue: value => this.Config.IridiumKegPrice = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.PrismaticKegPrice.name"), 
                    getValue: () => this.Config.PrismaticKegPrice, 
                    setValue: value => this.Config.PrismaticKegPrice = value
                );

                gmcm.AddSectionTitle(
                    mod: this.ModManifest,
                    text: () => this.Helper.Translation.Get("config.section.ProcessingSpeed.name"),
                    tooltip: () => this.Helper.Translation.Get("config.ProcessingSpeed.description")
                );

                // Increase shortens each output rule's MinutesUntilReady by the tier's percentage,
                // and Decrease lengthens it. If both are switched on, OnSaveLoaded turns both off.
                gmcm.AddBoolOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.IncreaseProcessingSpeed.name"),
                    tooltip: () => this.Helper.Translation.Get("config.IncreaseProcessingSpeed.description"),
                    getValue: () => this.Config.IncreaseProcessingSpeed,
                    setValue: value => this.Config.IncreaseProcessingSpeed = value
                );

                // The per-tier values are whole percentages. For example, 25 for copper turns a
                // 1000-minute rule into 750 minutes.
                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.CopperKegIncrease.name"), 
                    getValue: () => this.Config.CopperKegIncrease, 
                    setValue: value => this.Config.CopperKegIncrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IronKegIncrease.name"), 
                    getValue: () => this.Config.IronKegIncrease, 
                    setValue: value => this.Config.IronKegIncrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.GoldKegIncrease.name"), 
                    getValue: () => this.Config.GoldKegIncrease, 
                    setValue: value => this.Config.GoldKegIncrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IridiumKegIncrease.name"), 
                    getValue: () => this.Config.IridiumKegIncrease, 
                    setValue: value => this.Config.IridiumKegIncrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.PrismaticKegIncrease.name"), 
                    getValue: () => this.Config.PrismaticKegIncrease, 
                    setValue: value => this.Config.PrismaticKegIncrease = value
                );

                // Decrease is applied after Increase in the asset edit. For that reason the two
                // options are not meant to be active together.
                gmcm.AddBoolOption(
                    mod: this.ModManifest,
                    name: () => this.Helper.Translation.Get("config.DecreaseProcessingSpeed.name"),
                    tooltip: () => this.Helper.Translation.Get("config.DecreaseProcessingSpeed.description"),
                    getValue: () => this.Config.DecreaseProcessingSpeed,
                    setValue: value => this.Config.DecreaseProcessingSpeed = value
                );

                // For example, a copper value of 50 turns a 90-minute rule into 135 minutes.
                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.CopperKegDecrease.name"), 
                    getValue: () => this.Config.CopperKegDecrease, 
                    setValue: value => this.Config.CopperKegDecrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IronKegDecrease.name"), 
                    getValue: () => this.Config.IronKegDecrease, 
                    setValue: value => this.Config.IronKegDecrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.GoldKegDecrease.name"), 
                    getValue: () => this.Config.GoldKegDecrease, 
                    setValue: value => this.Config.GoldKegDecrease = value
                );

                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.IridiumKegDecrease.name"), 
                    getValue: () => this.Config.IridiumKegDecrease, 
                    setValue: value => this.Config.IridiumKegDecrease = value
                );

                // Prismatic percentages take effect only when EnablePrismaticKegs is also on.
                gmcm.AddNumberOption(
                    mod: this.ModManifest, 
                    name: () => this.Helper.Translation.Get("config.PrismaticKegDecrease.name"), 
                    getValue: () => this.Config.PrismaticKegDecrease, 
                    setValue: value => this.Config.PrismaticKegDecrease = value
                );
            }
        }

        /// <summary>
        /// Runs after a save finishes loading. Here the config is settled, token values are
        /// refreshed and machine data is reloaded.
        /// </summary>
        private void OnSaveLoaded(object sender, SaveLoadedEventArgs e)
        {
            // With both options on, each rule would be shortened and then lengthened. At 25% each,
            // 100 minutes would become 75 and then 93. Both options are therefore switched off.
            // The change is made only in memory and is not written to config.json.
            if (Config.IncreaseProcessingSpeed && Config.DecreaseProcessingSpeed)
            {
                Config.IncreaseProcessingSpeed = false;
                Config.DecreaseProcessingSpeed = false;
            }

            // The token values are read after the conflict is settled, so they match the machine edit.
            Options = GetTokenValues(this.Config);

            // Invalidating forces Data/Machines to load again, so OnAssetRequested reapplies the
            // settled settings. Each edit starts from freshly loaded data, so the percentages do
            // not stack over repeated invalidations.
            this.Helper.GameContent.InvalidateCache("Data\\Machines");
        }

        /// <summary>
        /// Reads every readable public instance property of ModConfig through reflection. Fields
        /// are not included. Each value is formatted with the invariant culture, so an int 25
        /// becomes "25" whatever the player's locale, and a null value becomes an empty string.
        /// </summary>
        private static Dictionary<string, string> GetTokenValues(ModConfig config)
        {
            return typeof(ModConfig)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead)
                .ToDictionary(
                    property => property.Name,
                    property => Convert.ToString(property.GetValue(config), CultureInfo.InvariantCulture) ?? string.Empty,
                    StringComparer.Ordinal
                );
        }

        /// <summary>
        /// The handler uses low event priority and late edit priority, so edits queued ahead of
        /// this one in the same request are applied first. The percentages are then taken from the
        /// MinutesUntilReady values those edits left behind.
        /// </summary>
        [EventPriority(EventPriority.Low)]
        private void OnAssetRequested(object sender, AssetRequestedEventArgs e)
        {
            // SMAPI normalises asset names, so this check also matches the "Data\\Machines" name
            // used when the cache is invalidated.
            if (!e.NameWithoutLocale.IsEquivalentTo("Data/Machines"))
                return;

            e.Edit(asset =>
            {
                // The dictionary is keyed by qualified machine item ID. Changes to the MachineData
                // objects in it change the loaded asset directly.
                var data = asset.AsDictionary<string, MachineData>().Data;
                // An ID that is not present leaves its variable null, and each block below checks
                // for null before looping. The IDs must match the machines' qualified item IDs
                // exactly.
                data.TryGetValue("(BC)garnovex.WelraRix.Machines_Keg-Copper", out MachineData coppermachine);
                data.TryGetValue("(BC)garnovex.WelraRix.Machines_Keg-Iron", out MachineData ironmachine);
                data.TryGetValue("(BC)garnovex.WelraRix.Machines_Keg-Gold", out MachineData goldmachine);
                data.TryGetValue("(BC)garnovex.WelraRix.Machines_Keg-Iridium", out MachineData iridiummachine);

                if (Config.IncreaseProcessingSpeed)
                {
                    if (coppermachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in coppermachine.OutputRules)
                        {
                            // Multiplying before dividing keeps precision, but the integer
                            // division still truncates. For example, 90 minutes at 25% removes
                            // 90*25/100 = 22 minutes, leaving 68. A value of 100 reduces the time
                            // to 0.
                            outputRule.MinutesUntilReady -= outputRule.MinutesUntilReady * Config.CopperKegIncrease / 100;
                        }
                    }
                    if (ironmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in ironmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady -= outputRule.MinutesUntilReady * Config.IronKegIncrease / 100;
                        }
                    }
                    if (goldmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in goldmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady -= outputRule.MinutesUntilReady * Config.GoldKegIncrease / 100;
                        }
                    }
                    if (iridiummachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in iridiummachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady -= outputRule.MinutesUntilReady * Config.IridiumKegIncrease / 100;
                        }
                    }
                }
                // This block runs after the Increase block, which is why OnSaveLoaded clears both
                // flags when both are set.
                if (Config.DecreaseProcessingSpeed)
                {
                    if (coppermachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in coppermachine.OutputRules)
                        {
                            // The same truncation applies here. For example, 90 minutes at 50%
                            // adds 45 minutes, giving 135.
                            outputRule.MinutesUntilReady += outputRule.MinutesUntilReady * Config.CopperKegDecrease / 100;
                        }
                    }
                    if (ironmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in ironmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady += outputRule.MinutesUntilReady * Config.IronKegDecrease / 100;
                        }
                    }
                    if (goldmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in goldmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady += outputRule.MinutesUntilReady * Config.GoldKegDecrease / 100;
                        }
                    }
                    if (iridiummachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in iridiummachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady += outputRule.MinutesUntilReady * Config.IridiumKegDecrease / 100;
                        }
                    }
                }
                // The prismatic keg is looked up only inside this branch. When the option is off,
                // its data is left exactly as loaded.
                if (Config.EnablePrismaticKegs)
                {
                    data.TryGetValue("(BC)garnovex.WelraRix.Machines_Keg-Prismatic", out MachineData prismaticmachine);
                    // Unlike the other tiers, the speed flag and the null check are combined here
                    // into a single condition.
                    if (Config.IncreaseProcessingSpeed && prismaticmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in prismaticmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady -= outputRule.MinutesUntilReady * Config.PrismaticKegIncrease / 100;
                        }
                    }
                    if (Config.DecreaseProcessingSpeed && prismaticmachine is not null)
                    {
                        foreach (MachineOutputRule outputRule in prismaticmachine.OutputRules)
                        {
                            outputRule.MinutesUntilReady += outputRule.MinutesUntilReady * Config.PrismaticKegDecrease / 100;
                        }
                    }
                }
            }, priority: AssetEditPriority.Late);
        }
    }
}
