using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using ConditionalConfigSync;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ForgeOfIdols.Example;

/// <summary>
/// Plays BepInEx's and the game's part: makes the world, loads the plug-in, does what the game would
/// for each typed command and prints the crafting panel.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// With the panel's 1-second craft duration, a craft ends on the fifth frame after the click,
    /// when the timer first passes 1: 0.25, 0.5, 0.75, 1.0, then 1.25.
    /// </summary>
    private const float Frame = 0.25f;
    private readonly GameObject world = new("World");
    private readonly GameObject manager;
    private readonly Dictionary<string, CraftingStation> stations;
    private readonly Dictionary<string, Action<string[]>> commands;
    internal readonly Player player;
    internal readonly InventoryGui gui;
    internal Plugin plugin;
    internal Host(string configPath)
    {
        // The plug-in base constructor builds its settings file from this path, so the path is set
        // before any component is added.
        Paths.ConfigPath = configPath;
        Add<Game>("Game");
        Add<ZoneSystem>("ZoneSystem");
        Player.m_localPlayer = player = Add<Player>("Player");
        gui = Add<InventoryGui>("InventoryGui");
        // "none" maps to null so that station can clear the player's station; a word that is not a
        // key throws KeyNotFoundException, which Run reports as a wrong command.
        stations = new() { ["forge"] = Add<CraftingStation>("forge"), ["bench"] = Add<CraftingStation>("bench"), ["none"] = null };
        stations["forge"].m_upgrader = true;
        manager = Child("BepInEx_Manager");
        plugin = manager.AddComponent<Plugin>();
        commands = new()
        {
            ["items"] = Items,
            ["recipe"] = args => Recipe(Prefab(args[0]), Prefab(args[1])),
            ["give"] = args => Give(Prefab(args[0]), int.Parse(args[1])),
            ["station"] = args =>
            {
                player.SetCraftingStation(stations[args[0]]);
                gui.Show();
            },
            ["tab"] = args => (args[0] switch { "craft" => gui.m_tabCraft, "upgrade" => gui.m_tabUpgrade, _ => throw new ArgumentException("no tab " + args[0]) }).Click(),
            ["select"] = args => gui.SetRecipe(int.Parse(args[0]) is int row && row >= 0 && row < gui.Rows.Count ? row : throw new ArgumentException("no row " + args[0])),
            ["craft"] = args =>
            {
                // A click does nothing on a button that is not interactable; then the timer never
                // starts and the loop below runs no frame.
                gui.m_craftButton.Click();
                // The loop stops after at most 100 frames, so a craft that never finishes can't
                // hang the host.
                for (int frame = 0; gui.IsCrafting() && frame < 100; frame++) Time.RunFrame(Frame);
            },
            ["set"] = args => plugin.Config[args[0], args[1]].SetSerializedValue(args[2]),
            ["nocost"] = args => Console.WriteLine("no cost: " + (player.m_noPlacementCost = !player.m_noPlacementCost)),
            ["join"] = args =>
            {
                Add<ZNet>("ZNet");
                ConfigSync.Connect();
            },
            ["sync"] = args => ConfigSync.ReceiveServerValue(Plugin.Id, args[0], args[1], args[2]),
            ["leave"] = args =>
            {
                ConfigSync.ResetConnection();
                // Destroy sends ZNet's OnDestroy, which clears ZNet.instance, so a second leave
                // skips this line.
                if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
            },
            ["reload"] = args =>
            {
                // The old component's OnDestroy runs before the new one's Awake.
                Object.Destroy(plugin);
                plugin = manager.AddComponent<Plugin>();
            },
        };
        Time.RunFrame(Frame);
    }
    private GameObject Child(string name)
    {
        // Every object made here hangs under world, so Dispose removes them all with one Destroy;
        // the item prefabs that items makes are not parented.
        GameObject child = new(name);
        child.transform.parent = world.transform;
        return child;
    }
    private T Add<T>(string name) where T : Component, new() => Child(name).AddComponent<T>();
    private static ItemDrop Prefab(string name) =>
        ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new ArgumentException("no item " + name);
    private void Items(string[] names)
    {
        // The old database and its recipes are removed, and the new ObjectDB's Awake takes over
        // ObjectDB.instance, so recipes added before are gone; with duplicate names, GetItemPrefab
        // finds the first.
        if (ObjectDB.instance != null) Object.Destroy(ObjectDB.instance.gameObject);
        ObjectDB database = Add<ObjectDB>("ObjectDB");
        foreach (string name in names)
        {
            GameObject prefab = new(name);
            ItemDrop item = prefab.AddComponent<ItemDrop>();
            // With a limit of 10, give 25 fills stacks of 10, 10 and 5.
            item.m_itemData.m_shared = new() { m_name = name, m_maxStackSize = 10 };
            item.m_itemData.m_dropPrefab = prefab;
            database.m_items.Add(prefab);
        }
    }
    private static void Recipe(ItemDrop output, ItemDrop input)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + output.name;
        recipe.m_item = output;
        recipe.m_resources = [new Piece.Requirement { m_resItem = input }];
        ObjectDB.instance.m_recipes.Add(recipe);
    }
    private void Give(ItemDrop prefab, int count)
    {
        ItemDrop.ItemData item = prefab.m_itemData.Clone();
        item.m_stack = count > 0 ? count : throw new ArgumentException("a count is at least 1");
        // The 8 by 4 inventory holds 32 stacks of 10 here, so on an empty inventory a count above
        // 320 fails.
        if (!player.GetInventory().AddItem(item)) throw new ArgumentException("no room for " + count + " " + prefab.name);
        player.m_knownMaterial.Add(prefab.name);
    }
    internal void Run(string line)
    {
        // Words are runs of non-space characters or double-quoted text without its quotes, so "a
        // b" c gives a b and c; a quote can't be escaped.
        string[] words = [.. Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value)];
        if (words.Length == 0) return;
        try
        {
            if (!commands.TryGetValue(words[0], out Action<string[]> command)) throw new ArgumentException("unknown command; commands: " + string.Join(", ", commands.Keys));
            // A missing argument throws IndexOutOfRangeException, and a bad number throws
            // FormatException or OverflowException; the catch below handles all of them.
            command(words[1..]);
        }
        catch (Exception error) when (error is ArgumentException or FormatException or KeyNotFoundException or IndexOutOfRangeException or OverflowException)
        {
            Console.WriteLine("wrong command " + line + ": " + error.Message);
            return;
        }
        // The GUI's Update reads what the plug-in's LateUpdate refreshed only in the next frame.
        Time.RunFrame(Frame);
        Time.RunFrame(Frame);
        Print();
    }
    internal void Print()
    {
        Console.WriteLine("station: " + (player.GetCurrentCraftingStation()?.name ?? "none"));
        foreach (Button tab in new[] { gui.m_tabCraft, gui.m_tabUpgrade })
            Console.WriteLine("tab " + tab.GetComponentInChildren<TMP_Text>(true).text + " at " + ((RectTransform)tab.transform).anchoredPosition + (tab.interactable ? "" : " (selected)"));
        Console.WriteLine("rows (list height " + gui.ListHeight + "):");
        for (int row = 0; row < gui.Rows.Count; row++)
        {
            Recipe recipe = gui.Rows[row].Recipe;
            Console.WriteLine("  " + row + ": " + recipe.name + ": " + recipe.m_item.name + " from " + string.Join(", ", recipe.m_resources.Select(input => input.m_amount + " " + input.m_resItem.name)) + (gui.Rows[row].CanCraft ? "" : " (disabled)"));
        }
        Console.WriteLine("selected: " + (gui.Selected.Recipe?.name ?? "none") + ": " + gui.m_itemCraftType.text + " [" + gui.m_craftButton.GetComponentInChildren<TMP_Text>().text + (gui.m_craftButton.interactable ? "]" : " (disabled)]"));
        Console.WriteLine("inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(item => item.m_shared.m_name + " x" + item.m_stack + (item.m_cheated ? " (cheated)" : ""))));
        PlayerProfile stats = Game.instance.GetPlayerProfile();
        Console.WriteLine("crafts: " + stats.m_playerStats.GetValueOrDefault(PlayerStatType.CraftsOrUpgrades) + ", cheated: " + stats.m_cheatedStats.GetValueOrDefault(PlayerStatType.CraftsOrUpgrades));
    }
    public void Dispose()
    {
        // The plug-in goes first, while the rest of the world is still in place; when world is
        // destroyed, the plug-in is already removed, so its OnDestroy is not sent twice.
        Object.Destroy(plugin);
        Object.Destroy(world);
    }
}
