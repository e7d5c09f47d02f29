/*
 * Builds and holds the synthetic recipes that turn one idol item into another. For each tier 0 to
 * 7 it adds same-tier armor-to-weapon and weapon-to-armor conversions, and for tiers 0 to 6 it
 * adds an upgrade to the same kind at the next tier, so there are up to 30 recipes. Each recipe is
 * keyed to a Rule that reads its cost and chance from the plugin config whenever it is asked.
 * Ensure rebuilds the set only when the item database instance changes or the set is empty.
 * UpdateCosts copies the current configured cost into each recipe's single requirement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOfIdols;

internal sealed class Rule
{
    internal readonly Recipe Recipe;
    internal readonly bool Upgrade;
    internal Rule(Recipe recipe, bool upgrade) { Recipe = recipe; Upgrade = upgrade; }
    /// <summary>
    /// Read from config on every access, so a changed setting applies without rebuilding the
    /// recipe.
    /// </summary>
    internal int Cost => (Upgrade ? Plugin.UpgradeCost : Plugin.ConversionCost).Value;
    internal double Chance => (Upgrade ? Plugin.UpgradeChance : Plugin.ConversionChance).Value;
}

internal static class Catalog
{
    internal static readonly Dictionary<Recipe, Rule> Rules = [];
    private static ObjectDB database;
    internal static void Clear()
    {
        foreach (Recipe recipe in Rules.Keys) Object.Destroy(recipe);
        Rules.Clear();
        database = null;
    }
    internal static void Ensure()
    {
        if (ObjectDB.instance == null) return;
        // A rebuild happens only for a new database instance or an empty table; a world reload
        // with a fresh ObjectDB therefore replaces every recipe.
        if (database == ObjectDB.instance && Rules.Count > 0) return;
        // Destroys the recipes built for the previous database before building new ones.
        Clear();
        database = ObjectDB.instance;
        for (int tier = 0; tier <= 7; tier++)
        {
            Add("Upgrader" + tier + "Armor", "Upgrader" + tier + "Weapon", false);
            Add("Upgrader" + tier + "Weapon", "Upgrader" + tier + "Armor", false);
            // Tier 7 is the top tier and has no upgrade target, so only its two conversions are
            // made.
            if (tier == 7) continue;
            foreach (string kind in new[] { "Armor", "Weapon" })
                Add("Upgrader" + tier + kind, "Upgrader" + (tier + 1) + kind, true);
        }
    }
    private static void Add(string input, string output, bool upgrade)
    {
        ItemDrop resource = database.GetItemPrefab(input)?.GetComponent<ItemDrop>();
        ItemDrop result = database.GetItemPrefab(output)?.GetComponent<ItemDrop>();
        // If either prefab is missing from the database, that pair gets no recipe and no Rule.
        if (resource == null || result == null) return;
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "ForgeOfIdols_" + input + "_" + output;
        recipe.m_item = result;
        recipe.m_amount = 1;
        recipe.m_resources =
        [
            new Piece.Requirement
            {
                // The only requirement is the input idol itself; its amount is set here and
                // refreshed later by UpdateCosts.
                m_resItem = resource,
                m_amount = (upgrade ? Plugin.UpgradeCost : Plugin.ConversionCost).Value,
                m_amountPerLevel = 0,
                m_upgraderResource = true,
                m_recover = false,
            },
        ];
        Rules.Add(recipe, new Rule(recipe, upgrade));
    }
    internal static void UpdateCosts()
    {
        // Index 0 always exists because Add builds exactly one requirement per recipe.
        foreach (KeyValuePair<Recipe, Rule> entry in Rules) entry.Key.m_resources[0].m_amount = entry.Value.Cost;
    }
}
