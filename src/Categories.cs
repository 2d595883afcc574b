/*
 * Turns an item's own data into a Place, a category plus an optional finer kind, builds filter
 * button sets from a list of Places, and chooses the buttons' labels. CategorySource.PlaceOf is
 * the entry point: it caches a Place per item, substitutes what a material stands for, and calls
 * Categories.Of. Of tests for siege shot first, then switches on the item type, and on the skill
 * for weapons. Filter collects the categories and kinds present in the given Places and falls back
 * to All wherever the requested choice is not among them. CategoryNames picks Spanish, English or
 * the game's own localized word by the selected language.
 */
using System;
using System.Collections.Generic;

namespace CraftingTiers
{
    /// <summary>What a recipe shows under, together with which ammunition or which food in it.</summary>
    public struct Place
    {
        public Category Category;
        /// <summary>
        /// Kind.All marks a place with no finer kind, so it appears only when the kind filter is
        /// All.
        /// </summary>
        public Kind Kind;

        /// <summary>
        /// The default suits categories without kind buttons: Trinkets, Tools, Mead and Other.
        /// </summary>
        public Place(Category category, Kind kind = Kind.All)
        {
            Category = category;
            Kind = kind;
        }
    }

    /// <summary>
    /// Picks the row a recipe's item shows under, mostly from what the item says about itself — its type,
    /// its skill, the animation it plays, what kind of ammunition it is.
    /// </summary>
    public static class Categories
    {
        /// <summary>
        /// The strings are enum names produced by ToString in CategorySource.Find, and prefab is
        /// the item's name; StartsWith is called on prefab, so it must be set.
        /// </summary>
        public static Place Of(string prefab, string type, string skill, string animation, string ammo, FoodKind food)
        {
            // From a catapult, not fired by an archer: some siege shot is only ammunition for one.
            if (type == "AmmoNonEquipable" || prefab == "BombSiege" || prefab.StartsWith("Catapult_", StringComparison.OrdinalIgnoreCase))
                return new Place(Category.Ammo, Kind.Siege);

            // The case labels must match the game's item type names exactly, since the comparison
            // is ordinal string equality.
            switch (type)
            {
                case "Helmet": return new Place(Category.Armor, Kind.Helmets);
                case "Chest": return new Place(Category.Armor, Kind.Chests);
                case "Legs": return new Place(Category.Armor, Kind.Legs);
                case "Shoulder": return new Place(Category.Armor, Kind.Capes);
                case "Shield": return new Place(Category.Armor, Kind.Shields);

                // Trinkets and utility items share one category with no finer kind.
                case "Trinket": case "Utility": return new Place(Category.Trinkets);

                case "Torch": case "Tool": return new Place(Category.Tools);

                // Ammunition always lands in Ammo; only the kind below differs.
                case "Ammo":
                    // Fishing bait is told apart by its ammunition type, bolts by the crossbow skill.
                    return new Place(Category.Ammo, ammo == BaitName ? Kind.Bait : skill == "Crossbows" ? Kind.Bolts : Kind.Arrows);

                // A consumable is food when the food rules give a kind; otherwise it is counted as
                // mead.
                case "Consumable":
                    return food == FoodKind.None ? new Place(Category.Mead) : new Place(Category.Food, KindOf(food));

                // All four held-weapon types are decided by skill and animation instead of type.
                case "Bow": case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft":
                    return WeaponOf(type, skill, animation);

                // Covers materials that Find could not map to something else, as well as any type
                // not listed above.
                default:
                    return new Place(Category.Other);
            }
        }

        /// <summary>
        /// Also reached by bow-type items, so the torch and no-skill checks here apply to them as
        /// well.
        /// </summary>
        private static Place WeaponOf(string type, string skill, string animation)
        {
            // Anything held like a torch is no weapon.
            if (animation == "Torch") return new Place(Category.Other);

            // Skill names are the game's skill type names as given by ToString.
            switch (skill)
            {
                case "Swords": return new Place(Category.Weapons, Kind.Swords);
                case "Axes": return new Place(Category.Weapons, Kind.Axes);
                case "Clubs": return new Place(Category.Weapons, Kind.Clubs);
                case "Knives": return new Place(Category.Weapons, Kind.Knives);
                case "Spears": return new Place(Category.Weapons, Kind.Spears);
                case "Polearms": return new Place(Category.Weapons, Kind.Polearms);
                case "Unarmed": return new Place(Category.Weapons, Kind.Fists);
                case "Bows": return new Place(Category.Weapons, Kind.Bows);
                case "Crossbows": return new Place(Category.Weapons, Kind.Crossbows);
                case "ElementalMagic": return new Place(Category.Weapons, Kind.ElementalMagic);
                case "BloodMagic": return new Place(Category.Weapons, Kind.BloodMagic);

                // Pickaxes and farming gear are tools.
                case "Pickaxes": case "Farming":
                    return new Place(Category.Tools);

                // With no skill, a bow-type item is a tool and anything else is a bomb.
                case "None":
                    return type == "Bow" ? new Place(Category.Tools) : new Place(Category.Weapons, Kind.Bombs);

                // A weapon with a skill not listed here still shows under Weapons, but with no
                // kind, so only under that category's All.
                default:
                    return new Place(Category.Weapons);
            }
        }

