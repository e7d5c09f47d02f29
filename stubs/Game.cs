// Stand-in for the game's own types, which cannot be had here, with its crafting panel (InventoryGui)
// and plain crafting. Effects and HUD messages print a line instead of being shown.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public readonly List<GameObject> m_items = [];
    public readonly List<Recipe> m_recipes = [];
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public bool m_cheated;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
    public class SharedData
    {
        public string m_name;
        public int m_maxStackSize = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = [];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_upgraderResource, m_recover;
    }
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new() { m_name = "craft item" };
    public EffectList m_craftItemDoneEffects = new() { m_name = "craft item done" };
    // The game also asks for a roof and a fire; the stand-in asks only that the station is switched on.
    public bool CheckUsable(Player player, bool showMessage) => gameObject.activeSelf;
}

public class EffectList
{
    public string m_name;
    // Stand-in of the renderer: it names the effect.
    public void Create(Vector3 basePos, Quaternion baseRot) => Console.WriteLine("[Effect] " + m_name);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public readonly HashSet<string> m_knownMaterial = [];
    public bool m_noPlacementCost;
    private readonly Inventory m_inventory = new(8, 4);
    private CraftingStation m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public Inventory GetInventory() => m_inventory;
    // Quality levels above 1 are item upgrades, which the stand-in does not have.
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount) =>
        Array.TrueForAll(piece.m_resources, r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement requirement in requirements) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * multiplier);
    }
    // Stand-in of the HUD: the message is printed.
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + "] " + msg);
}

public class Inventory(int width, int height)
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }
    // Stacks take only items of the same name, quality and cheated mark.
    private bool Stacks(ItemDrop.ItemData slot, ItemDrop.ItemData item) =>
        slot.m_shared.m_name == item.m_shared.m_name && slot.m_quality == item.m_quality && slot.m_cheated == item.m_cheated;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int room = (width * height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData slot in m_inventory) if (Stacks(slot, item)) room += item.m_shared.m_maxStackSize - slot.m_stack;
        return room >= (stack < 0 ? item.m_stack : stack);
    }
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (!Stacks(slot, item)) continue;
            int moved = Math.Min(left, item.m_shared.m_maxStackSize - slot.m_stack);
            slot.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
        }
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData slot in m_inventory.FindAll(slot => slot.m_shared.m_name == name))
        {
            int taken = Math.Min(amount, slot.m_stack);
            if ((slot.m_stack -= taken) == 0) m_inventory.Remove(slot);
            amount -= taken;
        }
    }
    // Any stack of a required item may be taken, so any cheated one counts.
    public bool ItemCheated(Piece.Requirement[] requirements) =>
        Array.Exists(requirements, r => m_inventory.Exists(slot => slot.m_cheated && slot.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name));
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public enum GlobalKeys { NoCraftCost }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public readonly HashSet<GlobalKeys> m_globalKeysEnums = [];
    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static int m_worldLevel;
    private readonly PlayerProfile m_playerProfile = new();
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public enum PlayerStatType { CraftsOrUpgrades }

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = [], m_cheatedStats = [];
    public void IncrementStat(PlayerStatType stat, float amount, bool cheated)
    {
        Dictionary<PlayerStatType, float> stats = cheated ? m_cheatedStats : m_playerStats;
        stats[stat] = stats.GetValueOrDefault(stat) + amount;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public bool m_isServer;
    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    public bool IsServer() => m_isServer;
}

