/*
 * Computes display order and header positions from plain TierEntry values, apart from any UI.
 * Arrange sorts indices rather than entries, so callers can reorder their own parallel arrays, and
 * Dividers reads the same entries through that order.
 */
using System.Collections.Generic;

#nullable enable
namespace CraftingTiers;

/// <summary>A recipe's tier, craftability and food value. Tier -1 is one the map never reaches.</summary>
public struct TierEntry
{
    public int Tier;
    public bool CanCraft;
    public float FoodValue;

    public TierEntry(int tier, bool canCraft, float foodValue)
    {
        Tier = tier;
        CanCraft = canCraft;
        FoodValue = foodValue;
    }
}

public static class TierOrder
{
    /// <summary>Original indices in display order, stable where everything the enabled rules look at is equal.</summary>
    public static int[] Arrange(IList<TierEntry> entries, bool highestFirst, bool craftableFirst, bool foodByStats)
    {
        int[] order = new int[entries.Count];
        for (int i = 0; i < order.Length; i++) order[i] = i;

        // Keys in priority: tier in the chosen direction, craftable before not, then higher food
        // value; the original index breaks remaining ties because Array.Sort is not stable.
        // Example: tiers 2, 0, 2 ascending give order 1, 0, 2.
        System.Array.Sort(order, (a, b) =>
        {
            TierEntry ea = entries[a], eb = entries[b];
            int cmp = highestFirst ? eb.Tier.CompareTo(ea.Tier) : ea.Tier.CompareTo(eb.Tier);
            if (cmp == 0 && craftableFirst) cmp = eb.CanCraft.CompareTo(ea.CanCraft);
            if (cmp == 0 && foodByStats) cmp = eb.FoodValue.CompareTo(ea.FoodValue);
            return cmp != 0 ? cmp : a.CompareTo(b);
        });
        return order;
    }

    /// <summary>True where a header is needed. None when all rows share one tier.</summary>
    public static bool[] Dividers(IList<TierEntry> entries, int[] order)
    {
        bool[] wanted = new bool[order.Length];
        if (order.Length == 0) return wanted;

        bool any = false;
        // A header goes wherever the tier changes between neighbours. Example: sorted tiers 0, 2,
        // 2 mark index 1, and then index 0 is marked too.
        for (int i = 1; i < order.Length; i++)
        {
            if (entries[order[i]].Tier == entries[order[i - 1]].Tier) continue;
            wanted[i] = true;
            any = true;
        }

        if (!any) return new bool[order.Length];
        wanted[0] = true;
        return wanted;
    }
}
