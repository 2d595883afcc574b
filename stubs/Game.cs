/*
 * Stand-in for the game's classes the mod uses: items, recipes, the object database, the scene's
 * converting stations, the player, the language table, gamepad input and the inventory screen. The
 * inventory screen builds a plain crafting panel and lists recipes into it; the methods the mod
 * patches are kept from inlining so the patches apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Torch, Trophy,
            TwoHandedWeapon, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, Crossbow, Staves }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public ItemDrop m_appendToolTip;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Sprite[] m_icons = [];
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public string m_ammoType = "";
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        Crossbows, Farming,
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = [];
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
}

/// <summary>What the smelter, cooking station and fermenter share: the items each one turns into others.</summary>
public abstract class ItemConverter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : ItemConverter { }

public class CookingStation : ItemConverter { }

public class Fermenter : ItemConverter { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Dictionary<string, int> items = new Dictionary<string, int>();

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void AddItem(string name, int amount) => items[name] = CountItems(name) + amount;

    public int CountItems(string name) => items.TryGetValue(name, out int count) ? count : 0;
}

/// <summary>Turns $tokens into the words of the selected language; a token with no word stays as it is.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    private string language = "English";

    public string GetSelectedLanguage() => language;

    /// <summary>
    /// Unlike the game, which loads the chosen language's words, this stub only records the name
    /// and clears every word, so words come only from AddWord calls made afterwards.
    /// </summary>
    public void SetLanguage(string name)
    {
        language = name;
        words.Clear();
    }

    public void AddWord(string token, string text) => words[token.TrimStart('$')] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

/// <summary>Gamepad buttons: a press counts as down until the frame ends or it is reset.</summary>
public static class ZInput
{
    private static readonly HashSet<string> down = new HashSet<string>();

    public static void Press(string name) => down.Add(name);

    public static bool GetButtonDown(string name) => down.Contains(name);

    public static void ResetButtonStatus(string name) => down.Remove(name);

    public static void EndFrame() => down.Clear();
}

public class UIGroupHandler : MonoBehaviour { }

public class ButtonTextColor : MonoBehaviour
{
    private Color m_defaultColor = Color.white;
    private Color m_defaultMeshColor = new Color(0.9f, 0.8f, 0.6f, 1f);
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_sfxPrefabVibrationOnly;
    public GameObject m_enterSfxPrefab;
    public GameObject m_enterSfxPrefabVibrationOnly;
}

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey;
}

public class UIInputHint : MonoBehaviour { }

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";

    /// <summary>
    /// Empty in this stub; in the game it hides the tooltip currently shown.
    /// </summary>
    public static void HideTooltip() { }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// <summary>
/// The crafting panel: a craft and an upgrade tab, and a list with one row per recipe. The craft
/// tab lists every enabled recipe, the upgrade tab those whose item the player holds.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public InventoryGrid m_playerGrid;
    public GameObject[] m_recipeRequirementList;
    public UIGroupHandler[] m_uiGroups;

    private float m_recipeListBaseSize = 400f;
    private readonly List<RecipeRow> m_availableRecipes = new List<RecipeRow>();
    private UIGroupHandler m_activeGroup;
    private bool visible;

    /// <summary>One drawn row of the recipe list.</summary>
    public class RecipeRow
    {
        public RecipeRow(Recipe recipe, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    private void Awake()
    {
        instance = this;
        m_tabCraft = AddTab("TabCraft", "$inventory_craftbutton", new Vector2(60f, -20f), "JoyTabLeft");
        m_tabUpgrade = AddTab("TabUpgrade", "$inventory_upgradebutton", new Vector2(160f, -20f), "JoyTabRight");
        m_tabCraft.interactable = false;
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);

        RectTransform list = AddRect(transform, "RecipeList", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -60f), new Vector2(300f, 400f));
        RectTransform backdrop = AddRect(list, "Recipes", Vector2.zero, new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
        backdrop.gameObject.AddComponent<Image>().type = Image.Type.Sliced;
        m_recipeListRoot = AddRect(backdrop, "ListRoot", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(0f, 400f));

        m_recipeElementPrefab = AddRect(null, "RecipeElement", new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(0f, 30f)).gameObject;
        AddRect(m_recipeElementPrefab.transform, "icon", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(20f, 0f), new Vector2(24f, 24f)).gameObject.AddComponent<Image>();
        AddRect(m_recipeElementPrefab.transform, "name", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(40f, 0f), new Vector2(250f, 30f)).gameObject.AddComponent<TMP_Text>();

        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        AddRect(m_playerGrid.m_elementPrefab.transform, "foodicon", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(24f, 24f))
            .gameObject.AddComponent<Image>().sprite = new Sprite("foodicon");

        GameObject tooltip = new GameObject("Tooltip", typeof(RectTransform));
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(index =>
        {
            GameObject requirement = new GameObject("res" + index, typeof(RectTransform), typeof(UITooltip));
            requirement.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
            return requirement;
        }).ToArray();

        m_uiGroups = Enumerable.Range(0, 4).Select(index => new GameObject("group" + index, typeof(UIGroupHandler)).GetComponent<UIGroupHandler>()).ToArray();
    }

    private Button AddTab(string name, string label, Vector2 position, string key)
    {
        RectTransform rect = AddRect(transform, name, new Vector2(0f, 1f), new Vector2(0f, 1f), position, new Vector2(90f, 30f));
        GameObject tab = rect.gameObject;
        tab.AddComponent<Image>();
        tab.AddComponent<ButtonTextColor>();
        ButtonSfx sfx = tab.AddComponent<ButtonSfx>();
        sfx.m_sfxPrefab = new GameObject("sfx_click");
        tab.AddComponent<UIGamePad>().m_zinputKey = key;
        AddRect(rect, "Text", Vector2.zero, new Vector2(1f, 1f), Vector2.zero, Vector2.zero).gameObject.AddComponent<TMP_Text>().text = Localization.instance.Localize(label);
        new GameObject("hint", typeof(RectTransform), typeof(UIInputHint)).transform.SetParent(rect, false);
        return tab.AddComponent<Button>();
    }

    private static RectTransform AddRect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    public static bool IsVisible() => instance && instance.visible;

    public void Show()
    {
        visible = true;
        UpdateCraftingPanel();
    }

    public void Hide() => visible = false;

    /// <summary>One frame: the tab buttons, then the list's gamepad input.</summary>
    public void Update()
    {
        if (!visible) return;
        if (ZInput.GetButtonDown(m_tabCraft.GetComponent<UIGamePad>().m_zinputKey) && !InCraftTab()) OnTabCraftPressed();
        else if (ZInput.GetButtonDown(m_tabUpgrade.GetComponent<UIGamePad>().m_zinputKey) && !InUpradeTab()) OnTabUpgradePressed();
        UpdateRecipeGamepadInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InCraftTab() => !m_tabCraft.interactable;

    public bool InUpradeTab() => !m_tabUpgrade.interactable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    private void SetActiveGroup(UIGroupHandler group, bool playSound) => m_activeGroup = group;

    private void UpdateCraftingPanel(bool focusView = false)
    {
        bool craft = InCraftTab();
        UpdateRecipeList(ObjectDB.instance.m_recipes
            .Where(recipe => recipe && recipe.m_enabled && recipe.m_item && (craft || Player.m_localPlayer.CountItems(recipe.m_item.name) > 0))
            .ToList());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeRow row in m_availableRecipes) Destroy(row.InterfaceElement);
        m_availableRecipes.Clear();

        foreach (Recipe recipe in recipes)
        {
            GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            element.transform.Find("icon").GetComponent<Image>().sprite = shared.m_icons.FirstOrDefault();
            bool canCraft = CanCraft(recipe);
            TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
            name.text = Localization.instance.Localize(shared.m_name);
            name.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f, 1f);
            m_availableRecipes.Add(new RecipeRow(recipe, element, canCraft));
        }

        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    private static bool CanCraft(Recipe recipe)
    {
        Func<Piece.Requirement, bool> held = need => !need.m_resItem || Player.m_localPlayer.CountItems(need.m_resItem.name) >= need.m_amount;
        return recipe.m_requireOnlyOneIngredient ? recipe.m_resources.Any(held) : recipe.m_resources.All(held);
    }

    /// <summary>The game moves the selection through the list here; the stand-in has no selection to move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeGamepadInput() { }
}
