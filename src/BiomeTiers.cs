/*
 * Way records one way of making an item, and BiomeTiers turns item names into biome numbers 0–7,
 * starting from a fixed material table and recursing through the ways given to Add. An item counts
 * as the lowest tier among its ways; a way counts as the highest tier among its ingredients, or
 * the lowest when any one of them will do, raised to a floor for four listed stations. Answers are
 * remembered in the same dictionary as the fixed table, and a set of items under evaluation cuts
 * cycles. Answers already remembered are not revised by later calls to Add.
 */
using System;
using System.Collections.Generic;

namespace CraftingTiers
{
    /// <summary>One way of making something: at a station, with all of the ingredients or any one of them.</summary>
    public sealed class Way
    {
        /// <summary>
        /// Null when no station is needed, as for the conversion ways BiomeSource adds; a name
        /// missing from Stations applies no floor.
        /// </summary>
        public readonly string Station;
        public readonly bool AnyOne;
        /// <summary>
        /// May be empty, in which case TierOf(Way) returns Unknown.
        /// </summary>
        public readonly string[] Ingredients;

        /// <summary>
        /// params lets a one-ingredient way be written without building an array, as the conversion
        /// ways are.
        /// </summary>
        public Way(string station, bool anyOne, params string[] ingredients)
        {
            Station = station;
            AnyOne = anyOne;
            Ingredients = ingredients;
        }
    }

    /// <summary>
    /// Which biome each recipe's ingredients come from, starting from a fixed list of materials and
    /// following the ways each other item is made.
    /// </summary>
    public sealed class BiomeTiers
    {
        /// <summary>
        /// Lies below every biome index, so it can never be mistaken for a real tier.
        /// </summary>
        public const int Unknown = -1;
        /// <summary>
        /// A biome's index in this array is its tier number; with eight entries, 7 is the last.
        /// </summary>
        public static readonly string[] Biomes =
            {"meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth"};

        /// <summary>Items whose biome is known, one list per biome in order.</summary>
        private static readonly string[] Materials = new[]
        {
            // Meadows
            "Wood Stone Resin Flint LeatherScraps DeerHide DeerMeat RawMeat NeckTail Raspberry Mushroom Honey Dandelion "
            + "Feathers BoneFragments HardAntler TrophyDeer AmberPearl Fish1 Fish2 FishingBait AxeHead1",
            // Black Forest
            "FineWood RoundLog CopperOre CopperScrap TinOre BronzeScrap SurtlingCore GreydwarfEye AncientSeed "
            + "Blueberries Thistle Carrot MushroomYellow TrollHide BjornHide BjornMeat BjornPaw Ruby YmirRemains "
            + "TrophyBjorn TrophyFrostTroll TrophyGreydwarfShaman TrophySkeleton Fish5 AxeHead2",
            // Swamp
            "IronScrap IronOre ElderBark Bloodbag Entrails Guck Ooze Root Turnip Chain WitheredBone WrithanRoots "
            + "TrophyAbomination TrophyBlob TrophyDraugrElite TrophyLeech TrophySurtling BlobVial FreshSeaweed "
            + "PungentPebbles CuredSquirrelHamstring PowderedDragonEgg Chitin SerpentMeat SerpentScale TrophySerpent Fish3 Fish6 Fish8",
            // Mountain
            "SilverOre Obsidian Crystal FreezeGland Onion WolfMeat WolfPelt WolfFang WolfClaw WolfHairBundle TrophyWolf "
            + "TrophyHatchling TrophyFenring TrophyCultist TrophySGolem Fish4_cave MushroomBzerker FragrantBundle ScytheHandle",
            // Plains
            "Barley Flax Cloudberry BlackMetalScrap Needle Tar LoxMeat LoxPelt TrophyLox TrophyGoblin TrophyGoblinBrute "
            + "TrophyGrowth TrophyBjornUndead UndeadBjornRibcage Fish7 FireworksRocket_White",
            // Mistlands
            "Sap Softtissue Carapace Mandible RoyalJelly BlackCore BlackMarble MushroomJotunPuffs MushroomMagecap HareMeat "
            + "BugMeat ScaleHide Bilebag GiantBloodSack YggdrasilWood Wisp DvergrKeyFragment Hook ChickenEgg ChickenMeat "
            + "TrophySeeker TrophyGjall Fish9 Fish12",
            // Ashlands
            "FlametalOreNew Blackwood Grausten SulfurStone ProustitePowder CharredBone MoltenCore AskHide AskBladder "
            + "AsksvinMeat VoltureMeat VoltureEgg Vineberry Fiddleheadfern MushroomSmokePuff BoneMawSerpentMeat "
            + "BonemawSerpentTooth MorgenHeart MorgenSinew CelestialFeather GemstoneBlue GemstoneGreen GemstoneRed "
            + "DyrnwynBladeFragment DyrnwynHiltFragment DyrnwynTipFragment BellFragment FaderEmber TrophyCharredMelee "
            + "TrophyFallenValkyrie TrophyMorgen Fish11",
            // Deep North
            "GoldOre Frostwood Ice BarkaBranch Kale Lingonberry Oat OatSeeds Poteitr MooseMeat MooseHide MooseSinew "
            + "SealBlubber SealHide ElakingHairBundle Leatherstraps NornThread MoleClaws OozeMork OrbFrostFire "
            + "OrbThunderBlood CrownJewel TrophyMoose TrophyJotunWitch TrophyBlob_Morkhalla Fish10",
        };

