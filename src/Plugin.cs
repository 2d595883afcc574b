/*
 * Registers seven admin-only on/off settings, patches the game's inventory screen with Harmony,
 * and redraws the crafting panel whenever a setting changes or the server's settings arrive. When
 * the game rebuilds its recipe list, the prefix first passes the list to CategoryTab.Apply, which
 * may replace it, and the postfix then hands the drawn list to TierList.Apply. A failure in either
 * step is caught and logged, and that step's added pieces are removed. BiomeSource gives each
 * recipe a biome number from ObjectDB's recipes and from the smelter, cooking station and
 * fermenter conversions, and rebuilds its table when the database or its recipe count changes.
 * Unloading removes the patches and the added pieces, then redraws once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CraftingTiers
{
    /// <summary>
    /// Groups the crafting and upgrade lists by biome: the latest one anything in a recipe comes from.
    /// <para>
    /// An ingredient made at a smelter, cooking station or fermenter counts as what it was made from, and
    /// a recipe made at some stations counts as at least that station's biome.
    /// </para>
    /// </summary>
    [BepInPlugin(Id, "Crafting Tiers", "1.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin's id and the Harmony id, so UnpatchSelf in OnDestroy removes
        /// exactly the patches PatchAll applied under it.
        /// </summary>
        internal const string Id = "local.valheim.craftingtiers";

        /// <summary>
        /// Static so the patch classes and Refresh, which have no plugin instance, can log; it is
        /// null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so code outside Plugin can read them without an instance; every one of them is
        /// null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> GroupByTier;
        internal static ConfigEntry<bool> HighestFirst;
        internal static ConfigEntry<bool> CraftableFirst;
        internal static ConfigEntry<bool> FoodByStats;
        internal static ConfigEntry<bool> ShowDividers;
        internal static ConfigEntry<bool> ShowFoodForks;
        internal static ConfigEntry<bool> ShowFilterTab;

        /// <summary>
        /// Null until Awake creates it, which is why OnDestroy calls UnpatchSelf through ?.
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;

            GroupByTier = Bind("Crafting list", "GroupByTier", true,
                "Group the crafting and upgrade lists by biome: the latest one the ingredients come from. Off gives the game's own order.");
            HighestFirst = Bind("Crafting list", "HighestTierFirst", true,
                "Put the latest biome at the top. Off starts with the Meadows.");
            CraftableFirst = Bind("Crafting list", "CraftableFirstInTier", true,
                "Inside each biome, list what you can make right now before what you lack ingredients for.");
            FoodByStats = Bind("Crafting list", "BestFoodFirstInTier", true,
                "Inside each biome, list food with the most health + stamina + eitr first.");
            ShowDividers = Bind("Crafting list", "ShowDividers", true,
                "Show a divider with the biome's name above each group. Only shown when the list has more than one biome.");
            ShowFoodForks = Bind("Crafting list", "ShowFoodForks", true,
                "Show the inventory's fork beside each food: red for mostly health, yellow for mostly stamina, blue for mostly eitr, white for balanced.");
            ShowFilterTab = Bind("Filter tab", "ShowFilterTab", true,
                "Add a third tab beside Craft and Upgrade: the same recipes with buttons for weapons, armor, food and so on. The game's own two tabs stay as they are.");

            // Any of the seven settings changing, whether locally or through synchronization,
            // redraws the list; the handler ignores the sender and the event data.
            foreach (ConfigEntry<bool> option in new[]
                {GroupByTier, HighestFirst, CraftableFirst, FoodByStats, ShowDividers, ShowFoodForks, ShowFilterTab})
                option.SettingChanged += (_, _) => Refresh();

            // The event is static, so OnDestroy must unsubscribe or it would keep calling into
            // this plugin after unload.
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;

            harmony = new Harmony(Id);
            // Applies every [HarmonyPatch] class in this assembly, including the nested patch
            // classes below.
            harmony.PatchAll(typeof(Plugin).Assembly);

            // Refresh returns at once unless the inventory is open, so at startup this call
            // normally does nothing.
            Refresh();
            Logger.LogInfo("Crafting Tiers loaded.");
        }

        private void OnDestroy()
        {
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;

            // Unpatching comes first, so the redraw on the last line runs the game's
            // UpdateRecipeList without the prefix and postfix adding the tab or dividers back.
            harmony?.UnpatchSelf();
            TierList.ClearDividers();
            CategoryTab.Remove();
            Refresh();
        }

        private static void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            Refresh();
        }

        /// <summary>
        /// Appends the server note to every description; IsAdminOnly is the flag Jotunn's
        /// configuration synchronization reads, so a server's value replaces the local one.
        /// </summary>
        private ConfigEntry<bool> Bind(string section, string key, bool value, string description)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(description + " On a server with this mod, the server's value applies.",
                    null, new ConfigurationManagerAttributes {IsAdminOnly = true}));
        }

        /// <summary>Draw the crafting panel again while the inventory is open.</summary>
        internal static void Refresh(bool focusSelected = false)
        {
            // Redrawing only makes sense with the inventory open and a local player present;
            // otherwise nothing happens.
            InventoryGui inventory = InventoryGui.instance;
            if (inventory == null || !InventoryGui.IsVisible() || Player.m_localPlayer == null) return;

            try
            {
                // UpdateCraftingPanel is not public, so it is found by reflection on each call,
                // and ?. skips the call if it is not found. Invoke wraps anything the method
                // throws in another exception, which is why the warning reads InnerException
                // first.
                MethodInfo update = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
                update?.Invoke(inventory, new object[] {focusSelected});
            }
            catch (Exception error)
            {
                Log.LogWarning("Could not redraw the crafting list: " + (error.InnerException ?? error).Message);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class UpdateRecipeListPatch
        {
            /// <summary>
            /// Taking recipes by ref lets the filter hand the game's method a different list from
            /// the one it was called with.
            /// </summary>
            private static void Prefix(InventoryGui __instance, ref List<Recipe> recipes)
            {
                // Clearing before every rebuild keeps dividers from the previous drawing out of
                // the new one.
                TierList.ClearDividers();

                // The filter comes first, so only the recipes it keeps are grouped afterwards.
                try
                {
                    recipes = CategoryTab.Apply(__instance, recipes);
                }
                catch (Exception error)
                {
                    // The assignment never happened, so the game still draws its unfiltered list;
                    // removing the tab keeps it from lingering half made.
                    CategoryTab.Remove();
                    Log.LogWarning("Could not show the filter tab: " + error);
                }
            }

            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    // Runs after the game has built and drawn its list, so grouping works on what
                    // the filter kept.
                    TierList.Apply(__instance);
                }
                catch (Exception error)
                {
                    TierList.ClearDividers();
                    Log.LogWarning("Could not group the crafting list: " + error);
                }
            }
        }

        /// <summary>The filter tab counts as the craft tab.</summary>
        [HarmonyPatch(typeof(InventoryGui), "InCraftTab")]
        private static class InCraftTabPatch
        {
            private static void Postfix(ref bool __result)
            {
                // The |= keeps the game's own true and adds true while the filter tab shows, so
                // code that checks for the craft tab treats the filter tab the same way.
                __result |= CategoryTab.Showing;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
        private static class CraftPressedPatch
        {
            private static void Prefix()
            {
                // A prefix, so the game's Craft handler runs with the filter tab already left and
                // InCraftTab no longer forced true.
                CategoryTab.Leave();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
        private static class UpgradePressedPatch
        {
            private static void Prefix()
            {
                // Same as for Craft: without it, InCraftTab would still report true after
                // switching to Upgrade.
                CategoryTab.Leave();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        private static class GamepadPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Runs after the game's own gamepad handling for the recipe list on the same
                // frame.
                CategoryTab.Gamepad(__instance);
            }
        }
    }

    /// <summary>Which biome each recipe comes from, worked out once per ObjectDB.</summary>
    internal static class BiomeSource
    {
        /// <summary>
        /// The table is keyed on the ObjectDB instance and its recipe count; a different database
        /// or a changed count rebuilds it on the next lookup.
        /// </summary>
        private static BiomeTiers tiers;
        private static ObjectDB builtFrom;
        private static int builtRecipes;

        /// <summary>
        /// Returns an index into BiomeTiers.Biomes, 0 for meadows up to 7, or BiomeTiers.Unknown
        /// (-1).
        /// </summary>
        internal static int TierOf(Recipe recipe)
        {
            ObjectDB database = ObjectDB.instance;
            if (tiers == null || builtFrom != database || builtRecipes != database.m_recipes.Count)
            {
                tiers = Build(database);
                builtFrom = database;
                builtRecipes = database.m_recipes.Count;
            }

            // The recipe's Way is made fresh on each call; only per-item answers are remembered
            // inside BiomeTiers.
            return tiers.TierOf(WayOf(recipe));
        }

        private static BiomeTiers Build(ObjectDB database)
        {
            BiomeTiers tiers = new();

            // Disabled recipes and recipes without an item add no way, so an item made only by
            // them falls back to the fixed material list or stays unknown.
            foreach (Recipe recipe in database.m_recipes)
                if (recipe && recipe.m_enabled && recipe.m_item)
                    tiers.Add(recipe.m_item.name, WayOf(recipe));

            // What a smelter, cooking station or fermenter makes counts as what it was made from.
            foreach ((ItemDrop from, ItemDrop into) in Conversions())
                tiers.Add(into.name, new Way(null, false, from.name));

            return tiers;
        }

        /// <summary>Every from-to pair a smelter, cooking station or fermenter is set up with.</summary>
        internal static IEnumerable<(ItemDrop from, ItemDrop into)> Conversions()
        {
            // With no scene loaded the sequence is empty, so items from the three stations are
            // judged only by recipes and the fixed list.
            if (ZNetScene.instance == null) yield break;

            // Each of the three components is checked on its own, so a prefab carrying more than
            // one yields the conversions of all of them.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;

                if (prefab.TryGetComponent(out Smelter smelter))
                    foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                        if (conversion.m_from && conversion.m_to) yield return (conversion.m_from, conversion.m_to);

                if (prefab.TryGetComponent(out CookingStation station))
                    foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                        if (conversion.m_from && conversion.m_to) yield return (conversion.m_from, conversion.m_to);

                if (prefab.TryGetComponent(out Fermenter fermenter))
                    foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                        if (conversion.m_from && conversion.m_to) yield return (conversion.m_from, conversion.m_to);
            }
        }

        /// <summary>
        /// An ingredient with no item or an amount of zero or less is left out of the way entirely,
        /// so it cannot raise the tier.
        /// </summary>
        private static Way WayOf(Recipe recipe)
        {
            string station = recipe.m_craftingStation ? recipe.m_craftingStation.name : null;

            string[] needs = recipe.m_resources
                .Where(need => need != null && need.m_resItem && need.m_amount > 0)
                .Select(need => need.m_resItem.name)
                .ToArray();

            return new Way(station, recipe.m_requireOnlyOneIngredient, needs);
        }
    }
}
