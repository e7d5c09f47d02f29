/*
 * Drives the Forge of Idols plug-in end to end through a scripted Host. Each test may write a
 * settings file into its own temp folder, then feeds command lines (items, give, station, tab,
 * select, craft, set, sync, join, reload) to the host. It then checks the crafting GUI rows and
 * buttons, the inventory, the saved config, the captured console output and the Harmony patch
 * table. The host is built lazily on the first Run and disposed together with the folder after
 * each test.
 */
using System;
using System.IO;
using System.Linq;
using ForgeOfIdols.Example;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in keeps static state, and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeOfIdols.Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Recipe names join input and output item names; this one turns tier 0 armor idols into a tier
    /// 1 armor idol.
    /// </summary>
    private const string Upgrade = "ForgeOfIdols_Upgrader0Armor_Upgrader1Armor";
    /// <summary>
    /// Command prefixes; a value appended to them sets the tier-upgrading input count or success
    /// probability while the game runs.
    /// </summary>
    private const string Cost = "set \"Tier Upgrading\" \"Input Idols\" ", Chance = "set \"Tier Upgrading\" \"Success Probability\" ";
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh folder that Dispose deletes
    /// recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter output = new();
    private Host host;
    public PluginTests()
    {
        // Captured so tests can search the center messages and log lines the host prints.
        Console.SetOut(output);
        // A first load: no config or sync kept from an earlier one.
        AppDomain.CurrentDomain.SetData(Plugin.Id + ".ReloadState.v1", null);
    }
    public void Dispose()
    {
        // Null when a test never ran a command, or already disposed the host itself and cleared
        // the field.
        host?.Dispose();
        Directory.Delete(folder, true);
    }
    private string SettingsFile => Path.Combine(folder, Plugin.Id + ".cfg");
    private void Run(params string[] lines)
    {
        // The settings file must be written before this first call, because loading reads it.
        host ??= new Host(folder);
        foreach (string line in lines) host.Run(line);
    }
    // Holding 3 tier 0 armor idols, and knowing both of their outputs.
    private void AtForge(params string[] lines) =>
        Run(["items Upgrader0Armor Upgrader1Armor Upgrader0Weapon Upgrader1Weapon Sword Wood Stone", "recipe Sword Wood", "give Wood 1",
            "give Upgrader0Armor 3", "give Upgrader1Armor 1", "give Upgrader0Weapon 1", "station forge", .. lines]);
    private int Count(string name) => host.player.GetInventory().CountItems(name);
    private string[] Rows => [.. host.gui.Rows.Select(row => row.Recipe.name)];
    /// <summary>
    /// The input-idol count of the first listed row, used to see which configured cost is in force.
    /// </summary>
    private int RowCost => host.gui.Rows[0].Recipe.m_resources[0].m_amount;
    private static string Caption(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;
    /// <summary>
    /// X anchors of the craft and upgrade tabs, which the forge swaps: (100, -100) there, (-100,
    /// 100) elsewhere.
    /// </summary>
    private (float, float) Positions => (((RectTransform)host.gui.m_tabCraft.transform).anchoredPosition.x, ((RectTransform)host.gui.m_tabUpgrade.transform).anchoredPosition.x);

    [Fact]
    public void LoadWritesTheSettingsAndDropsTheLegacyKey()
    {
        File.WriteAllText(SettingsFile, "[Server]\nLock Configuration = false\nOther = kept\n");
        Run();
        string settings = File.ReadAllText(SettingsFile);
        // [^\[]* keeps each match inside one section, so the Conversion and Tier Upgrading
        // defaults are checked separately.
        Assert.Matches(@"\[Conversion\][^\[]*Input Idols = 1\n[^\[]*Success Probability = 80\n", settings);
        Assert.Matches(@"\[Tier Upgrading\][^\[]*Input Idols = 3\n[^\[]*Success Probability = 80\n", settings);
        Assert.DoesNotContain("Lock Configuration", settings);
        Assert.Contains("Other = kept", settings);
        host.Dispose();
        host = null;
        // After disposal no patch owned by the plug-in id may remain.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));
    }

    [Fact]
    public void SettingsAreReadClampedAndAppliedAtRunTime()
    {
        File.WriteAllText(SettingsFile, "[Tier Upgrading]\nInput Idols = 2\nSuccess Probability = 150\n");
        AtForge();
        // 150 is clamped to 100, while the input count of 2 is read as written.
        Assert.Equal(100, Plugin.UpgradeChance.Value);
        Assert.Equal(2, RowCost);
        Run(Cost + "4");
        Assert.Equal(4, RowCost);
    }

    [Fact]
    public void RecipesExistForPresentPairsOnly()
    {
        // Conversions pair kinds within a tier, upgrades go from tier 0 to tier 1; Upgrader3Armor
        // has no partner, so it yields no recipe.
        Run("items Upgrader0Armor Upgrader1Armor Upgrader0Weapon Upgrader1Weapon Upgrader3Armor", "station forge");
        Assert.Equal(["ForgeOfIdols_Upgrader0Armor_Upgrader0Weapon", Upgrade, "ForgeOfIdols_Upgrader0Weapon_Upgrader0Armor",
            "ForgeOfIdols_Upgrader0Weapon_Upgrader1Weapon", "ForgeOfIdols_Upgrader1Armor_Upgrader1Weapon", "ForgeOfIdols_Upgrader1Weapon_Upgrader1Armor"],
            Catalog.Rules.Keys.Select(recipe => recipe.name).Order());
        // A second station visit rebuilds the catalog from the items now present.
        Run("items Upgrader0Armor Upgrader1Armor", "station forge");
        Assert.Equal([Upgrade], Catalog.Rules.Keys.Select(recipe => recipe.name));
    }

    [Fact]
    public void ForgeTabsSwapAndComeBack()
    {
        AtForge();
        Assert.Equal("CONVERT", Caption(host.gui.m_tabCraft));
        Assert.Equal((100f, -100f), Positions);
        // The active tab is the one that is not interactable, so the upgrade tab opens first.
        Assert.Equal((true, false), (host.gui.m_tabCraft.interactable, host.gui.m_tabUpgrade.interactable));
        Run("tab craft");
        Assert.Equal((false, true), (host.gui.m_tabCraft.interactable, host.gui.m_tabUpgrade.interactable));
        // Leaving the forge for another station or for none restores the vanilla caption and
        // layout.
        foreach (string station in new[] { "bench", "none" })
        {
            Run("station forge", "station " + station);
            Assert.Equal("CRAFT", Caption(host.gui.m_tabCraft));
            Assert.Equal((-100f, 100f), Positions);
        }
    }

    [Fact]
    public void EachTabListsItsOwnRows()
    {
        // The tier 0 weapon idol is held but its upgrade's output is unknown, so that row is not listed.
        AtForge(Cost + "4");
        Assert.Equal([Upgrade], Rows);
        // A cost of 4 exceeds the 3 idols held, so the row is listed but cannot be crafted.
        Assert.False(host.gui.Rows[0].CanCraft);
        Run("tab craft");
        // The tier 1 armor conversion is missing because the tier 1 weapon idol was never given.
        Assert.Equal(["ForgeOfIdols_Upgrader0Armor_Upgrader0Weapon", "ForgeOfIdols_Upgrader0Weapon_Upgrader0Armor"], Rows);
        Run("station bench");
        Assert.Equal(["Recipe_Sword"], Rows);
    }

    [Fact]
    public void SelectedRecipeShowsItsChanceAndAttempt()
    {
        AtForge("select 0");
        Assert.Equal(("Chance To Upgrade: 80%", "Attempt Upgrade", true), (host.gui.m_itemCraftType.text, Caption(host.gui.m_craftButton), host.gui.m_craftButton.interactable));
        Run(Cost + "4");
        // Raising the cost above the stock disables the button of the recipe already selected.
        Assert.False(host.gui.m_craftButton.interactable);
        Run("tab craft", "select 0");
        Assert.Equal(("Chance To Convert: 80%", "Attempt Conversion"), (host.gui.m_itemCraftType.text, Caption(host.gui.m_craftButton)));
    }

    [Fact]
    public void AttemptSucceedsOrFailsAndCounts()
    {
        AtForge(Chance + "100", "select 0", "craft");
        // Success spends all 3 inputs and adds one output, so tier 1 goes from 1 to 2.
        Assert.Equal((0, 2), (Count("Upgrader0Armor"), Count("Upgrader1Armor")));
        Assert.Contains("[Center] Upgrade successful", output.ToString());
        Assert.Contains("[Info: Forge of Idols] Upgrade " + Upgrade + ": chance=100%", output.ToString());
        Assert.Equal(1, Game.instance.GetPlayerProfile().m_playerStats[PlayerStatType.CraftsOrUpgrades]);
        // At 0.0000001% the roll almost surely fails; the inputs are still spent and no output is
        // added.
        Run("give Upgrader0Armor 3", Chance + "0.0000001", "select 0", "craft");
        Assert.Equal((0, 2), (Count("Upgrader0Armor"), Count("Upgrader1Armor")));
        Assert.Contains("[Center] Upgrade failed", output.ToString());
    }

    [Fact]
    public void AttemptWithoutCostOrRoom()
    {
        // Under nocost the inputs stay and the output item is flagged as cheated.
        AtForge(Chance + "100", "nocost", "select 0", "craft");
        Assert.Equal(3, Count("Upgrader0Armor"));
        Assert.Contains(host.player.GetInventory().GetAllItems(), item => item.m_shared.m_name == "Upgrader1Armor" && item.m_cheated);
        // The non-cheated tier 1 stack filled to 10, and every other slot with stone.
        Run("nocost", "give Upgrader1Armor 9", "give Stone " + (32 - host.player.GetInventory().GetAllItems().Count) * 10,
            Chance + "0.0000001", "select 0", "craft");
        // With no free room the attempt leaves the 3 inputs untouched.
        Assert.Equal(3, Count("Upgrader0Armor"));
    }

    [Fact]
    public void SyncBlocksAttemptsUntilTheServerValuesArrive()
    {
        AtForge("select 0", "join");
        // While joined and awaiting values, the chance line is replaced and crafting is refused.
        Assert.Equal("Syncing settings...", host.gui.m_itemCraftType.text);
        Run("craft");
        Assert.Equal(3, Count("Upgrader0Armor"));
        // The server's 2 wins over the 5 set locally.
        Run("sync \"Tier Upgrading\" \"Input Idols\" 2", Cost + "5");
        Assert.Equal(2, RowCost);
        Run("craft");
        // The synced cost of 2 is spent, leaving 1.
        Assert.Equal(1, Count("Upgrader0Armor"));
        Run("leave");
        // After leaving, the row shows 3, not the 5 set during the session.
        Assert.Equal(3, RowCost);
    }

    [Fact]
    public void ReloadAndUnloadLeaveTheGameAsItWas()
    {
        AtForge("select 0", Cost + "2");
        Recipe selected = host.gui.Selected.Recipe;
        Run("reload");
        // Reload rebuilds the recipes, so the selection must move to the new object in the
        // catalog.
        Assert.NotSame(selected, host.gui.Selected.Recipe);
        Assert.Contains(host.gui.Selected.Recipe, Catalog.Rules.Keys);
        // The locally set cost of 2 outlasts the reload.
        Assert.Equal(("CONVERT", 2), (Caption(host.gui.m_tabCraft), RowCost));
        UnityEngine.Object.Destroy(host.plugin);
        // With the plug-in destroyed, plain crafting works again: the sword consumes the wood.
        Run("tab craft", "select 0", "craft");
        Assert.Equal(("CRAFT", (-100f, 100f)), (Caption(host.gui.m_tabCraft), Positions));
        Assert.Equal((1, 0), (Count("Sword"), Count("Wood")));
    }

    [Fact]
    public void SucceedsAtItsEdges()
    {
        // A roll succeeds when it lies below chance/100: 0.7999 against 80 passes, 0.8 against 80
        // fails; at 100 or more even a roll of 1 passes.
        Assert.True(Crafting.Succeeds(100, 1) && Crafting.Succeeds(150, 1) && Crafting.Succeeds(80, 0.7999));
        Assert.False(Crafting.Succeeds(0, 0) || Crafting.Succeeds(-1, 0) || Crafting.Succeeds(80, 0.8));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("NaN")]
    public void ChanceOutsideTheRangeBlocksTheAttempt(string chance)
    {
        // Both a chance of 0 and NaN mark the row uncraftable, so craft spends nothing.
        AtForge(Chance + chance, "select 0", "craft");
        Assert.False(host.gui.Rows[0].CanCraft);
        Assert.Equal(3, Count("Upgrader0Armor"));
    }
}
