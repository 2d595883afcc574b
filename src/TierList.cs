/*
 * Rearranges the crafting panel's recipe rows after the game fills them, reading the row list and
 * each row's Recipe, InterfaceElement and CanCraft properties by reflection. Apply first adds
 * coloured food markers to food rows, then, when grouping is on, sorts the rows through TierOrder,
 * moves each row element to its new height and inserts divider objects between tiers. Dividers are
 * kept in a static list so ClearDividers can destroy them all, while markers are parented to the
 * row elements themselves. Plugin settings decide which steps run and how rows are ranked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharedData = ItemDrop.ItemData.SharedData;

namespace CraftingTiers;

internal static class TierList
{
    /// <summary>
    /// Reflected handles to non-public fields; if a name is not found the handle is null, so Apply
    /// does nothing and Group treats the base size as zero.
    /// </summary>
    private static readonly FieldInfo AvailableField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo BaseSizeField = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

    /// <summary>Item whose icon heads each biome tier.</summary>
    private static readonly string[] BiomeIcons =
    [
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
        "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader", "CrownJewel",
    ];

    internal static readonly Color TitleColor = new Color(1f, 0.72f, 0.36f, 1f);

    private static readonly Color LineColor = new Color(0.85f, 0.65f, 0.35f, 0.45f);
    private static readonly Color HealthColor = new Color(1f, 0.5f, 0.5f, 1f);
    private static readonly Color StaminaColor = new Color(1f, 1f, 0.5f, 1f);
    private static readonly Color EitrColor = new Color(0.6f, 0.6f, 1f, 1f);
    /// <summary>
    /// Every divider AddDivider creates, so ClearDividers can destroy them; entries Unity has
    /// already destroyed test false and are skipped.
    /// </summary>
    private static readonly List<GameObject> Dividers = [];

    /// <summary>
    /// Space kept clear at the right edge of rows and dividers.
    /// </summary>
    private const float RightMargin = 5f;

    /// <summary>
    /// The fork sprite is drawn ForkSize square, but spacing treats only ForkVisibleWidth of it as
    /// drawn, with ForkGap between it and the name.
    /// </summary>
    private const float ForkSize = 24f;
    private const float ForkVisibleWidth = 10.5f;
    private const float ForkGap = 3f;

    private const float BossSize = 22f;

    /// <summary>
    /// Resolved once from the first row's runtime type and reused for every later row, so all rows
    /// must share that type.
    /// </summary>
    private static PropertyInfo recipeProperty;
    private static PropertyInfo elementProperty;
    private static PropertyInfo canCraftProperty;

    internal static void ClearDividers()
    {
        foreach (GameObject divider in Dividers)
        {
            if (divider) UnityEngine.Object.Destroy(divider);
        }
        Dividers.Clear();
    }

    internal static void Apply(InventoryGui gui)
    {
        // The empty check also guarantees rows[0] exists for the lookup below.
        if (AvailableField?.GetValue(gui) is not IList rows || rows.Count == 0) return;

        if (recipeProperty is null)
        {
            Type row = rows[0].GetType();
            recipeProperty = AccessTools.Property(row, "Recipe");
            elementProperty = AccessTools.Property(row, "InterfaceElement");
            canCraftProperty = AccessTools.Property(row, "CanCraft");
        }

        // Markers go on first; grouping only moves the row elements, so the markers travel with
        // them.
        if (Plugin.ShowFoodForks.Value) AddForks(gui, rows);
        if (Plugin.GroupByTier.Value) Group(gui, rows);
    }

    private static void Group(InventoryGui gui, IList rows)
    {
        // entries[i] and original[i] both describe the row at index i before sorting, and order
        // indexes into both.
        TierEntry[] entries = new TierEntry[rows.Count];
        object[] original = new object[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            original[i] = rows[i];
            Recipe recipe = (Recipe)recipeProperty.GetValue(original[i]);
            int tier = BiomeSource.TierOf(recipe);
            // -1 means absent from the map; simplest first, these go last.
            if (tier == BiomeTiers.Unknown && !Plugin.HighestFirst.Value) tier = int.MaxValue;
            entries[i] = new TierEntry(tier, (bool)canCraftProperty.GetValue(original[i]), FoodValue(recipe));
        }

        int[] order = TierOrder.Arrange(entries, Plugin.HighestFirst.Value, Plugin.CraftableFirst.Value, Plugin.FoodByStats.Value);
        // Without dividers an all-false array keeps the layout loop the same.
        bool[] dividers = Plugin.ShowDividers.Value ? TierOrder.Dividers(entries, order) : new bool[order.Length];
        float rowHeight = gui.m_recipeListSpace;
        float top = 0f;
        // Each divider takes one row height directly above its row. Example with row height h and
        // dividers true, true, false: divider at 0, row at h, divider at 2h, row at 3h, row at 4h,
        // leaving top at 5h as the content height.
        for (int i = 0; i < order.Length; i++)
        {
            object row = original[order[i]];
            // Writes back into the game's own list so it holds the rows in displayed order.
            rows[i] = row;
            RectTransform element = ((GameObject)elementProperty.GetValue(row)).transform as RectTransform;
            if (dividers[i])
            {
                AddDivider(gui, element, entries[order[i]].Tier, top);
                top += rowHeight;
            }
            element.anchoredPosition = new Vector2(0f, -top);
            top += rowHeight;
        }

        // Never shrink below the size at load time.
        float baseSize = BaseSizeField?.GetValue(gui) is float value ? value : 0f;
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, top));
    }

    /// <summary>
    /// Uses the product's own stats when it is a consumable, otherwise those of the item its
    /// m_appendToolTip points to, or null when there is none; the result is also null when
    /// FoodRules classes the stats as None.
    /// </summary>
    private static SharedData FoodOf(Recipe recipe)
    {
        SharedData shared = recipe.m_item.m_itemData.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) shared = shared.m_appendToolTip ? shared.m_appendToolTip.m_itemData.m_shared : null;
        return shared is not null && FoodRules.KindOf(shared.m_food, shared.m_foodStamina, shared.m_foodEitr) != FoodKind.None ? shared : null;
    }

    /// <summary>
    /// Sum of health, stamina and eitr, the key for ranking food by stats; 0 for anything FoodOf
    /// rejects.
    /// </summary>
    private static float FoodValue(Recipe recipe)
    {
        SharedData food = FoodOf(recipe);
        return food is not null ? food.m_food + food.m_foodStamina + food.m_foodEitr : 0f;
    }

    private static void AddForks(InventoryGui gui, IList rows)
    {
        // Without the inventory's food icon no markers are drawn at all.
        Sprite fork = ForkOf(gui);
        if (fork == null) return;

        foreach (object row in rows)
        {
            Recipe recipe = (Recipe)recipeProperty.GetValue(row);
            SharedData food = FoodOf(recipe);
            if (food is null) continue;

            FoodKind kind = FoodRules.KindOf(food.m_food, food.m_foodStamina, food.m_foodEitr);
            RectTransform parent = (RectTransform)((GameObject)elementProperty.GetValue(row)).transform;
            // A child of the row element, so it moves whenever Group repositions the row.
            GameObject obj = new("CraftingTiers.Fork", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(ForkSize, ForkSize);
            // Anchored at the middle of the right edge; its centre sits RightMargin plus half the
            // visible width inside it, -(5 + 5.25) = -10.25.
            rect.anchoredPosition = new Vector2(-(RightMargin + ForkVisibleWidth / 2f), 0f);
            Image image = obj.GetComponent<Image>();
            image.sprite = fork;
            image.color = ColorOf(kind);
            // Not a raycast target, so clicks still reach the row beneath.
            image.raycastTarget = false;

            // Keep the name clear of it, otherwise the long ones run under.
            RectTransform name = parent.Find("name") as RectTransform;
            if (name is not null)
            {
                // Example: a 300-wide row gives 300 - 5 - 10.5 - 3 = 281.5; a name starting at x
                // 40 is capped at 241.5 wide, and a narrower name keeps its width.
                float limit = parent.rect.width - RightMargin - ForkVisibleWidth - ForkGap;
                name.sizeDelta = new Vector2(Mathf.Min(name.sizeDelta.x, limit - name.anchoredPosition.x), name.sizeDelta.y);
            }
        }
    }

    /// <summary>The food icon of the inventory grid's element prefab.</summary>
    internal static Sprite ForkOf(InventoryGui gui)
    {
        // Returns null at any missing step: no grid, no prefab, no foodicon child or no Image on
        // it.
        GameObject prefab = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
        Transform found = prefab != null ? prefab.transform.Find("foodicon") : null;
        return found != null ? found.GetComponent<Image>()?.sprite : null;
    }

    /// <summary>
    /// Balanced and None both fall through to white.
    /// </summary>
    internal static Color ColorOf(FoodKind kind) => kind switch
    {
        FoodKind.Health => HealthColor,
        FoodKind.Stamina => StaminaColor,
        FoodKind.Eitr => EitrColor,
        _ => Color.white,
    };

    /// <summary>Headed line over the first row of a tier.</summary>
    /// <param name="row">The recipe element it heads, which the divider is sized to match.</param>
    /// <param name="tier">Tier of the rows it heads, -1 for those the map never reaches.</param>
    /// <param name="y">Position of the row it heads, measured downward from the top.</param>
    private static void AddDivider(InventoryGui gui, RectTransform row, int tier, float y)
    {
        // Registered before anything is attached, so destroying it through ClearDividers also
        // removes its children.
        GameObject obj = new("CraftingTiers.Divider", typeof(RectTransform));
        Dividers.Add(obj);

        RectTransform rect = (RectTransform)obj.transform;
        rect.SetParent(gui.m_recipeListRoot, false);
        // Copies the row's anchors, pivot and size so the divider fills exactly one row slot at
        // the given offset.
        rect.anchorMin = row.anchorMin;
        rect.anchorMax = row.anchorMax;
        rect.pivot = row.pivot;
        rect.sizeDelta = row.sizeDelta;
        rect.anchoredPosition = new Vector2(0f, -y);

        // Both -1 and the int.MaxValue that Group gives unmapped tiers count as unknown, getting
        // no trophy and a "?" label.
        bool known = tier >= 0 && tier < BiomeTiers.Biomes.Length;
        float width = row.rect.width - RightMargin;
        float indent = 0f;

        // The trophy sits centred on the row's own icon position.
        Sprite icon = known ? IconOf(BiomeIcons[tier]) : null;
        if (icon != null && row.Find("icon") is RectTransform slot)
        {
            Image image = AddImage(rect, "Icon");
            RectTransform icon_rect = image.rectTransform;
            icon_rect.anchorMin = slot.anchorMin;
            icon_rect.anchorMax = slot.anchorMax;
            icon_rect.pivot = new Vector2(0.5f, 0.5f);
            icon_rect.sizeDelta = new Vector2(BossSize, BossSize);
            // slot.rect.center is measured from the slot's pivot, so adding it to the slot's
            // anchored position puts the trophy's centre on the slot's centre whatever pivot the
            // slot uses.
            icon_rect.anchoredPosition = slot.anchoredPosition + slot.rect.center;
            image.sprite = icon;
            image.preserveAspect = true;
        }

        RectTransform template = row.Find("name") as RectTransform;
        if (template != null)
        {
            // Cloning the row's name text keeps its font, size and placement; only width,
            // wrapping, colour and text change.
            GameObject label_obj = UnityEngine.Object.Instantiate(template.gameObject, rect, false);
            label_obj.name = "Biome";
            RectTransform label_rect = (RectTransform)label_obj.transform;
            // Ends the label RightMargin short of the row's right edge, measured from where the
            // name starts.
            label_rect.sizeDelta = new Vector2(width - template.anchoredPosition.x, template.sizeDelta.y);
            TMP_Text label = label_obj.GetComponent<TMP_Text>();
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.color = TitleColor;
            label.raycastTarget = false;
            label.text = known ? Localization.instance.Localize("$biome_" + BiomeTiers.Biomes[tier]) : "?";
            // The line then starts under the label text; with no name template it starts at x 0.
            indent = template.anchoredPosition.x;
        }

        Image line = AddImage(rect, "Line");
        RectTransform line_rect = line.rectTransform;
        line_rect.anchorMin = Vector2.zero;
        line_rect.anchorMax = Vector2.zero;
        line_rect.pivot = Vector2.zero;
        line_rect.sizeDelta = new Vector2(width - indent, 2f);
        line_rect.anchoredPosition = new Vector2(indent, 1f);
        line.color = LineColor;
    }

    private static Image AddImage(RectTransform parent, string name)
    {
        Image image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        image.transform.SetParent(parent, false);
        image.raycastTarget = false;
        return image;
    }

    internal static Sprite IconOf(string item)
    {
        // Null when the item has no prefab or its prefab has no icons; AddDivider then leaves the
        // trophy out.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        return prefab != null ? IconOf(prefab.GetComponent<ItemDrop>()) : null;
    }

    internal static Sprite IconOf(ItemDrop item)
    {
        Sprite[] icons = item != null ? item.m_itemData.m_shared.m_icons : null;
        return icons is { Length: > 0 } ? icons[0] : null;
    }
}