// The crafting panel, with the widgets that the game's prefab holds.
public class InventoryGui : MonoBehaviour
{
    public struct RecipeDataPair(Recipe recipe, bool canCraft)
    {
        public Recipe Recipe { get; } = recipe;
        public bool CanCraft { get; } = canCraft;
    }
    public static InventoryGui instance { get; private set; }
    public TMP_Text m_itemCraftType;
    public Button m_craftButton, m_tabCraft, m_tabUpgrade;
    public float m_craftDuration = 1f;
    private RectTransform m_recipeListRoot;
    private float m_recipeListSpace = 30f, m_recipeListBaseSize = 90f;
    private RecipeDataPair m_selectedRecipe;
    private readonly List<RecipeDataPair> m_availableRecipes = [];
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting, m_touchMultiCrafting;
    public IReadOnlyList<RecipeDataPair> Rows => m_availableRecipes;
    public RecipeDataPair Selected => m_selectedRecipe;
    public float ListHeight => m_recipeListRoot.sizeDelta.y;
    public bool IsCrafting() => m_craftTimer >= 0;
    private void Awake()
    {
        instance = this;
        m_tabCraft = Widget<Button>("TabCraft", "CRAFT", -100);
        m_tabUpgrade = Widget<Button>("TabUpgrade", "UPGRADE", 100);
        m_craftButton = Widget<Button>("CraftButton", "Craft", 0);
        m_itemCraftType = Widget<TMP_Text>("ItemCraftType", null, 0);
        m_recipeListRoot = (RectTransform)new GameObject("RecipeList", typeof(RectTransform)).transform;
        m_tabCraft.onClick += OnTabCraftPressed;
        m_tabUpgrade.onClick += OnTabUpgradePressed;
        m_craftButton.onClick += OnCraftPressed;
        m_tabCraft.interactable = false;
    }
    private T Widget<T>(string name, string caption, float x) where T : Component, new()
    {
        GameObject widget = new(name, typeof(RectTransform));
        widget.transform.parent = transform;
        ((RectTransform)widget.transform).anchoredPosition = new Vector2(x, 0);
        if (caption != null)
        {
            GameObject label = new(name + "Text");
            label.transform.parent = widget.transform;
            label.AddComponent<TMP_Text>().text = caption;
        }
        return widget.AddComponent<T>();
    }
    // Opens the panel at the player's current station, or updates it there.
    public void Show() => UpdateCraftingPanel(true);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        UpdateRecipeList(ObjectDB.instance == null ? [] : [.. ObjectDB.instance.m_recipes]);
        // Chosen after the list is complete, so that rows that patches add can stay selected.
        int index = m_availableRecipes.FindIndex(row => row.Recipe == m_selectedRecipe.Recipe);
        SetRecipe(index >= 0 ? index : 0);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        // The game lists only recipes that are enabled, known to the player and fit the current
        // station; this stub lists every recipe in the database.
        Player player = Player.m_localPlayer;
        m_availableRecipes.Clear();
        // The selected tab is the one that is not interactable; the stand-in's upgrade tab, having no
        // item upgrades, lists nothing.
        if (!m_tabCraft.interactable)
            foreach (Recipe recipe in recipes) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) =>
        m_availableRecipes.Add(new RecipeDataPair(recipe, canCraft));
    // The row's click; an index past the rows selects none.
    public void SetRecipe(int index) => m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
    private void Update() => UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_itemCraftType.gameObject.SetActive(recipe != null);
        m_itemCraftType.text = recipe == null ? "" : "Craft " + recipe.m_item.m_itemData.m_shared.m_name;
        m_craftButton.GetComponentInChildren<TMP_Text>().text = "Craft";
        m_craftButton.interactable = recipe != null && m_selectedRecipe.CanCraft;
        if (m_craftTimer < 0) return;
        m_craftTimer += dt;
        if (m_craftTimer <= m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || m_craftTimer >= 0) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftTimer = 0f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        // Unlike the game's, this crafting ignores the no-cost cheat, adds nothing to the player's
        // stats and plays none of the station's effects.
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1, 1)) return;
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount;
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        if (!player.GetInventory().AddItem(item)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1, -1, 1);
        UpdateCraftingPanel();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed() => SelectTab(m_tabCraft, m_tabUpgrade);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed() => SelectTab(m_tabUpgrade, m_tabCraft);
    private void SelectTab(Button selected, Button other)
    {
        selected.interactable = false;
        other.interactable = true;
        UpdateCraftingPanel();
    }
}
