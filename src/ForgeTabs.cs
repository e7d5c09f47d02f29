/*
 * Turns the inventory's Craft and Upgrade tabs into the forge's Convert and Upgrade tabs while the
 * player stands at an upgrader station. State belongs to a single gui and station pair. Prepare
 * resets it when either one changes, first restoring the saved Craft label and the tab layout.
 * Apply swaps the positions of the two tabs once, shows both, and disables the active tab's
 * button. The UpdateCraftingPanel patch calls Prepare before the panel updates and Apply after it.
 * The tab-press patches set Selected before the original handlers run.
 */
using TMPro;
using UnityEngine;

namespace ForgeOfIdols;

internal static class ForgeTabs
{
    private static InventoryGui owner;
    private static CraftingStation station;
    private static string craftLabel;
    private static RectState craftRect;
    private static RectState upgradeRect;
    internal static IdolTab Selected { get; private set; }
    internal static void Prepare(InventoryGui gui)
    {
        CraftingStation current = Player.m_localPlayer?.GetCurrentCraftingStation();
        // Same gui and same station keep the current tab; leaving or changing the station restarts
        // on the Upgrade tab.
        if (owner == gui && station == current) return;
        Restore();
        owner = gui;
        station = current;
        Selected = IdolTab.Upgrade;
        // The stock caption is saved so that Restore can put it back.
        craftLabel = gui.m_tabCraft.GetComponentInChildren<TMP_Text>(true).text;
    }
    internal static void Select(InventoryGui gui, IdolTab tab)
    {
        Prepare(gui);
        // A tab press away from the forge leaves Selected unchanged.
        if (Crafting.AtForge(Player.m_localPlayer)) Selected = tab;
    }
    internal static bool ShowConversions(InventoryGui gui)
    {
        Prepare(gui);
        return Crafting.AtForge(Player.m_localPlayer) && Selected == IdolTab.Convert;
    }
    internal static void Apply(InventoryGui gui)
    {
        Prepare(gui);
        if (!Crafting.AtForge(Player.m_localPlayer)) return;
        // craftRect is null until the first Apply after a reset; the layouts are captured and
        // swapped only then, so repeated calls do not swap them back.
        if (craftRect == null)
        {
            craftRect = new RectState((RectTransform)gui.m_tabCraft.transform);
            upgradeRect = new RectState((RectTransform)gui.m_tabUpgrade.transform);
            craftRect.ApplyTo((RectTransform)gui.m_tabUpgrade.transform);
            upgradeRect.ApplyTo((RectTransform)gui.m_tabCraft.transform);
        }
        gui.m_tabCraft.gameObject.SetActive(true);
        gui.m_tabUpgrade.gameObject.SetActive(true);
        // The active tab's button is disabled, which marks it as selected.
        gui.m_tabCraft.interactable = Selected != IdolTab.Convert;
        gui.m_tabUpgrade.interactable = Selected != IdolTab.Upgrade;
        RefreshCaption(gui);
    }
    internal static void RefreshCaption(InventoryGui gui)
    {
        // Only the gui that was prepared is relabelled, and only at the forge.
        if (owner != gui || !Crafting.AtForge(Player.m_localPlayer)) return;
        gui.m_tabCraft.GetComponentInChildren<TMP_Text>(true).text = "CONVERT";
    }
    private static void Restore()
    {
        if (owner != null && craftLabel != null)
        {
            owner.m_tabCraft.GetComponentInChildren<TMP_Text>(true).text = craftLabel;
            craftRect?.Restore();
            upgradeRect?.Restore();
        }
        // Clearing both snapshots makes the next Apply capture and swap the layout again.
        upgradeRect = craftRect = null;
    }
    internal static void Clear()
    {
        Restore();
        owner = null;
        station = null;
        craftLabel = null;
        Selected = IdolTab.Upgrade;
    }
    /// <summary>
    /// Snapshot of a RectTransform's anchors, pivot, position and size, which can be applied to
    /// another transform or back to the original.
    /// </summary>
    private sealed class RectState
    {
        private readonly RectTransform transform;
        private readonly Vector2 anchorMin;
        private readonly Vector2 anchorMax;
        private readonly Vector2 pivot;
        private readonly Vector2 position;
        private readonly Vector2 size;
        internal RectState(RectTransform transform)
        {
            this.transform = transform;
            anchorMin = transform.anchorMin;
            anchorMax = transform.anchorMax;
            pivot = transform.pivot;
            position = transform.anchoredPosition;
            size = transform.sizeDelta;
        }
        internal void ApplyTo(RectTransform target)
        {
            target.anchorMin = anchorMin;
            target.anchorMax = anchorMax;
            target.pivot = pivot;
            target.sizeDelta = size;
            target.anchoredPosition = position;
        }
        /// <summary>
        /// Writes the saved values back onto the transform they were taken from.
        /// </summary>
        internal void Restore() => ApplyTo(transform);
    }
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
internal static class ForgePanelPatch
{
    private static void Prefix(InventoryGui __instance) => ForgeTabs.Prepare(__instance);
    private static void Postfix(InventoryGui __instance) => ForgeTabs.Apply(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
internal static class ConvertTabPatch
{
    private static void Prefix(InventoryGui __instance) => ForgeTabs.Select(__instance, IdolTab.Convert);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
internal static class UpgradeTabPatch
{
    private static void Prefix(InventoryGui __instance) => ForgeTabs.Select(__instance, IdolTab.Upgrade);
}
