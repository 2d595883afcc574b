/*
 * Drives the mod end to end through Host: each test builds a world from text lines, loads the
 * plugin, feeds input steps and reads back Describe's screen lines. On that screen the first line
 * lists the tabs, lines starting "==" are tier dividers, a "Filters:" line shows the filter row,
 * and lines indented two spaces are recipe rows. Console output goes into a StringWriter so the
 * plugin's log lines can be checked. The console and CategoryTab's chosen filter are shared by the
 * whole process, which is why the assembly runs tests one at a time and Dispose resets both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CraftingTiers.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftingTiers.Tests;

/// <summary>Each job as the start drives it: the mod loaded on a fresh world, the inventory open.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Each line is a Host step: a translated word, an item with optional type, skill and
    /// health/stamina/eitr food stats, a smelter from ore to metal, a recipe with an optional
    /// station and item:count needs, or an amount held. For example, holding Wood 10 and Flint 10
    /// covers KnifeFlint's Wood:2 Flint:4, so its row has no "(missing ingredients)". Gadget needs
    /// Mystery, which nothing ties to a biome, so it lands under "?".
    /// </summary>
    private static readonly string[] World =
    [
        "word $biome_meadows Meadows", "word $biome_blackforest Black Forest", "word $biome_swamp Swamp", "word $menu_filter Filter",
        "word $inventory_craftbutton Craft", "word $inventory_upgradebutton Upgrade",
        "item TrophyEikthyr", "item TrophyTheElder", "item TrophyBonemass",
        "item Wood", "item Flint", "item RawMeat", "item CopperOre", "item Copper", "item TinOre", "item Tin", "item Bronze",
        "item IronScrap", "item Iron", "item Mystery",
        "item KnifeFlint type=OneHandedWeapon skill=Knives", "item AxeBronze type=OneHandedWeapon skill=Axes",
        "item SwordIron type=OneHandedWeapon skill=Swords", "item HelmetBronze type=Helmet", "item Gadget",
        "item CookedMeat type=Consumable food=30/10/0", "item Stew type=Consumable food=30/30/0",
        "item QueensJam type=Consumable food=14/40/0", "item EitrSoup type=Consumable food=10/10/40",
        "smelter CopperOre Copper", "smelter TinOre Tin", "smelter IronScrap Iron",
        "recipe KnifeFlint Wood:2 Flint:4", "recipe CookedMeat RawMeat:1", "recipe Stew RawMeat:2",
        "recipe Bronze station=forge Copper:2 Tin:1", "recipe EitrSoup Copper:1", "recipe AxeBronze Wood:4 Bronze:8",
        "recipe HelmetBronze Bronze:5", "recipe QueensJam Iron:1", "recipe SwordIron Wood:2 Iron:20", "recipe Gadget Mystery:1",
        "hold Wood 10", "hold Flint 10", "hold Copper 3", "hold Tin 1", "hold KnifeFlint 1", "hold HelmetBronze 1",
    ];

    /// <summary>
    /// Receives everything written to the console, including the plugin's "[Info   :Crafting
    /// Tiers]" and "[Warning:Crafting Tiers]" lines.
    /// </summary>
    private readonly StringWriter log = new();
    private Host host;

    /// <summary>
    /// xUnit builds a fresh instance per test, so each test captures its own log from the first
    /// step on.
    /// </summary>
    public JobTests() => Console.SetOut(log);

    public void Dispose()
    {
        // CategoryTab.Choose is static, so without this reset a category chosen in one test would
        // still be set when the next test opens its filter.
        CategoryTab.Choose(Category.All, Kind.All);
        host?.Unload();
        // Hands the console back to a real stdout writer; AutoFlush keeps later output from
        // sitting unwritten in the buffer.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }

    private List<string> Start(params string[] steps) => StartIn(World, steps);

    private List<string> StartIn(IEnumerable<string> world, params string[] steps)
    {
        // Tests that start twice, such as the dividers and filter-tab tests, unload the earlier
        // mod first so only one instance reacts to the steps.
        host?.Unload();
        host = new Host(world);
        host.Load();
        foreach (string step in steps) host.Step(step);
        return host.Describe();
    }

    private List<string> Run(string step)
    {
        host.Step(step);
        return host.Describe();
    }

    /// <summary>
    /// Takes the first word of each indented row, so "  QueensJam (stamina fork) (missing
    /// ingredients)" yields "QueensJam".
    /// </summary>
    private static string[] Rows(List<string> screen) =>
        screen.Where(line => line.StartsWith("  ")).Select(line => line.Trim().Split(' ')[0]).ToArray();

    private static string[] Dividers(List<string> screen) => screen.Where(line => line.StartsWith("==")).ToArray();

    /// <summary>
    /// Gives null when no line matches, which lets tests assert that the Filters row is gone.
    /// </summary>
    private static string Line(List<string> screen, string start) => screen.FirstOrDefault(line => line.StartsWith(start));

    [Fact]
    public void LoadingBindsTheSevenAdminOnlySettingsAndLogs()
    {
        Start();
        ConfigEntryBase[] entries = host.Plugin.Config.ToArray();
        // Definitions print as section.key, and this order is the order the seven settings are
        // bound.
        Assert.Equal(["Crafting list.GroupByTier", "Crafting list.HighestTierFirst", "Crafting list.CraftableFirstInTier",
            "Crafting list.BestFoodFirstInTier", "Crafting list.ShowDividers", "Crafting list.ShowFoodForks", "Filter tab.ShowFilterTab"],
            entries.Select(entry => entry.Definition.ToString()));
        Assert.All(entries, entry =>
        {
            // Every setting starts switched on; BoxedValue is an object, so this compares the
            // boxed bool.
            Assert.Equal(true, entry.BoxedValue);
            // Single throws unless there is exactly one ConfigurationManagerAttributes tag on each
            // entry.
            Assert.True(entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
        });
        Assert.Contains("[Info   :Crafting Tiers] Crafting Tiers loaded.", log.ToString());
    }

    /// <summary>
    /// Default trace: Swamp rows (needing Iron, which only smelts from IronScrap) come first, then
    /// Black Forest (Copper and Tin), then Meadows, with Gadget last under "?". In Black Forest,
    /// EitrSoup and Bronze lead because 3 Copper and 1 Tin cover them; EitrSoup goes ahead as food.
    /// In Meadows, craftable KnifeFlint leads and Stew comes before CookedMeat. GroupByTier=false
    /// gives back the recipe order of the world.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "QueensJam SwordIron EitrSoup Bronze AxeBronze HelmetBronze KnifeFlint Stew CookedMeat Gadget")]
    [InlineData(new[] { "set HighestTierFirst=false" }, "KnifeFlint Stew CookedMeat EitrSoup Bronze AxeBronze HelmetBronze QueensJam SwordIron Gadget")]
    [InlineData(new[] { "set CraftableFirstInTier=false" }, "QueensJam SwordIron EitrSoup Bronze AxeBronze HelmetBronze Stew CookedMeat KnifeFlint Gadget")]
    [InlineData(new[] { "set BestFoodFirstInTier=false" }, "QueensJam SwordIron Bronze EitrSoup AxeBronze HelmetBronze KnifeFlint CookedMeat Stew Gadget")]
    [InlineData(new[] { "set GroupByTier=false" }, "KnifeFlint CookedMeat Stew Bronze EitrSoup AxeBronze HelmetBronze QueensJam SwordIron Gadget")]
    public void TheListIsGroupedByBiome(string[] steps, string order)
    {
        Assert.Equal(order.Split(' '), Rows(Start(steps)));
    }

    [Fact]
    public void ARecipeMadeBackFromItsOwnProductKeepsTheBiomeOfTheFirstWay()
    {
        // Iron can now also be made from IronNails, which are themselves made from Iron. Iron
        // still takes the Swamp tier of the smelter way, so both new rows follow the two Swamp
        // rows in recipe order.
        List<string> screen = StartIn(World.Concat(["item IronNails", "recipe IronNails Iron:1", "recipe Iron IronNails:1 Wood:1"]));
        Assert.Equal(["QueensJam", "SwordIron", "IronNails", "Iron"], Rows(screen).Take(4));
    }

    [Fact]
    public void DividersNameEachBiomeWithItsTrophyOnlyWhenThereAreSeveral()
    {
        // The divider order follows HighestTierFirst. The "?" group has no trophy.
        Assert.Equal(["== Swamp == [TrophyBonemass]", "== Black Forest == [TrophyTheElder]", "== Meadows == [TrophyEikthyr]", "== ? =="],
            Dividers(Start()));
        // With Armor chosen only HelmetBronze shows, a single tier, so no divider is drawn.
        Assert.Empty(Dividers(Start("filter", "choose Armor")));
    }

    [Fact]
    public void FoodGetsAForkTintedByItsKind()
    {
        List<string> screen = Start();
        // The tint follows the food stats: QueensJam 14/40 stamina, EitrSoup 40 eitr, Stew 30/30
        // balanced, CookedMeat 30/10 health. Rows whose needs are not held are marked missing.
        Assert.Contains("  QueensJam (stamina fork) (missing ingredients)", screen);
        Assert.Contains("  EitrSoup (eitr fork)", screen);
        Assert.Contains("  Stew (balanced fork) (missing ingredients)", screen);
        Assert.Contains("  CookedMeat (health fork) (missing ingredients)", screen);
        Assert.Contains("  KnifeFlint", screen);
        Assert.DoesNotContain(Run("set ShowFoodForks=false"), line => line.Contains("fork"));
    }

    [Fact]
    public void TheFilterTabNarrowsTheListWhileItShows()
    {
        // Brackets mark the selected tab; FILTER is added after the game's two tabs.
        Assert.Equal("Tabs: [Craft] Upgrade FILTER", Start()[0]);
        List<string> screen = Run("filter");
        Assert.Equal("Tabs: Craft Upgrade [FILTER]", screen[0]);
        Assert.Equal("Filters: All | *All Weapons Armor Food Other", Line(screen, "Filters"));
        // The game's own craft-tab check still reports the craft tab while the filter shows.
        Assert.True(host.Gui.InCraftTab());

        screen = Run("choose Weapons");
        // The header names the choice before the bar and stars it after; choosing a category adds
        // its kinds to the row.
        Assert.Equal("Filters: Weapons | All *Weapons Armor Food Other Swords Axes Knives", Line(screen, "Filters"));
        Assert.Equal(["SwordIron", "AxeBronze", "KnifeFlint"], Rows(screen));
        Assert.Equal(["AxeBronze"], Rows(Run("choose Axes")));
        // Choosing the chosen kind again clears it, so all three weapons return.
        Assert.Equal(3, Rows(Run("choose Axes")).Length);

        screen = Run("craft");
        Assert.Equal("Tabs: [Craft] Upgrade FILTER", screen[0]);
        Assert.Null(Line(screen, "Filters"));
        Assert.Equal("Tabs: Craft [Upgrade] FILTER", Run("upgrade")[0]);
        Assert.False(host.Gui.InCraftTab());
        screen = Run("filter");
        // The Weapons choice survives a trip through Craft and Upgrade.
        Assert.Equal("Filters: Weapons | All *Weapons Armor Food Other Swords Axes Knives", Line(screen, "Filters"));
        Assert.Equal(["SwordIron", "AxeBronze", "KnifeFlint"], Rows(screen));
        Run("upgrade");
        Assert.Equal("Tabs: Craft [Upgrade]", Run("set ShowFilterTab=false")[0]);

        // A world with one recipe leaves nothing to choose between, so no FILTER tab is added.
        Assert.DoesNotContain("FILTER", StartIn(["item KnifeFlint type=OneHandedWeapon skill=Knives", "recipe KnifeFlint"])[0]);
    }

    [Fact]
    public void TheGamepadOpensTheFilterAndStepsAroundIt()
    {
        // The first JobTabRight goes from Craft to Upgrade, the second to FILTER, which starts on
        // All with all ten rows.
        Start("press JoyTabRight");
        List<string> screen = Run("press JoyTabRight");
        Assert.Equal("Tabs: Craft Upgrade [FILTER]", screen[0]);
        Assert.Equal(10, Rows(screen).Length);
        // The d-pad steps categories and wraps from All back to the last one, Other. The stick
        // steps kinds within Weapons, and from All it wraps to the last kind, Knives.
        Assert.StartsWith("Filters: Other |", Line(Run("press JoyDPadLeft"), "Filters"));
        Assert.StartsWith("Filters: All |", Line(Run("press JoyDPadRight"), "Filters"));
        Run("press JoyDPadRight");
        Assert.StartsWith("Filters: Weapons · Knives |", Line(Run("press JoyLStickLeft"), "Filters"));
        Run("choose Armor");
        // Armor holds only HelmetBronze, and here the stick moves on to Food, the next category.
        Assert.StartsWith("Filters: Food |", Line(Run("press JoyLStickRight"), "Filters"));
    }

    [Theory]
    [InlineData("Spanish", "Todo Armas Armadura Comida")]
    [InlineData("English", "All Weapons Armor Food")]
    [InlineData("German", "Alles Weapons Rüstung Essen")]
    public void ButtonNamesFollowTheGameLanguage(string language, string names)
    {
        // The same game words are added for every language, yet only German shows them. German's
        // Weapons stays in English because no word for it is given.
        List<string> screen = StartIn(World.Concat([$"language {language}", "word $radial_all Alles", "word $item_armor Rüstung",
            "word $item_food Essen", "word $menu_filter Filter"]), "filter");
        Assert.StartsWith($"Filters: {names.Split(' ')[0]} | *{names}", Line(screen, "Filters"));
    }

    [Theory]
    [InlineData("set")]
    [InlineData("sync")]
    public void AChangedSettingRedrawsTheList(string how)
    {
        Assert.NotEmpty(Dividers(Start()));
        // Both a local set and a synced value redraw at once, with no reopening of the inventory.
        Assert.Empty(Dividers(Run(how + " ShowDividers=false")));
    }

    [Fact]
    public void UnloadingRemovesEverythingAndRedrawsTheGamesOrder()
    {
        Start("filter", "choose Weapons");
        List<string> screen = Run("unload");
        Assert.Equal("Tabs: [Craft] Upgrade", screen[0]);
        Assert.Null(Line(screen, "Filters"));
        Assert.Empty(Dividers(screen));
        // After unload the rows fall back to the recipe order of the world.
        Assert.Equal("KnifeFlint CookedMeat Stew Bronze EitrSoup AxeBronze HelmetBronze QueensJam SwordIron Gadget".Split(' '), Rows(screen));
        // Switching tabs after unload adds no dividers back.
        Assert.DoesNotContain(Run("upgrade"), line => line.StartsWith("=="));
    }

    [Fact]
    public void AFailingFilterIsLoggedAndItsTabRemoved()
    {
        Start("filter");
        // Nulling the game's requirement list makes the next filter redraw throw.
        host.Gui.m_recipeRequirementList = null;
        List<string> screen = Run("choose Weapons");
        Assert.Contains("[Warning:Crafting Tiers] Could not show the filter tab: System.NullReferenceException", log.ToString());
        Assert.Equal("Tabs: [Craft] Upgrade", screen[0]);
        Assert.Null(Line(screen, "Filters"));
        // The list survives the failure: the craft tab is selected again and all ten rows show
        // unfiltered.
        Assert.Equal(10, Rows(screen).Length);
    }

    [Fact]
    public void FailingGroupingIsLoggedAndItsDividersRemoved()
    {
        Start();
        // With the item table gone, the regrouping that the setting change triggers throws.
        ObjectDB.instance.m_items = null;
        List<string> screen = Run("set HighestTierFirst=false");
        Assert.Contains("[Warning:Crafting Tiers] Could not group the crafting list: ", log.ToString());
        Assert.Empty(Dividers(screen));
    }
}
