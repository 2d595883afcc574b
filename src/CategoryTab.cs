/*
 * Filters the crafting station's recipe list with a tab cloned from the upgrade tab. Each time the
 * list is rebuilt, Apply runs: Prepare lazily builds the tab, a Filter is made from the place of
 * each recipe, and either the strip is hidden and the list returned unchanged, or the strip is
 * drawn and the list is narrowed. Open, Choose and Gamepad change the static selection and then
 * call Plugin.Refresh. Prepare must have run first, because they and SetListTop use the panel,
 * list and size it captured. Remove tears everything down and puts the list back in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CraftingTiers
{
  //The game has no filter tab, so one is cloned from the upgrade tab and placed beside it. While it is chosen, a strip of filter buttons sits
  //above the recipe list, and the list is moved down to make room for it.
  internal static class CategoryTab
  {
    //Seven buttons to a row.
    private const int Columns = 7;
    /// <summary>
    /// Cell is the pitch between buttons, a 26-unit button plus 2 units of spacing, so a row of
    /// seven is 196 wide.
    /// </summary>
    private const float Cell = 28f;
    private const float ButtonSize = 26f;
    private const float IconSize = 22f;
    private const float LabelHeight = 22f;

    //Dark and partly see-through, over the list's own background.
    private static readonly Color ButtonColor = new Color(0f, 0f, 0f, 0.56f);

    //Orange, for the button that is chosen.
    private static readonly Color SelectedColor = new Color(1f, 0.63f, 0.24f, 0.85f);
    private const float Gap = 4f;

    /// <summary>
    /// These reflection handles can be null, which is why every use goes through ?. or a null
    /// check. The base size is read once in Prepare and lowered by the strip's height in
    /// SetListTop.
    /// </summary>
    private static readonly FieldInfo BaseSizeField = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
    /// <summary>
    /// Open calls this to activate one of the panel's UI groups.
    /// </summary>
    private static readonly MethodInfo SetGroupMethod = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });
    /// <summary>
    /// Prepare copies these two default colours from the upgrade tab's ButtonTextColor to the
    /// clone's.
    /// </summary>
    private static readonly FieldInfo TabTextColor = AccessTools.Field(typeof(ButtonTextColor), "m_defaultColor");
    private static readonly FieldInfo TabMeshColor = AccessTools.Field(typeof(ButtonTextColor), "m_defaultMeshColor");
    /// <summary>
    /// Item names whose icons stand for each category. A category without an entry falls back to
    /// the icon of its first matching recipe.
    /// </summary>
    private static readonly Dictionary<Category, string> CategoryIcons = new Dictionary<Category, string>
    {
      { Category.Weapons, "SwordIron" }, { Category.Armor, "ArmorIronChest" }, { Category.Trinkets, "TrinketBronzeHealth" },
      { Category.Ammo, "ArrowIron" }, { Category.Tools, "Hammer" }, { Category.Food, "CookedMeat" },
      { Category.Mead, "MeadHealthMinor" }, { Category.Other, "IronNails" },
    };
    /// <summary>
    /// The food kinds have no entry here, because ShowStrip gives them a tinted fork icon instead.
    /// </summary>
    private static readonly Dictionary<Kind, string> KindIcons = new Dictionary<Kind, string>
    {
      { Kind.Swords, "SwordBronze" }, { Kind.Axes, "AxeBronze" }, { Kind.Clubs, "MaceBronze" },
      { Kind.Knives, "KnifeCopper" }, { Kind.Spears, "SpearBronze" }, { Kind.Polearms, "AtgeirBronze" },
      { Kind.Fists, "FistFenrirClaw" }, { Kind.Bows, "Bow" }, { Kind.Crossbows, "CrossbowArbalest" },
      { Kind.ElementalMagic, "StaffFireball" }, { Kind.BloodMagic, "StaffSkeleton" }, { Kind.Bombs, "BombOoze" },
      { Kind.Helmets, "HelmetBronze" }, { Kind.Chests, "ArmorBronzeChest" }, { Kind.Legs, "ArmorBronzeLegs" },
      { Kind.Capes, "CapeDeerHide" }, { Kind.Shields, "ShieldBronzeBuckler" }, { Kind.Arrows, "ArrowWood" },
      { Kind.Bolts, "BoltBone" }, { Kind.Bait, "FishingBait" }, { Kind.Siege, "TurretBolt" },
    };

    /// <summary>
    /// Recomputed on each Apply as chosen &amp;&amp; visible, so a hidden tab stops the filter
    /// showing without clearing chosen.
    /// </summary>
    internal static bool Showing { get; private set; }
    private static bool chosen;
    private static Category category;
    private static Kind kind;
    /// <summary>
    /// The panel the tab was built for; Prepare rebuilds when it differs or when the tab has been
    /// destroyed.
    /// </summary>
    private static InventoryGui builtFor;
    private static Button tab;
    /// <summary>
    /// The recipe list's grandparent rect, which is moved down under the strip.
    /// </summary>
    private static RectTransform list;

    //The strip of buttons above the list. Built while the filter shows, and destroyed when it stops showing.
    private static RectTransform strip;
    /// <summary>
    /// The list's original position, size and base size, so SetListTop offsets from fixed values
    /// instead of adding up shifts.
    /// </summary>
    private static Vector2 listPosition;
    private static Vector2 listSize;
    private static float baseSize;
    /// <summary>
    /// A key describing the last strip that was built; null forces the next ShowStrip to rebuild.
    /// </summary>
    private static string shownStrip;
    /// <summary>
    /// Made anew on each Apply, and read by Gamepad and by the click handlers.
    /// </summary>
    private static Filter filter;

    //Whether the upgrade tab was open at the last check.
    private static bool upgradeBefore;

    //Shows or hides the tab and the strip, and returns the recipes the list should show.
    internal static List<Recipe> Apply(InventoryGui gui, List<Recipe> recipes)
    {
      // This has to come first, because tab and list are used below.
      Prepare(gui);

      // Upgrade-only recipes are dropped before sorting. places stays index-aligned with shown,
      // which the filtering below and First rely on.
      var shown = recipes.Where(recipe => !recipe.m_noCraftOnlyUpgrade).ToList();
      var places = shown.Select(CategorySource.PlaceOf).ToList();
      filter = new Filter(places, category, kind);

      //Only when the filter has a choice to offer and both of the game's tabs are there. Otherwise every recipe shows.
      var visible = Plugin.ShowFilterTab.Value && filter.HasChoices
        && gui.m_tabCraft.gameObject.activeSelf && gui.m_tabUpgrade.gameObject.activeSelf;
      tab.gameObject.SetActive(visible);
      Showing = chosen && visible;
      // The open tab is the one that can't be clicked, following the game's own tabs.
      tab.interactable = !Showing;

      //The open tab is the one that can't be clicked: while ours shows, both of the game's can be; otherwise, if both were left clickable,
      //the craft tab is taken to be the open one again.
      if (Showing)
        gui.m_tabCraft.interactable = gui.m_tabUpgrade.interactable = true;
      else if (gui.m_tabCraft.interactable && gui.m_tabUpgrade.interactable)
        gui.m_tabCraft.interactable = false;

      if (!Showing)
      {
        HideStrip(gui);
        // The unfiltered input goes back out, upgrade-only recipes included.
        return recipes;
      }

      ShowStrip(gui, shown, places);
      // The index overload of Where pairs each recipe with its place.
      return shown.Where((recipe, i) => filter.Shows(places[i])).ToList();
    }

    //Which kind of food a kind of recipe stands for, if any.
    private static FoodKind FoodOf(Kind option)
    {
      // ShowStrip uses this to give each food kind the fork icon with its own tint.
      switch (option)
      {
        case Kind.HealthFood: return FoodKind.Health;
        case Kind.StaminaFood: return FoodKind.Stamina;
        case Kind.EitrFood: return FoodKind.Eitr;
        case Kind.BalancedFood: return FoodKind.Balanced;
        default: return FoodKind.None;
      }
    }

    internal static void Leave()
    {
      // category and kind are kept, so opening the tab again restores the last filter.
      chosen = false;
      Showing = false;
    }

    //Chooses the filter tab, activates the panel's UI group the way the game's tabs do, and redraws the list.
    internal static void Open()
    {
      // Showing is set at once, so the redraw's InCraftTab gathers the craft recipes, even when
      // opened from the upgrade tab.
      Showing = chosen = true;
      // This uses builtFor, so it needs Prepare to have run; the click listener on the built tab
      // is what normally calls it.
      SetGroupMethod?.Invoke(builtFor, new object[] { builtFor.m_uiGroups[3], true });
      Plugin.Refresh(true);
    }

    internal static void Choose(Category newCategory, Kind newKind)
    {
      // The new choice goes into the next Filter that Apply builds; the strip key then changes, so
      // the strip is rebuilt.
      category = newCategory;
      kind = newKind;
      Plugin.Refresh(true);
    }

    //Lets a controller open the filter by pressing the upgrade tab's button again while on that tab, and step through the categories and kinds
    //with the d-pad and the left stick while the filter shows.
    internal static void Gamepad(InventoryGui gui)
    {
      var upgrading = gui.InUpradeTab();
      var key = gui.m_tabUpgrade.GetComponent<UIGamePad>()?.m_zinputKey;

      //Only when the upgrade tab was already open at the last check, so the press that opens it doesn't open the filter as well.
      if (upgrading && upgradeBefore && tab && tab.gameObject.activeSelf && !string.IsNullOrEmpty(key) && ZInput.GetButtonDown(key))
      {
        // Clears the press so it isn't read a second time.
        ZInput.ResetButtonStatus(key);
        Open();
      }

      // This is recorded after the check, so on the next call it holds this call's state.
      upgradeBefore = upgrading;

      if (!Showing || filter == null) return;
      // Each of these is -1, 0 or 1; pressing both directions cancels out.
      var across = (ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadLeft") ? 1 : 0);
      var along = (ZInput.GetButtonDown("JoyLStickRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyLStickLeft") ? 1 : 0);

      // A single category means there's no category row, so the d-pad steps kinds too. With fewer
      // than two kinds, the stick steps categories instead. For example, with one category,
      // pressing d-pad right gives along = 1.
      if (filter.Categories.Count == 1)
      {
        along += across;
        across = 0;
      }
      else if (filter.Kinds.Count < 2)
      {
        across += along;
        along = 0;
      }

      // A change of category resets the kind to All. When both inputs are non-zero, the category
      // step wins.
      if (across != 0) Choose(Step(filter.Categories, filter.Category, across), Kind.All);
      else if (along != 0) Choose(filter.Category, Step(filter.Kinds, filter.Kind, along));
    }

    //Steps along the options, with the default value ("everything") in front, wrapping around at both ends.
    private static T Step<T>(IEnumerable<T> options, T current, int step)
    {
      // default(T), the enum's zero value, leads the ring.
      var ring = new List<T> { default(T) };
      ring.AddRange(options);
      var count = ring.Count;

      // The double modulo keeps negative steps in range. For example, with ring [d, A, B] and
      // count 3: from B, +1 gives (2+1)%3 = 0, so d; from d, -1 gives (-1%3+3)%3 = 2, so B. A
      // current value that isn't in the ring has index -1, so +1 lands on d.
      return ring[((ring.IndexOf(current) + step) % count + count) % count];
    }

    //Takes the tab and the strip down again, leaving the craft tab as the open one.
    internal static void Remove()
    {
      // Unity's bool check, since Remove can run before any Prepare or after the panel is gone.
      if (builtFor)
      {
        HideStrip(builtFor);
        if (Showing) builtFor.m_tabCraft.interactable = false;
      }

      if (tab) Object.Destroy(tab.gameObject);
      Leave();
      // A null builtFor makes the next Prepare build again.
      builtFor = null;
    }

    //Built once for each panel; later calls reuse it.
    private static void Prepare(InventoryGui gui)
    {
      // A destroyed tab compares as false, so it is rebuilt too.
      if (builtFor == gui && tab) return;

      builtFor = gui;
      list = (RectTransform)gui.m_recipeListRoot.parent.parent;
      listPosition = list.anchoredPosition;
      listSize = list.sizeDelta;
      // If the field is missing or isn't a float, the base size falls back to 0.
      baseSize = BaseSizeField?.GetValue(gui) is float f ? f : 0f;

      // The clone stays inactive until Apply decides whether it is visible.
      var clone = Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent, false);
      clone.SetActive(false);
      clone.name = "CraftingTiers.FilterTab";

      // The upgrade tab's gamepad bindings and hints are stripped from the copy; controller access
      // goes through Gamepad instead.
      foreach (var comp in clone.GetComponentsInChildren<UIGamePad>(true))
        Object.Destroy(comp);

      foreach (var hint in clone.GetComponentsInChildren<UIInputHint>(true))
        Object.Destroy(hint.gameObject);

      //One step past the upgrade tab, as far from it as it is from the craft tab.
      var craftTab = (RectTransform)gui.m_tabCraft.transform;
      var upgradeTab = (RectTransform)gui.m_tabUpgrade.transform;
      ((RectTransform)clone.transform).anchoredPosition = 2f * upgradeTab.anchoredPosition - craftTab.anchoredPosition;

      tab = clone.GetComponent<Button>();
      // A fresh event drops whatever click listeners came with the copy.
      tab.onClick = new Button.ButtonClickedEvent();
      tab.onClick.AddListener(Open);

      var label = clone.transform.Find("Text")?.GetComponent<TMP_Text>();
      if (label != null) label.text = Localization.instance.Localize("$menu_filter").ToUpper();

      //The clone takes its default text colours from the upgrade tab.
      var upgradeColor = gui.m_tabUpgrade.GetComponent<ButtonTextColor>();
      var filterColor = clone.GetComponent<ButtonTextColor>();
      if (upgradeColor != null && filterColor != null && label != null && TabTextColor != null && TabMeshColor != null)
      {
        // The label's current colour is set at once; the two fields set the defaults it returns
        // to.
        label.color = (Color)TabMeshColor.GetValue(upgradeColor);
        TabTextColor.SetValue(filterColor, TabTextColor.GetValue(upgradeColor));
        TabMeshColor.SetValue(filterColor, TabMeshColor.GetValue(upgradeColor));
      }
    }

    private static void HideStrip(InventoryGui gui)
    {
      if (strip)
      {
        //A tooltip from one of its buttons would otherwise stay behind.
        UITooltip.HideTooltip();
        // Deactivated first because Object.Destroy only takes effect at the end of the frame.
        strip.gameObject.SetActive(false);
        Object.Destroy(strip.gameObject);
      }

      strip = null;
      shownStrip = null;
      // Height 0 puts the list back in its original place.
      SetListTop(gui, 0f);
    }

    private static void SetListTop(InventoryGui gui, float height)
    {
      // Position and size are both reduced by the height, so the list's bottom edge stays put
      // while its top moves down.
      list.anchoredPosition = listPosition - new Vector2(0f, height);
      list.sizeDelta = listSize - new Vector2(0f, height);
      BaseSizeField?.SetValue(gui, baseSize - height);
    }

    //A strip above the list with a title, a row of categories and a row of kinds, each row only when it offers a choice. It is rebuilt only when
    //what it shows changes.
    private static void ShowStrip(InventoryGui gui, List<Recipe> recipes, List<Place> places)
    {
      // The key covers both the selection and the options offered, for example
      // "Weapons/All:Weapons,Armor:Swords,Axes"; any difference rebuilds the strip.
      var newShown = filter.Category + "/" + filter.Kind + ":" + string.Join(",", filter.Categories) + ":" + string.Join(",", filter.Kinds);
      if (strip && newShown == shownStrip) return;

      HideStrip(gui);
      shownStrip = newShown;

      strip = new GameObject("CraftingTiers.Filters", typeof(RectTransform)).transform as RectTransform;
      strip.SetParent(list.parent, false);
      // Given the list's sibling index, the strip sits just before the list in the same parent.
      strip.SetSiblingIndex(list.GetSiblingIndex());
      strip.anchorMin = list.anchorMin;
      strip.anchorMax = list.anchorMax;
      // A top-left pivot at the list's original position makes the strip fill the space the list
      // gives up.
      strip.pivot = new Vector2(0f, 1f);
      strip.anchoredPosition = listPosition;

      //The title names what's chosen: the kind alone when no category is, otherwise the category followed by the kind.
      var title = CategoryNames.Of(filter.Category);
      if (filter.Kind != Kind.All)
        title = filter.Category == Category.All ? CategoryNames.Of(filter.Kind) : $"{title} · {CategoryNames.Of(filter.Kind)}";
      // The title spans all seven cells at the top of the strip.
      AddText(gui, strip, title, new Vector2(Columns * Cell, LabelHeight), Vector2.zero);
      var top = LabelHeight;

      //The category row, only when there's more than one category.
      if (filter.Categories.Count > 1)
      {
        //"Any" first, then each category.
        var index = 0;
        // index++ inside the call numbers the buttons in order for their grid slots.
        AddButton(gui, index++, top, CategoryNames.Of(Category.All), null, Color.white, filter.Category == Category.All, () => Choose(Category.All, Kind.All));

        foreach (var option in filter.Categories)
        {
          // A per-option copy, so each click lambda chooses its own option.
          var target = option;
          var icon = Icon(CategoryIcons, option);
          if (icon == null) icon = First(recipes, places, place => place.Category == target);
          AddButton(gui, index++, top, CategoryNames.Of(option), icon, Color.white, filter.Category == option, () => Choose(target, Kind.All));
        }

        // For example, "Any" plus 8 categories makes 9 buttons, which is 2 rows, so the strip
        // grows by 2 × 28 + 4 = 60.
        top += RowsFor(index) * Cell + Gap;
      }

      //The kind row, only when there's more than one kind.
      if (filter.Kinds.Count > 1)
      {
        var index = 0;

        //"Any" only when there's no category row; otherwise clicking the chosen kind again clears it.
        if (filter.Categories.Count == 1)
          AddButton(gui, index++, top, CategoryNames.Of(Kind.All), null, Color.white, filter.Kind == Kind.All, () => Choose(filter.Category, Kind.All));

        foreach (var option in filter.Kinds)
        {
          var target = option;
          var food = FoodOf(option);
          // Every food kind shares the fork icon and is told apart by its tint.
          var icon = food != FoodKind.None ? TierList.ForkOf(gui) : Icon(KindIcons, option);
          if (icon == null) icon = First(recipes, places, place => place.Kind == target);
          AddButton(gui, index++, top, CategoryNames.Of(option), icon, food != FoodKind.None ? TierList.ColorOf(food) : Color.white,
            filter.Kind == option, () => Choose(filter.Category, filter.Kind == target ? Kind.All : target));
        }

        top += RowsFor(index) * Cell + Gap;
      }

      // The width is fixed at seven cells; the height is everything stacked above.
      strip.sizeDelta = new Vector2(Columns * Cell, top);

      //Moves the list down under the strip.
      SetListTop(gui, top);
    }

    /// <summary>
    /// Ceiling division: 7 buttons give 1 row, 8 give 2, and 0 give 0.
    /// </summary>
    private static int RowsFor(int buttons) => (buttons + Columns - 1) / Columns;

    //The game's icon for the item this option is known by, if there's one.
    private static Sprite Icon<T>(Dictionary<T, string> icons, T option) => icons.TryGetValue(option, out var name) ? TierList.IconOf(name) : null;

    //Otherwise the icon of the first recipe that falls under it.
    private static Sprite First(List<Recipe> recipes, List<Place> places, Func<Place, bool> matches)
    {
      // This relies on places being index-aligned with recipes.
      for (var i = 0; i < places.Count; i++)
        if (matches(places[i])) return TierList.IconOf(recipes[i].m_item);

      return null;
    }

    //A square button on the list's background sprite, tinted when chosen.
    private static void AddButton(InventoryGui gui, int index, float top, string name, Sprite icon, Color iconColor, bool selected, Action click)
    {
      var obj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
      var rect = (RectTransform)obj.transform;
      rect.SetParent(strip, false);
      rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
      rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
      // For example, index 9 with top 22 sits at column 2 and row 1, so at (56, -50).
      rect.anchoredPosition = new Vector2(index % Columns * Cell, -top - index / Columns * Cell);

      var image = obj.GetComponent<Image>();
      var backdrop = gui.m_recipeListRoot.parent.GetComponent<Image>();
      // Without the list's backdrop, the button keeps a plain Image in the tint colour.
      if (backdrop != null)
      {
        image.sprite = backdrop.sprite;
        image.type = backdrop.type;
      }

      image.color = selected ? SelectedColor : ButtonColor;

      var button = obj.GetComponent<Button>();
      // Unity's UI navigation is kept off these buttons; controller stepping goes through Gamepad.
      button.navigation = new Navigation { mode = Navigation.Mode.None };
      button.onClick.AddListener(() => click());

      //The game's click sounds, taken from the craft tab.
      var sfx = gui.m_tabCraft.GetComponent<ButtonSfx>();
      if (sfx != null)
      {
        var sound = obj.AddComponent<ButtonSfx>();
        sound.m_sfxPrefab = sfx.m_sfxPrefab;
        sound.m_sfxPrefabVibrationOnly = sfx.m_sfxPrefabVibrationOnly;
        sound.m_enterSfxPrefab = sfx.m_enterSfxPrefab;
        sound.m_enterSfxPrefabVibrationOnly = sfx.m_enterSfxPrefabVibrationOnly;
      }

      //Its name as a tooltip.
      var tooltip = gui.m_recipeRequirementList.Length != 0 ? gui.m_recipeRequirementList[0].GetComponent<UITooltip>() : null;
      if (tooltip != null && tooltip.m_tooltipPrefab != null)
      {
        var mine = obj.AddComponent<UITooltip>();
        mine.m_tooltipPrefab = tooltip.m_tooltipPrefab;
        mine.m_text = name;
      }

      if (icon == null)
      {
        //Without an icon, the name goes on the button instead.
        AddText(gui, rect, name, new Vector2(IconSize, ButtonSize), new Vector2(2f, 0f)).alignment = TextAlignmentOptions.Center;
        return;
      }

      var iconImage = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
      iconImage.transform.SetParent(rect, false);
      iconImage.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);
      iconImage.sprite = icon;
      iconImage.color = iconColor;
      iconImage.preserveAspect = true;

      //The button takes the clicks, not its icon.
      iconImage.raycastTarget = false;
    }

    //A copy of the recipe list's name text, so the labels look like the list's.
    private static TMP_Text AddText(InventoryGui gui, RectTransform parent, string value, Vector2 size, Vector2 position)
    {
      // The recipe element prefab needs a child named "name"; Find would otherwise give null, and
      // reading gameObject from it would throw.
      var text = Object.Instantiate(gui.m_recipeElementPrefab.transform.Find("name").gameObject, parent, false);
      text.name = "Text";

      var rect = (RectTransform)text.transform;
      rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
      rect.sizeDelta = size;
      rect.anchoredPosition = position;

      var label = text.GetComponent<TMP_Text>();
      label.textWrappingMode = TextWrappingModes.NoWrap;

      //Allowed to shrink further, so longer names fit on the buttons.
      label.fontSizeMin = Mathf.Min(label.fontSizeMin, 7);

      //In the title colour, and not taking clicks.
      label.color = TierList.TitleColor;
      label.raycastTarget = false;
      label.text = value;
      return label;
    }

  }
}
