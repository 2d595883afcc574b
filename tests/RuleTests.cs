/*
 * Tests the mod's pure rules without a game: the biome tier of an item or a recipe way, the
 * category and kind an item falls under, the choices a filter offers, the kind of a food by its
 * stats, and the order of list entries and where dividers go.
 */
using System.Linq;
using Xunit;

namespace CraftingTiers.Tests;

public class BiomeTiersTests
{
    /// <summary>
    /// Tiers run from 0 for Wood to 7; MoldAnything is not a listed material yet gets 7, and an
    /// unlisted name gets BiomeTiers.Unknown.
    /// </summary>
    [Theory]
    [InlineData("Wood", 0)]
    [InlineData("FineWood", 1)]
    [InlineData("IronScrap", 2)]
    [InlineData("SilverOre", 3)]
    [InlineData("Barley", 4)]
    [InlineData("Sap", 5)]
    [InlineData("FlametalOreNew", 6)]
    [InlineData("GoldOre", 7)]
    [InlineData("MoldAnything", 7)]
    [InlineData("Nothing", BiomeTiers.Unknown)]
    public void ItemsComeFromTheMaterialTableOrTheMoldRule(string item, int tier)
    {
        Assert.Equal(tier, new BiomeTiers().TierOf(item));
    }

    /// <summary>
    /// Traces: Wood 0 with SilverOre 3 gives the latest, 3, but the earliest, 0, when any one
    /// ingredient is enough. Wood with the unknown Nothing stays 0, so an unknown ingredient
    /// doesn't raise a way. The artisan station lifts Wood to 4. Upgrader3 counts as 3, while
    /// Upgrader9 and a bare Upgrader give Unknown.
    /// </summary>
    [Theory]
    [InlineData(null, false, new[] { "Wood", "SilverOre" }, 3)]
    [InlineData(null, true, new[] { "Wood", "SilverOre" }, 0)]
    [InlineData(null, false, new[] { "Wood", "Nothing" }, 0)]
    [InlineData("piece_artisanstation", false, new[] { "Wood" }, 4)]
    [InlineData("piece_stonecutter", false, new[] { "Barley" }, 4)]
    [InlineData("blackforge", false, new[] { "Nothing" }, BiomeTiers.Unknown)]
    [InlineData(null, false, new[] { "Upgrader3", "Wood" }, 3)]
    [InlineData(null, false, new[] { "Upgrader9" }, BiomeTiers.Unknown)]
    [InlineData(null, false, new[] { "Upgrader" }, BiomeTiers.Unknown)]
    public void AWayTakesItsLatestIngredientTheEarliestForAnyOneAndItsStationFloor(string station, bool anyOne, string[] needs, int tier)
    {
        Assert.Equal(tier, new BiomeTiers().TierOf(new Way(station, anyOne, needs)));
    }

    [Fact]
    public void AnItemTakesItsEarliestWayThroughWhatItIsMadeFrom()
    {
        BiomeTiers tiers = new();
        tiers.Add("Copper", new Way(null, false, "CopperOre"));
        tiers.Add("Bronze", new Way(null, false, "Copper", "TinOre"));
        tiers.Add("Bronze", new Way(null, false, "SilverOre"));
        // Bronze has two ways, Copper+TinOre at 1 and SilverOre at 3, and keeps the earliest, 1;
        // Bronze with Wood 0 is then max(1, 0) = 1.
        Assert.Equal(1, tiers.TierOf(new Way(null, false, "Bronze", "Wood")));
    }

    [Fact]
    public void ACycleIsCutAtTheItemBeingWorkedOut()
    {
        BiomeTiers tiers = new();
        tiers.Add("A", new Way(null, false, "B"));
        tiers.Add("A", new Way(null, false, "Barley"));
        tiers.Add("B", new Way(null, false, "A", "SilverOre"));
        // While A is worked out, B's way back through A is dropped whole, not just that one
        // ingredient: otherwise B would be 3 from SilverOre and A would be 3 too. So B has no tier
        // there, A takes Barley's 4, and B then takes max(4, 3) = 4.
        Assert.Equal(4, tiers.TierOf("A"));
        Assert.Equal(4, tiers.TierOf("B"));
    }
}

