/*
 * Enumerations naming item kinds, broad item categories and food kinds; FoodKind.None marks
 * non-food, and Health, Stamina and Eitr each pick a marker colour.
 */
#nullable enable
namespace CraftingTiers;

public enum Kind
{
    All,

    Swords, Axes, Clubs, Knives, Spears, Polearms, Fists,
    Bows, Crossbows, ElementalMagic, BloodMagic, Bombs,

    Helmets, Chests, Legs, Capes, Shields,

    Arrows, Bolts, Bait, Siege,

    HealthFood, StaminaFood, EitrFood, BalancedFood,
}

public enum Category
{
    All,
    Weapons, Armor, Trinkets, Ammo, Tools, Food, Mead,
    Other,
}

public enum FoodKind
{
    None,

    Health,
    Stamina,
    Eitr,
    Balanced,
}
