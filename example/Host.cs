/*
 * The host's part: builds the game's world from a world file, starts the mod the way the loader
 * does, opens the inventory, and runs steps against it, describing the tabs, the filter strip and
 * the recipe list as drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CraftingTiers.Example;

/// <summary>
/// Reads the world lines once in the constructor; Load then starts the mod and shows the panel, and
/// Step and Describe act on that panel afterwards. Set and sync steps need Load first, because they
/// read Plugin.Config.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Carries the object database, the scene and the player as components of one object.
    /// </summary>
    private readonly GameObject world = new("World");
    /// <summary>
    /// Keyed by the NAME word of an item line. Tooltip, recipe, requirement and conversion lines
    /// look items up here, so an item must be declared on an earlier line or the lookup throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, ItemDrop> items = [];
    /// <summary>
    /// Filled on demand by Station, so every recipe naming the same station shares one object.
    /// </summary>
    private readonly Dictionary<string, CraftingStation> stations = [];
    private readonly ObjectDB database;
    private readonly ZNetScene scene;
    private readonly Player player;

    public InventoryGui Gui { get; }
    public Plugin Plugin { get; private set; }

    /// <summary>
    /// Lines: item NAME [key=value…], recipe ITEM [station=S] [anyone] [disabled] [upgradeonly]
    /// [RES:N…], smelter|cooking|fermenter FROM TO, hold ITEM N, language NAME, word $TOKEN TEXT.
    /// </summary>
    public Host(IEnumerable<string> lines)
    {
        // ZInput keeps pressed buttons in static state, so presses left from an earlier run are
        // cleared first.
        ZInput.EndFrame();
        // Setting a language clears every added word, so a language line drops the word lines
        // above it and word lines belong after it.
        Localization.instance.SetLanguage("English");
        database = world.AddComponent<ObjectDB>();
        scene = world.AddComponent<ZNetScene>();
        player = world.AddComponent<Player>();

        foreach (string line in lines.Select(line => line.Trim()).Where(line => line != "" && !line.StartsWith('#')))
        {
            // Values cannot hold spaces. Only a word line's text is rejoined, and runs of spaces
            // in it collapse to one.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "item": AddItem(words); break;
                case "recipe": AddRecipe(words); break;
                case "smelter": AddConversion<Smelter>(words); break;
                case "cooking": AddConversion<CookingStation>(words); break;
                case "fermenter": AddConversion<Fermenter>(words); break;
                // Repeated hold lines add up: hold Wood 3 then hold Wood 2 gives 5. The name is
                // the item's object name, not its label.
                case "hold": player.AddItem(words[1], int.Parse(words[2])); break;
                case "language": Localization.instance.SetLanguage(words[1]); break;
                case "word": Localization.instance.AddWord(words[1], string.Join(' ', words.Skip(2))); break;
                default: throw new FormatException("Unknown world line: " + line);
            }
        }

        // Built after the world lines so that the tab labels, localized when the panel builds
        // them, see the language and words read above.
        Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
    }

    /// <summary>Starts the mod as the loader does, then opens the inventory.</summary>
    public void Load()
    {
        // The panel is shown only after the mod object exists, so the first list drawn is the one
        // produced with the mod running.
        Plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        Gui.Show();
    }

    public void Unload()
    {
        if (Plugin) Object.Destroy(Plugin.gameObject);
    }

    /// <summary>craft, upgrade, filter, choose NAME, press KEY, set KEY=VALUE, sync KEY=VALUE or unload.</summary>
    public void Step(string step)
    {
        // Splits only at the first space, so the argument may hold spaces: "choose Melee Weapons"
        // gives the argument "Melee Weapons".
        string[] parts = step.Split(' ', 2);
        string argument = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "craft": Click(Gui.m_tabCraft); break;
            case "upgrade": Click(Gui.m_tabUpgrade); break;
            // The filter tab is looked up by name among the panel's direct children; if it is
            // absent, Click receives null and throws.
            case "filter": Click(Gui.transform.Find("CraftingTiers.FilterTab")?.GetComponent<Button>()); break;
            case "choose": Click(Strip()?.Find(argument)?.GetComponent<Button>()); break;
            case "press":
                // The press lasts for exactly one Update call. EndFrame clears it so a later press
                // step does not see it as still down.
                ZInput.Press(argument);
                Gui.Update();
                ZInput.EndFrame();
                break;
            case "set": Setting(argument, out string value).SetSerializedValue(value); break;
            case "sync":
                ConfigEntryBase entry = Setting(argument, out string synced);
                // Goes through the synchronization path keyed "Section.Key". That path changes
                // only admin-only settings, but it reports a synchronization either way.
                SynchronizationManager.Receive(Plugin.Config, new Dictionary<string, string> { [entry.Definition.ToString()] = synced });
                break;
            case "unload": Unload(); break;
            default: throw new ArgumentException("Unknown step: " + step);
        }
    }

    /// <summary>The tabs shown, the open one in brackets; the filter strip; and the list from the top.</summary>
    public List<string> Describe()
    {
        List<string> lines = ["Tabs: " + string.Join(" ", Tabs())];
        Transform strip = Strip();
        if (strip)
        {
            // Only children with a Button are listed. One whose Image red channel is above 0.5
            // counts as selected and gets a leading star, so Tools with red 1 prints as *Tools.
            IEnumerable<string> buttons = Children(strip).Where(child => child.GetComponent<Button>() != null)
                .Select(child => child.GetComponent<Image>().color.r > 0.5f ? "*" + child.name : child.name);
            lines.Add($"Filters: {Text(strip)} | {string.Join(" ", buttons)}");
        }

        // Rows are sorted by height, top first, because child order need not match drawn order:
        // rows at y 0, -32 and -64 print in that order. Every child must be a RectTransform for
        // the cast.
        foreach (RectTransform row in Children(Gui.m_recipeListRoot).Cast<RectTransform>().OrderByDescending(row => row.anchoredPosition.y))
        {
            if (row.name == "CraftingTiers.Divider")
            {
                Image icon = row.Find("Icon")?.GetComponent<Image>();
                lines.Add($"== {Text(row, "Biome")} ==" + (icon ? $" [{icon.sprite.name}]" : ""));
                continue;
            }

            TMP_Text name = row.Find("name").GetComponent<TMP_Text>();
            Image fork = row.Find("CraftingTiers.Fork")?.GetComponent<Image>();
            // A name whose red channel is below 1 marks a recipe that cannot be crafted, since the
            // panel draws those in grey.
            lines.Add("  " + name.text + (fork ? $" ({ForkOf(fork.color)} fork)" : "") + (name.color.r < 1f ? " (missing ingredients)" : ""));
        }

        return lines;
    }

    private IEnumerable<string> Tabs()
    {
        // Lists the active tab buttons. The one that cannot be clicked is the open tab and is
        // bracketed, giving "[$inventory_craftbutton] $inventory_upgradebutton" when no word was
        // added for either token.
        foreach (Transform child in Children(Gui.transform))
            if (child.gameObject.activeSelf && child.GetComponent<Button>() is Button tab)
                yield return tab.interactable ? Text(child) : $"[{Text(child)}]";
    }

    /// <summary>
    /// Three parents up from the list root (ListRoot, Recipes, RecipeList) is the panel itself, so
    /// the strip is looked for among the panel's direct children.
    /// </summary>
    private Transform Strip() => Gui.m_recipeListRoot.parent.parent.parent.Find("CraftingTiers.Filters");

    private static IEnumerable<Transform> Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild);

    /// <summary>
    /// Gives null when the child is absent, which prints as empty text.
    /// </summary>
    private static string Text(Transform parent, string child = "Text") => parent.Find(child)?.GetComponent<TMP_Text>().text;

    /// <summary>
    /// Reads the fork from exact channel values. Blue 1 with red 1 is balanced, blue 1 otherwise is
    /// eitr, green 1 is stamina, and anything else is health. So (1,1,1) is balanced and
    /// (1,0.3,0.3) is health.
    /// </summary>
    private static string ForkOf(Color color) =>
        color.b == 1f ? color.r == 1f ? "balanced" : "eitr" : color.g == 1f ? "stamina" : "health";

    /// <summary>A click reaches a button only while it is shown and can be clicked.</summary>
    private static void Click(Button button)
    {
        // Refusing a hidden or unclickable button makes the step fail loudly; "craft" while the
        // craft tab is already open throws here.
        if (button == null || !button.gameObject.activeInHierarchy || !button.interactable)
            throw new InvalidOperationException("Nothing to click there.");
        button.onClick.Invoke();
    }

    private ConfigEntryBase Setting(string assignment, out string value)
    {
        // Splits at the first equals sign, so the value may hold more of them. The key is matched
        // without its section, and the first match wins.
        string[] parts = assignment.Split('=', 2);
        value = parts[1];
        return Plugin.Config.First(entry => entry.Definition.Key == parts[0]);
    }

    private void AddItem(string[] words)
    {
        // The object name is the item's NAME, which hold lines and recipe counts go by; label only
        // changes the shown name.
        GameObject prefab = new(words[1]);
        ItemDrop item = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_name = words[1];
        // Every item gets one sprite named after it. Any icon= setting empties that list, so the
        // item shows no icon.
        shared.m_icons = [new Sprite(words[1])];
        foreach (string[] pair in words.Skip(2).Select(word => word.Split('=', 2)))
        {
            switch (pair[0])
            {
                case "type": shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(pair[1]); break;
                case "skill": shared.m_skillType = Enum.Parse<Skills.SkillType>(pair[1]); break;
                case "anim": shared.m_animationState = Enum.Parse<ItemDrop.ItemData.AnimationState>(pair[1]); break;
                case "ammo": shared.m_ammoType = pair[1]; break;
                case "tooltip": shared.m_appendToolTip = items[pair[1]]; break;
                case "label": shared.m_name = pair[1]; break;
                case "icon": shared.m_icons = []; break;
                case "food":
                    // Takes three slash-separated numbers, health/stamina/eitr, read with the
                    // invariant culture: food=20/10/0 sets 20, 10 and 0.
                    float[] stats = pair[1].Split('/').Select(stat => float.Parse(stat, CultureInfo.InvariantCulture)).ToArray();
                    (shared.m_food, shared.m_foodStamina, shared.m_foodEitr) = (stats[0], stats[1], stats[2]);
                    break;
                default: throw new FormatException("Unknown item setting: " + pair[0]);
            }
        }

        // A repeated NAME replaces the item in the lookup but leaves both prefabs in the database.
        items[words[1]] = item;
        database.m_items.Add(prefab);
    }

    private void AddRecipe(string[] words)
    {
        Recipe recipe = new() { name = "Recipe_" + words[1], m_item = items[words[1]] };
        List<Piece.Requirement> needs = [];
        foreach (string word in words.Skip(2))
        {
            if (word.StartsWith("station=")) recipe.m_craftingStation = Station(word["station=".Length..]);
            else if (word == "anyone") recipe.m_requireOnlyOneIngredient = true;
            else if (word == "disabled") recipe.m_enabled = false;
            else if (word == "upgradeonly") recipe.m_noCraftOnlyUpgrade = true;
            else
            {
                // Any other word is a requirement RES:N, so Wood:4 asks for four Wood. A word
                // without a colon throws.
                string[] need = word.Split(':');
                needs.Add(new Piece.Requirement { m_resItem = items[need[0]], m_amount = int.Parse(need[1]) });
            }
        }

        recipe.m_resources = needs.ToArray();
        database.m_recipes.Add(recipe);
    }

    private CraftingStation Station(string name)
    {
        if (!stations.TryGetValue(name, out CraftingStation station))
            stations[name] = station = new GameObject(name).AddComponent<CraftingStation>();
        return station;
    }

    private void AddConversion<T>(string[] words) where T : ItemConverter
    {
        // Each conversion line makes its own station object, named by the kind word, and registers
        // it with the scene.
        T converter = new GameObject(words[0]).AddComponent<T>();
        converter.m_conversion.Add(new ItemConverter.ItemConversion { m_from = items[words[1]], m_to = items[words[2]] });
        scene.m_prefabs.Add(converter.gameObject);
    }
}