public class CategoriesTests
{
    /// <summary>
    /// Cases where type alone would mislead: catapult_rock of type Misc is siege ammo, a
    /// torch-animated one-hander is Other, pickaxes and a bow-typed fishing rod are Tools, a
    /// skill-less one-hander is a bomb, and a consumable with no food stats is Mead.
    /// </summary>
    [Theory]
    [InlineData("BombSiege", "Ammo", "None", "OneHanded", "", FoodKind.None, Category.Ammo, Kind.Siege)]
    [InlineData("catapult_rock", "Misc", "None", "OneHanded", "", FoodKind.None, Category.Ammo, Kind.Siege)]
    [InlineData("TurretBolt", "AmmoNonEquipable", "None", "OneHanded", "", FoodKind.None, Category.Ammo, Kind.Siege)]
    [InlineData("HelmetBronze", "Helmet", "None", "OneHanded", "", FoodKind.None, Category.Armor, Kind.Helmets)]
    [InlineData("CapeDeerHide", "Shoulder", "None", "OneHanded", "", FoodKind.None, Category.Armor, Kind.Capes)]
    [InlineData("BeltStrength", "Utility", "None", "OneHanded", "", FoodKind.None, Category.Trinkets, Kind.All)]
    [InlineData("Hammer", "Tool", "None", "OneHanded", "", FoodKind.None, Category.Tools, Kind.All)]
    [InlineData("FishingBait", "Ammo", "None", "OneHanded", "$item_fishingbait", FoodKind.None, Category.Ammo, Kind.Bait)]
    [InlineData("BoltBone", "Ammo", "Crossbows", "OneHanded", "$ammo_bolts", FoodKind.None, Category.Ammo, Kind.Bolts)]
    [InlineData("ArrowWood", "Ammo", "Bows", "OneHanded", "$ammo_arrows", FoodKind.None, Category.Ammo, Kind.Arrows)]
    [InlineData("MeadHealthMinor", "Consumable", "None", "OneHanded", "", FoodKind.None, Category.Mead, Kind.All)]
    [InlineData("QueensJam", "Consumable", "None", "OneHanded", "", FoodKind.Stamina, Category.Food, Kind.StaminaFood)]
    [InlineData("Torch", "OneHandedWeapon", "Clubs", "Torch", "", FoodKind.None, Category.Other, Kind.All)]
    [InlineData("SwordIron", "OneHandedWeapon", "Swords", "OneHanded", "", FoodKind.None, Category.Weapons, Kind.Swords)]
    [InlineData("PickaxeIron", "TwoHandedWeapon", "Pickaxes", "OneHanded", "", FoodKind.None, Category.Tools, Kind.All)]
    [InlineData("FishingRod", "Bow", "None", "Bow", "", FoodKind.None, Category.Tools, Kind.All)]
    [InlineData("BombOoze", "OneHandedWeapon", "None", "OneHanded", "", FoodKind.None, Category.Weapons, Kind.Bombs)]
    [InlineData("ShieldBlock", "TwoHandedWeapon", "Blocking", "OneHanded", "", FoodKind.None, Category.Weapons, Kind.All)]
    [InlineData("Bronze", "Material", "None", "OneHanded", "", FoodKind.None, Category.Other, Kind.All)]
    public void AnItemFallsUnderOneCategoryAndKind(string prefab, string type, string skill, string animation, string ammo,
        FoodKind food, Category category, Kind kind)
    {
        Place place = Categories.Of(prefab, type, skill, animation, ammo, food);
        Assert.Equal((category, kind), (place.Category, place.Kind));
    }

    private static readonly Place[] Places =
        [new(Category.Weapons, Kind.Swords), new(Category.Weapons, Kind.Axes), new(Category.Food, Kind.HealthFood)];

