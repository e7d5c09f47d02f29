/*
 * Makes an upgrader crafting station act as an idol forge inside the inventory crafting panel. A
 * patch on the recipe list appends idol rows from Catalog. A patch on the craft button starts the
 * normal craft timer for an idol recipe. A patch on DoCrafting replaces the finished craft with
 * Attempt, which rolls against the configured chance. A patch on UpdateRecipe relabels the panel
 * and shows the chance. Eligible is the shared gate used for row state, for starting, for
 * finishing and for the button. Menu reaches private InventoryGui members through reflection.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfIdols;

internal static class Crafting
{
    /// <summary>
    /// Every idol path requires the player to be at a crafting station whose upgrader flag is set.
    /// </summary>
    internal static bool AtForge(Player player) =>
        player != null && player.GetCurrentCraftingStation() != null && player.GetCurrentCraftingStation().m_upgrader;
    internal static bool Free(Player player)
    {
        // Either the player's no-cost cheat or the world's no-craft-cost key makes attempts free
        // of input.
        return player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
    }
    internal static bool OutputDiscovered(Player player, Recipe recipe)
    {
        // The output must already be a known material by its shared name, so undiscovered idols
        // never appear or craft.
        return player.IsKnownMaterial(recipe.m_item.m_itemData.m_shared.m_name);
    }
    internal static bool Eligible(Player player, Recipe recipe)
    {
        // Plugin.Ready is false while a refresh is pending or the first server sync has not
        // finished, which blocks every attempt.
        if (!Plugin.Ready || !AtForge(player) || recipe == null || !Catalog.Rules.TryGetValue(recipe, out Rule rule)) return false;
        if (!OutputDiscovered(player, recipe)) return false;
        // These bounds match the config ranges; a chance of 0 is rejected here, so a zero chance
        // disables attempts.
        if (rule.Cost < 1 || rule.Cost > 10000 || double.IsNaN(rule.Chance) || rule.Chance <= 0 || rule.Chance > 100) return false;
        // Room for the output is checked up front so that inputs are never taken for an item that
        // cannot be stored.
        return player.GetCurrentCraftingStation().CheckUsable(player, false) &&
            player.GetInventory().CanAddItem(recipe.m_item.m_itemData, 1) &&
            (Free(player) || player.HaveRequirements(recipe, false, 1, 1));
    }
    /// <summary>
    /// Example: with chance 80 a roll of 0.79 gives 0.79 &lt; 0.8, a success, and a roll of 0.8
    /// fails. Chance 100 short-circuits because Random.value can return exactly 1.
    /// </summary>
    internal static bool Succeeds(double chance, double roll) => chance >= 100 || chance > 0 && roll < chance / 100.0;
    internal static void Attempt(InventoryGui gui, Player player, Recipe recipe)
    {
        // Checked again at completion, since inventory, station or config may have changed while
        // the timer ran.
        if (!Eligible(player, recipe)) return;
        Rule rule = Catalog.Rules[recipe];
        bool free = Free(player);
        // The cheat flag is taken before anything is consumed, because it looks at the inputs as
        // they are now.
        bool cheated = free || player.GetInventory().ItemCheated(recipe.m_resources);
        double chance = rule.Chance;
        double roll = UnityEngine.Random.value;
        bool success = Succeeds(chance, roll);
        if (success)
        {
            // A clone of the prefab's item data yields a new single item at quality 1 and the
            // current world level.
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            item.m_dropPrefab = recipe.m_item.gameObject;
            item.m_quality = 1;
            item.m_stack = 1;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            // If the item cannot be added, the attempt ends before consuming inputs, and no
            // message, log or stat is recorded.
            if (!player.GetInventory().AddItem(item)) return;
            if (!free) player.ConsumeResources(recipe.m_resources, 1, -1, 1);
            player.Message(MessageHud.MessageType.Center, rule.Upgrade ? "Upgrade successful" : "Conversion successful");
            player.GetCurrentCraftingStation().m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
        }
        else
        {
            // A failure still consumes the inputs unless the attempt is free.
            if (!free) player.ConsumeResources(recipe.m_resources, 1, -1, 1);
            player.Message(MessageHud.MessageType.Center, rule.Upgrade ? "Upgrade failed" : "Conversion failed");
        }
        // The roll is scaled to a percentage so it reads against the chance; LogAttempt is null
        // after unload, hence the conditional call.
        Plugin.LogAttempt?.Invoke(string.Format("{0} {1}: chance={2:0.####}%, roll={3:0.####}%, result={4}", rule.Upgrade ? "Upgrade" : "Conversion", recipe.name, chance, roll * 100, success ? "success" : "failure"));
        Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.CraftsOrUpgrades, 1, cheated);
        // Rebuilds the panel so the rows and counts reflect the inputs just used.
        Menu.Refresh(gui);
    }
}

internal static class Menu
{
    /// <summary>
    /// The selected-recipe field's type is only known at runtime, so its Recipe property is looked
    /// up from that type.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly System.Reflection.PropertyInfo SelectedRecipe = AccessTools.Property(Selected.FieldType, "Recipe");
    private static readonly System.Reflection.MethodInfo RefreshMethod = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    private static readonly System.Reflection.MethodInfo Add = AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");
    internal static Recipe Selection(InventoryGui gui)
    {
        return (Recipe)SelectedRecipe.GetValue(Selected.GetValue(gui));
    }
    internal static void ClearIdolSelection(InventoryGui gui)
    {
        Recipe recipe = Selection(gui);
        if (recipe != null && Catalog.Rules.ContainsKey(recipe))
            Selected.SetValue(gui, System.Activator.CreateInstance(Selected.FieldType));
    }
    internal static void Refresh(InventoryGui gui) => RefreshMethod.Invoke(gui, [false]);
    internal static void AddRows(InventoryGui gui, Player player, bool? upgrade = null)
    {
        // Ensure runs first so the rows exist; UpdateCosts then makes the shown requirement match
        // the current config.
        Catalog.Ensure();
        Catalog.UpdateCosts();
        foreach (Rule rule in Catalog.Rules.Values)
        {
            // A null filter lists both upgrades and conversions.
            if (upgrade != null && rule.Upgrade != upgrade.Value) continue;
            string resource = rule.Recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
            // A row appears only when the player holds at least one input idol and has discovered
            // the output.
            if (player.GetInventory().CountItems(resource) == 0 || !Crafting.OutputDiscovered(player, rule.Recipe)) continue;
            Add.Invoke(gui, [player, rule.Recipe, null, Crafting.Eligible(player, rule.Recipe)]);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class RecipeListPatch
{
    private static readonly System.Reflection.FieldInfo Rows = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    /// <summary>
    /// On the Convert tab the stock recipe list is replaced by an empty one, so only conversion
    /// rows get added.
    /// </summary>
    private static void Prefix(InventoryGui __instance, ref List<Recipe> recipes)
    {
        ForgeTabs.Apply(__instance);
        if (ForgeTabs.ShowConversions(__instance)) recipes = [];
    }
    private static void Postfix(InventoryGui __instance, RectTransform ___m_recipeListRoot, float ___m_recipeListSpace, float ___m_recipeListBaseSize)
    {
        Player player = Player.m_localPlayer;
        if (!Crafting.AtForge(player)) return;
        // true lists the upgrade recipes, false lists the conversion recipes.
        Menu.AddRows(__instance, player, ForgeTabs.Selected == IdolTab.Upgrade);
        // The list area is resized to fit the added rows; for example, 12 rows with a spacing of
        // 30 give 360, unless the base size is larger.
        ___m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(___m_recipeListBaseSize, ((System.Collections.IList)Rows.GetValue(__instance)).Count * ___m_recipeListSpace));
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
internal static class StartPatch
{
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("TalleVex.ForgeRework")]
    private static bool Prefix(InventoryGui __instance, ref Recipe ___m_craftRecipe, ref ItemDrop.ItemData ___m_craftUpgradeItem,
        ref float ___m_craftTimer, ref bool ___m_multiCrafting, ref bool ___m_touchMultiCrafting)
    {
        Recipe recipe = Menu.Selection(__instance);
        // Any selection that is not an idol recipe falls through to the original handler.
        if (recipe == null || !Catalog.Rules.ContainsKey(recipe)) return true;
        Player player = Player.m_localPlayer;
        // A timer at or above zero means a craft is already running; the original is skipped
        // whether or not a start happens.
        if (___m_craftTimer >= 0 || !Crafting.Eligible(player, recipe)) return false;
        ___m_craftRecipe = recipe;
        ___m_craftUpgradeItem = null;
        ___m_multiCrafting = ___m_touchMultiCrafting = false;
        // A timer of zero marks the craft as running, and the check above then refuses a second
        // start.
        ___m_craftTimer = 0;
        player.GetCurrentCraftingStation().m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class CraftPatch
{
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("TalleVex.ForgeRework")]
    private static bool Prefix(InventoryGui __instance, Player player, Recipe ___m_craftRecipe)
    {
        // Only idol recipes are intercepted; every other craft runs unchanged.
        if (___m_craftRecipe == null || !Catalog.Rules.ContainsKey(___m_craftRecipe)) return true;
        Crafting.Attempt(__instance, player, ___m_craftRecipe);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class DisplayPatch
{
    /// <summary>
    /// Runs last, so this label and button state override those set by earlier postfixes.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("TalleVex.ForgeRework")]
    private static void Postfix(InventoryGui __instance, Player player)
    {
        Recipe recipe = Menu.Selection(__instance);
        if (recipe == null || !Catalog.Rules.TryGetValue(recipe, out Rule rule)) return;
        __instance.m_itemCraftType.gameObject.SetActive(true);
        string verb = rule.Upgrade ? "Upgrade" : "Convert";
        // Until the settings are ready the chance is hidden; the button stays disabled through
        // Eligible.
        __instance.m_itemCraftType.text = Plugin.Ready ? string.Format("Chance To {0}: {1:0.##}%", verb, rule.Chance) : "Syncing settings...";
        __instance.m_craftButton.interactable = Crafting.Eligible(player, recipe);
        __instance.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>().text = rule.Upgrade ? "Attempt Upgrade" : "Attempt Conversion";
    }
}
