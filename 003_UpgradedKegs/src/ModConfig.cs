/*
 * Holds the settings for the keg tiers, copper through prismatic. These are feature toggles, a
 * recipe string and prices per tier, and per-tier increase and decrease amounts. The property
 * defaults give a config's starting values.
 */
namespace UpgradedKegs;

public sealed class ModConfig
{
    /// <summary>
    /// All four toggles default to off, so prismatic kegs, purchases and speed changes start
    /// disabled.
    /// </summary>
    public bool EnablePrismaticKegs { get; set; } = false;
    public bool PurchaseKegs { get; set; } = false;
    public bool IncreaseProcessingSpeed { get; set; } = false;
    public bool DecreaseProcessingSpeed { get; set; } = false;

    /// <summary>
    /// Each recipe is an item ID, a space, then a count. Every tier past copper is made from the
    /// tier below it, for example 5 copper kegs for one iron keg, and later tiers take 2.
    /// </summary>
    public string CopperKegRecipe { get; set; } = "(BC)12 10";
    public string IronKegRecipe { get; set; } = "(BC)garnovex.WelraRix.Machines_Keg-Copper 5";
    public string GoldKegRecipe { get; set; } = "(BC)garnovex.WelraRix.Machines_Keg-Iron 2";
    public string IridiumKegRecipe { get; set; } = "(BC)garnovex.WelraRix.Machines_Keg-Gold 2";
    public string PrismaticKegRecipe { get; set; }= "(BC)garnovex.WelraRix.Machines_Keg-Iridium 2";

    /// <summary>
    /// Recipe prices rise 2.5x from copper to iron, then double each tier, and each keg costs twice its
    /// recipe.
    /// </summary>
    public int CopperKegRecipePrice {get; set; } = 20000;
    public int IronKegRecipePrice {get; set; } = 50000;
    public int GoldKegRecipePrice {get; set; } = 100000;
    public int IridiumKegRecipePrice {get; set; } = 200000;
    public int PrismaticKegRecipePrice {get; set; } = 400000;

    public int CopperKegPrice { get; set; } = 40000;
    public int IronKegPrice { get; set; } = 100000;
    public int GoldKegPrice { get; set; } = 200000;
    public int IridiumKegPrice { get; set; } = 400000;
    public int PrismaticKegPrice { get; set; } = 800000;

    /// <summary>
    /// Increase and decrease amounts share defaults, rising by 10 per tier from 10 for copper to 50
    /// for prismatic.
    /// </summary>
    public int CopperKegIncrease { get; set; } = 10;
    public int IronKegIncrease { get; set; } = 20;
    public int GoldKegIncrease { get; set; } = 30;
    public int IridiumKegIncrease { get; set; } = 40;
    public int PrismaticKegIncrease { get; set; } = 50;

    public int CopperKegDecrease { get; set; } = 10;
    public int IronKegDecrease { get; set; } = 20;
    public int GoldKegDecrease { get; set; } = 30;
    public int IridiumKegDecrease { get; set; } = 40;
    public int PrismaticKegDecrease { get; set; } = 50;
}