    [Fact]
    public void TheFilterOffersKindsOnlyWithinOneCategoryAndFallsBackToAll()
    {
        // Armor is not among the places, so the choice falls back to All. With two categories in
        // view no kinds are offered, which also drops Swords, and everything shows.
        Filter all = new(Places, Category.Armor, Kind.Swords);
        Assert.Equal((Category.All, Kind.All), (all.Category, all.Kind));
        Assert.Equal([Category.Weapons, Category.Food], all.Categories);
        Assert.Empty(all.Kinds);
        Assert.True(all.Shows(Places[2]));

        // Bows is not a kind of the places, so the kind resets to All, and the food place is
        // hidden.
        Filter weapons = new(Places, Category.Weapons, Kind.Bows);
        Assert.Equal([Kind.Swords, Kind.Axes], weapons.Kinds);
        Assert.Equal(Kind.All, weapons.Kind);
        Assert.False(weapons.Shows(Places[2]));

        Filter axes = new(Places, Category.Weapons, Kind.Axes);
        Assert.Equal([false, true, false], Places.Select(axes.Shows));
    }

    [Fact]
    public void ASingleCategoryOffersItsKindsAndOneKindOffersNoChoice()
    {
        // When only one category exists, kinds are offered even under All, so Axes is kept. A
        // single place or none leaves nothing to choose.
        Filter swords = new(Places.Take(2).ToList(), Category.All, Kind.Axes);
        Assert.Equal((Category.All, Kind.Axes), (swords.Category, swords.Kind));
        Assert.True(swords.HasChoices);
        Assert.False(new Filter(Places.Take(1).ToList(), Category.All, Kind.All).HasChoices);
        Assert.False(new Filter([], Category.All, Kind.All).HasChoices);
    }

    [Theory]
    [InlineData(0f, 0f, 0f, FoodKind.None)]
    [InlineData(10f, 10f, 40f, FoodKind.Eitr)]
    [InlineData(30f, 10f, 0f, FoodKind.Health)]
    [InlineData(14f, 40f, 0f, FoodKind.Stamina)]
    [InlineData(20f, 10f, 0f, FoodKind.Balanced)]
    [InlineData(20f, 20f, 40f, FoodKind.Balanced)]
    public void FoodIsSortedByItsStats(float health, float stamina, float eitr, FoodKind kind)
    {
        Assert.Equal(kind, FoodRules.KindOf(health, stamina, eitr));
    }
}

public class TierOrderTests
{
    /// <summary>
    /// Each entry is a tier, whether it is craftable, and a food value; indexes 1 and 3 are tier 2,
    /// and the rest are tier 0.
    /// </summary>
    private static readonly TierEntry[] Entries =
        [new(0, false, 0f), new(2, false, 0f), new(0, true, 0f), new(2, false, 50f), new(0, false, 0f)];

    [Theory]
    [InlineData(true, true, true, new[] { 3, 1, 2, 0, 4 })]
    [InlineData(false, true, true, new[] { 2, 0, 4, 3, 1 })]
    [InlineData(true, false, false, new[] { 1, 3, 0, 2, 4 })]
    public void EntriesSortByTierThenCraftableThenFoodThenOriginalPlace(bool highest, bool craftable, bool food, int[] order)
    {
        Assert.Equal(order, TierOrder.Arrange(Entries, highest, craftable, food));
    }

    [Fact]
    public void DividersGoAboveEachTierOnlyWhenThereAreSeveral()
    {
        // In 1,3,0,2,4 a tier starts at positions 0 and 2. Entries 0 and 2 share one tier, so no
        // dividers go above them.
        Assert.Equal([true, false, true, false, false], TierOrder.Dividers(Entries, [1, 3, 0, 2, 4]));
        Assert.Equal([false, false], TierOrder.Dividers(Entries, [0, 2]));
        Assert.Empty(TierOrder.Dividers(Entries, []));
    }
}