        /// <summary>Crafting stations that raise a recipe made at them to at least their own biome.</summary>
        private static readonly Dictionary<string, int> Stations = new()
        {
            {"piece_stonecutter", 2}, {"piece_artisanstation", 4}, {"blackforge", 5}, {"piece_magetable", 5},
        };

        /// <summary>
        /// Filled by Add: every way of making each item, keyed by the item's prefab name.
        /// </summary>
        private readonly Dictionary<string, List<Way>> ways = new();
        /// <summary>
        /// Holds the fixed materials plus remembered answers, which may themselves be Unknown and
        /// are then returned without recursing again.
        /// </summary>
        private readonly Dictionary<string, int> known = new();
        /// <summary>
        /// Items on the current recursion path; meeting one again means a cycle.
        /// </summary>
        private readonly HashSet<string> working = new();

        /// <summary>
        /// Dictionary.Add throws if any name appears twice across all the lists, so every material
        /// must be listed once only.
        /// </summary>
        public BiomeTiers()
        {
            for (int level = 0; level < Materials.Length; level++)
                foreach (string name in Materials[level].Split(' '))
                    known.Add(name, level);
        }

        /// <summary>
        /// Ways pile up per item; adding the same way twice only makes it be evaluated twice.
        /// </summary>
        public void Add(string item, Way way)
        {
            if (!ways.TryGetValue(item, out List<Way> list)) ways[item] = list = new List<Way>();
            list.Add(way);
        }

        /// <summary>
        /// The latest biome among the ingredients, or the earliest when any one of them will do; a station
        /// can raise it further.
        /// </summary>
        public int TierOf(Way way)
        {
            // For example, Wood (0) and FineWood (1) give max 1, or min 0 when any one will do;
            // made at piece_artisanstation the floor 4 then gives 4.
            int tier = Unknown;
            foreach (string ingredient in way.Ingredients)
            {
                // Upgrader items are read from their digit before the tables are consulted.
                int step = UpgraderTier(ingredient);
                int other = step != Unknown ? step : TierOf(ingredient);

                // An unknown ingredient is skipped rather than lowering or raising the tier; if
                // all are unknown, the result is Unknown and no station floor applies.
                if (other == Unknown) continue;

                if (tier == Unknown) { tier = other; continue; }

                tier = way.AnyOne ? Math.Min(tier, other) : Math.Max(tier, other);
            }

            if (tier != Unknown && way.Station != null && Stations.TryGetValue(way.Station, out int level))
                tier = Math.Max(tier, level);

            return tier;
        }

        /// <summary>
        /// The earliest biome among the ways of making the item. Later than any biome (int.MaxValue) while its
        /// own ways are still being worked out, so no way that needs it can be the earliest.
        /// </summary>
        public int TierOf(string item)
        {
            // Fixed materials answer at once, even if they also have recipes of their own.
            if (known.TryGetValue(item, out int level)) return level;

            // Molds count as the last biome.
            if (item.StartsWith("Mold", StringComparison.Ordinal)) return Biomes.Length - 1;

            // An item with no way of making it is unknown; one already being worked out can't come
            // before itself.
            if (!ways.TryGetValue(item, out List<Way> list)) return Unknown;
            if (!working.Add(item)) return int.MaxValue;

            // Ways that come out Unknown are skipped; an item whose ways are all unknown is itself
            // Unknown.
            int tier = Unknown;
            foreach (Way way in list)
            {
                int step = TierOf(way);
                if (step != Unknown && (tier == Unknown || step < tier)) tier = step;
            }

            // Only remember an answer once nothing above it depends on it: a recipe that comes back round
            // to itself must not be remembered with what the cut loop gave.
            working.Remove(item);
            // Example: A is made from B, and B from A or from Wood. Resolving A puts A in working;
            // B's way through A comes back int.MaxValue, its Wood way gives 0, so B is 0 but is not
            // stored because A is still in working. A then takes 0 and is stored. An item whose ways
            // all come back round to itself is unknown.
            if (working.Count == 0) known[item] = tier = tier == int.MaxValue ? Unknown : tier;
            return tier;
        }

        /// <summary>The biome an item named "Upgrader" followed by a digit stands for.</summary>
        private static int UpgraderTier(string item)
        {
            // The name must be longer than the prefix so that a character follows it.
            if (item.Length <= "Upgrader".Length || !item.StartsWith("Upgrader", StringComparison.Ordinal))
                return Unknown;

            // A digit character gives 0–9, of which only 0–7 are biomes; any other character lands
            // outside that range and gives Unknown.
            int digit = item["Upgrader".Length] - '0';
            return digit >= 0 && digit < Biomes.Length ? digit : Unknown;
        }
    }
}