        /// <summary>The ammunition type of fishing bait.</summary>
        private const string BaitName = "$item_fishingbait";

        /// <summary>
        /// Any value other than the three named ones counts as balanced; Of never passes None here.
        /// </summary>
        private static Kind KindOf(FoodKind food)
        {
            switch (food)
            {
                case FoodKind.Health: return Kind.HealthFood;
                case FoodKind.Stamina: return Kind.StaminaFood;
                case FoodKind.Eitr: return Kind.EitrFood;
                default: return Kind.BalancedFood;
            }
        }
    }

    /// <summary>
    /// The filters for one of the two tabs, worked out from what that tab's recipes actually contain: a
    /// kind nobody in it uses is not a button. A tab whose recipes all share a kind has no choices.
    /// </summary>
    public sealed class Filter
    {
        /// <summary>
        /// The selection actually in force after fallback, which may differ from what the
        /// constructor was asked for.
        /// </summary>
        public readonly Category Category;
        public readonly Kind Kind;
        /// <summary>
        /// SortedSet keeps the buttons in the enums' declared order, whatever order the recipes
        /// come in.
        /// </summary>
        public readonly SortedSet<Category> Categories = new SortedSet<Category>();
        public readonly SortedSet<Kind> Kinds = new SortedSet<Kind>();

        /// <summary>
        /// Example: places Weapons/Swords, Weapons/Axes and Food/Health with Weapons and Bows asked
        /// for give categories Weapons and Food, Category Weapons, kinds Swords and Axes, and Kind
        /// All because no recipe is a bow.
        /// </summary>
        public Filter(IList<Place> places, Category category, Kind kind)
        {
            // With no places at all, no categories or kinds are collected and HasChoices is false.
            foreach (Place place in places) Categories.Add(place.Category);

            // Kinds are offered within the chosen category, or within the only one there is.
            Category = Categories.Contains(category) ? category : Category.All;

            // The Count check keeps Min from being read on an empty set; with a single category
            // its kinds are offered even when All was asked for.
            Category wanted = Categories.Count == 1 ? Categories.Min : Category;
            if (wanted != Category.All)
                foreach (Place place in places)
                    if (place.Category == wanted && place.Kind != Kind.All) Kinds.Add(place.Kind);

            // A requested kind outside the wanted category is never in Kinds, so it falls back to
            // All.
            Kind = Kinds.Contains(kind) ? kind : Kind.All;
        }

        /// <summary>
        /// A tab with one category and at most one kind offers nothing to choose, for example only
        /// Weapons/Swords.
        /// </summary>
        public bool HasChoices => Categories.Count > 1 || Kinds.Count > 1;

        /// <summary>
        /// An All selection matches every place on that axis; otherwise the place must match
        /// exactly.
        /// </summary>
        public bool Shows(Place place) =>
            (Category == Category.All || place.Category == Category) &&
            (Kind == Kind.All || place.Kind == Kind);
    }

    /// <summary>
    /// What the buttons read. The game's own words where it has them — "Weapons", "Food", the kind of
    /// food — and for the rest whatever language the game is being played in, rather than a hard-coded
    /// English mixed into a Spanish screen.
    /// </summary>
    internal static class CategoryNames
    {
        /// <summary>
        /// A category with no entry in Main, such as All, takes the All label.
        /// </summary>
        internal static string Of(Category category) => Pick(Main.TryGetValue(category, out Words words) ? words : All);
        internal static string Of(Kind kind) => Pick(Fine.TryGetValue(kind, out Words words) ? words : All);

        /// <summary>Spanish and English from the list here; any other language gets the game's own word where it has one.</summary>
        private static string Pick(Words words)
        {
            string language = Localization.instance.GetSelectedLanguage();
            // Matches any language name that begins with Spanish, whatever follows it.
            if (language.StartsWith("Spanish")) return words.Spanish;
            // English always uses the English words; other languages use the token through the
            // game's localization and fall back to English only where there is no token.
            return language == "English" || words.Token == null ? words.English : Localization.instance.Localize(words.Token);
        }

        private static readonly Words All = new Words("All", "Todo", "$radial_all");

        /// <summary>
        /// Weapons, Ammo and Tools carry no token, so they read in English in every language but
        /// Spanish.
        /// </summary>
        private static readonly Dictionary<Category, Words> Main = new Dictionary<Category, Words>
        {
            {Category.Weapons, new Words("Weapons", "Armas")},
            {Category.Armor, new Words("Armor", "Armadura", "$item_armor")},
            {Category.Trinkets, new Words("Trinkets", "Abalorios", "$item_trinket")},
            {Category.Ammo, new Words("Ammo", "Munición")},
            {Category.Tools, new Words("Tools", "Herramientas")},
            {Category.Food, new Words("Food", "Comida", "$item_food")},
            {Category.Mead, new Words("Mead", "Hidromiel", "$hud_meads")},
            {Category.Other, new Words("Other", "Otros", "$hud_misc")},
        };

        /// <summary>
        /// Bombs, the four armor pieces other than shields, Siege and Balanced likewise have no
        /// token.
        /// </summary>
        private static readonly Dictionary<Kind, Words> Fine = new Dictionary<Kind, Words>
        {
            {Kind.Swords, new Words("Swords", "Espadas", "$skill_swords")},
            {Kind.Axes, new Words("Axes", "Hachas", "$skill_axes")},
            {Kind.Clubs, new Words("Clubs", "Garrotes", "$skill_clubs")},
            {Kind.Knives, new Words("Knives", "Cuchillos", "$skill_knives")},
            {Kind.Spears, new Words("Spears", "Lanzas", "$skill_spears")},
            {Kind.Polearms, new Words("Polearms", "Piquetes", "$skill_polearms")},
            {Kind.Fists, new Words("Fists", "Puños", "$skill_unarmed")},
            {Kind.Bows, new Words("Bows", "Arcos", "$skill_bows")},
            {Kind.Crossbows, new Words("Crossbows", "Ballestas", "$skill_crossbows")},
            {Kind.ElementalMagic, new Words("Elemental magic", "Magia elemental", "$skill_elementalmagic")},
            {Kind.BloodMagic, new Words("Blood magic", "Magia de sangre", "$skill_bloodmagic")},
            {Kind.Bombs, new Words("Bombs", "Bombas")},
            {Kind.Helmets, new Words("Headgear", "Cascos")},
            {Kind.Chests, new Words("Chest", "Torso")},
            {Kind.Legs, new Words("Legs", "Piernas")},
            {Kind.Capes, new Words("Capes", "Capas")},
            {Kind.Shields, new Words("Shields", "Escudos", "$skill_shields")},
            {Kind.Arrows, new Words("Arrows", "Flechas", "$ammo_arrows")},
            {Kind.Bolts, new Words("Bolts", "Virotes", "$ammo_bolts")},
            {Kind.Bait, new Words("Bait", "Cebos", "$item_fishingbait")},
            {Kind.Siege, new Words("Siege", "Asedio")},
            {Kind.HealthFood, new Words("Health", "Salud", "$item_food_health")},
            {Kind.StaminaFood, new Words("Stamina", "Vigor", "$item_food_stamina")},
            {Kind.EitrFood, new Words("Eitr", "Eitr", "$item_food_eitr")},
            {Kind.BalancedFood, new Words("Balanced", "Equilibrada")},
        };

        /// <summary>A button's English word and its Spanish one, with the game's own token where the game has the word.</summary>
        private struct Words
        {
            public string English, Spanish, Token;

            public Words(string english, string spanish, string token = null)
            {
                English = english;
                Spanish = spanish;
                Token = token;
            }
        }
    }

    /// <summary>Places a recipe's item worth looking up only the once.</summary>
    internal static class CategorySource
    {
        /// <summary>
        /// Keyed by the item prefab and emptied whenever the ObjectDB instance changes.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Place> Places = new Dictionary<ItemDrop, Place>();

        /// <summary>What a smelter, cooking station or fermenter turns an item into.</summary>
        private static readonly Dictionary<string, ItemDrop> MadeInto = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// Compared by reference against ObjectDB.instance; a change clears both caches before the
        /// next lookup.
        /// </summary>
        private static ObjectDB builtFrom;

        internal static Place PlaceOf(Recipe recipe)
        {
            if (builtFrom != ObjectDB.instance)
            {
                Places.Clear();

                MadeInto.Clear();
                // When one input has several conversions, the first one found wins and later ones
                // are ignored.
                foreach ((ItemDrop from, ItemDrop into) in BiomeSource.Conversions())
                    if (!MadeInto.ContainsKey(from.name)) MadeInto.Add(from.name, into);

                builtFrom = ObjectDB.instance;
            }

            // Each item is placed once; later recipes for the same item reuse the stored Place.
            if (!Places.TryGetValue(recipe.m_item, out Place place)) Places.Add(recipe.m_item, place = Find(recipe.m_item));
            return place;
        }

        /// <summary>
        /// Only the material case reads anything beyond the item itself; every other type is placed
        /// straight from its own data.
        /// </summary>
        private static Place Find(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;

            // A material is placed by what it stands for: the item its tooltip adds, or what it is turned into.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
            {
                // The tooltip item is tried before the conversion, and only one step is taken: the
                // substitute is never substituted again.
                if (shared.m_appendToolTip) item = shared.m_appendToolTip;
                else if (MadeInto.TryGetValue(item.name, out ItemDrop source)) item = source;
                // Shared data is read again so that everything below describes the substitute, not
                // the original material.
                shared = item.m_itemData.m_shared;
            }

            // A material whose substitute is food or mead is placed as that consumable; the food
            // rules' result decides between Food and Mead.
            return Categories.Of(item.name, shared.m_itemType.ToString(), shared.m_skillType.ToString(), shared.m_animationState.ToString(), shared.m_ammoType, FoodRules.KindOf(shared.m_food, shared.m_foodStamina, shared.m_foodEitr));
        }
    }
}
