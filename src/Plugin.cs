/*
 * Plugin entry point. It creates or recovers a server-synced config, binds a cost and a success
 * chance for conversions and for tier upgrades, and applies all Harmony patches. Setting changes
 * and sync events only set Pending; LateUpdate later refreshes costs and the open forge panel,
 * once no server update is being processed. OnDestroy undoes each step in order. The sync object
 * and the config are kept in AppDomain data, so that a later load in the same process reuses them.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;

namespace ForgeOfIdols;

[BepInPlugin(Id, "Forge of Idols", Version)]
[BepInDependency("_shudnal.ConditionalConfigSync", "1.0.9")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "TalleVex.ForgeOfIdols";
    public const string Version = "1.0.1";
    private const string ReloadStateKey = Id + ".ReloadState.v1";
    internal static ConfigSync Sync;
    internal static ConfigEntry<int> ConversionCost, UpgradeCost;
    internal static ConfigEntry<double> ConversionChance, UpgradeChance;
    internal static System.Action<string> LogAttempt;
    internal static bool Pending;
    private Harmony harmony;
    /// <summary>
    /// Example: on a client connected to a server, Ready stays false until the initial sync is
    /// done; a host, or a game with no network, needs only Pending to be false.
    /// </summary>
    internal static bool Ready => !Pending && (Sync == null || ZNet.instance == null || ZNet.instance.IsServer() || Sync.InitialSyncDone);
    private void Awake()
    {
        LogAttempt = message => Logger.LogInfo(message);
        // A previous load in this process left its sync object and config here; both are reused
        // rather than created again.
        if (System.AppDomain.CurrentDomain.GetData(ReloadStateKey) is object[] retained)
        {
            Sync = (ConfigSync)retained[0];
            // The read-only Config property is pointed at the retained config file through its
            // backing field.
            AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField").SetValue(this, retained[1]);
        }
        else
        {
            Sync = new(Id);
        }
        Sync.DisplayName = "Forge of Idols";
        Sync.CurrentVersion = Sync.MinimumRequiredVersion = Version;
        Sync.ModRequired = true;
        Sync.ModRequirementMode = ModRequirementMode.ClientsMustHaveMod;
        Sync.IsLocked = true;
        Sync.AllowClientConfigUpdatesWhenUnlocked = false;
        ConversionCost = Cost("Conversion", 1, "Input idols consumed per attempt to convert protection to battle, or battle to protection, at the same tier.");
        ConversionChance = Chance("Conversion");
        UpgradeCost = Cost("Tier Upgrading", 3, "Lower tier idols consumed per attempt to create one idol of the next tier, of the same type.");
        UpgradeChance = Chance("Tier Upgrading");
        // Binding and then removing the old key, before saving, drops it from the saved config
        // file.
        Config.Bind("Server", "Lock Configuration", true, new ConfigDescription("Legacy setting; removed."));
        Config.Remove(new ConfigDefinition("Server", "Lock Configuration"));
        Config.Save();
        // Stored for the next load in this process to find.
        System.AppDomain.CurrentDomain.SetData(ReloadStateKey, new object[] { Sync, Config });
        Config.SettingChanged += Changed;
        Sync.InitialSyncCompleted += QueueRefresh;
        Sync.ServerConnectionReset += QueueRefresh;
        Sync.SourceOfTruthChanged += OwnershipChanged;
        harmony = new(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // Set last, so that the first LateUpdate after loading refreshes costs and the menu.
        Pending = true;
        Logger.LogInfo("Forge of Idols loaded: protection conversion and idol tier upgrades.");
    }
    private ConfigEntry<int> Cost(string section, int value, string description)
    {
        // The range 1 to 10000 matches the cost bounds that Eligible enforces.
        ConfigEntry<int> entry = Config.Bind(section, "Input Idols", value, new ConfigDescription(description, new AcceptableValueRange<int>(1, 10000)));
        Sync.AddConfigEntry(entry);
        return entry;
    }
    private ConfigEntry<double> Chance(string section)
    {
        ConfigEntry<double> entry = Config.Bind(section, "Success Probability", 80.0, new ConfigDescription("Success chance (%). Zero disables attempts without cost. Failed attempts consume the input idols and produce nothing.", new AcceptableValueRange<double>(0, 100)));
        Sync.AddConfigEntry(entry);
        return entry;
    }
    private void Changed(object sender, SettingChangedEventArgs args) => QueueRefresh();
    private void OwnershipChanged(bool local) => QueueRefresh();
    private void QueueRefresh() => Pending = true;
    private void LateUpdate()
    {
        // The CONVERT caption is reapplied every frame while at the forge.
        if (InventoryGui.instance != null) ForgeTabs.RefreshCaption(InventoryGui.instance);
        // A refresh waits while a server update is being applied, so that costs are read only
        // after all values have arrived.
        if (!Pending || ConditionalConfigSync.ConditionalConfigSync.ProcessingServerUpdate) return;
        Pending = false;
        Catalog.UpdateCosts();
        if (InventoryGui.instance != null && Crafting.AtForge(Player.m_localPlayer)) Menu.Refresh(InventoryGui.instance);
    }
    private void OnDestroy()
    {
        Config.SettingChanged -= Changed;
        if (Sync != null)
        {
            Sync.InitialSyncCompleted -= QueueRefresh;
            Sync.ServerConnectionReset -= QueueRefresh;
            Sync.SourceOfTruthChanged -= OwnershipChanged;
        }
        // Patches are removed first, then the tabs are restored, the idol selection is cleared
        // before the recipes it points to are destroyed, and the panel is redrawn without idol
        // rows.
        harmony?.UnpatchSelf();
        ForgeTabs.Clear();
        if (InventoryGui.instance != null) Menu.ClearIdolSelection(InventoryGui.instance);
        Catalog.Clear();
        if (InventoryGui.instance != null && Crafting.AtForge(Player.m_localPlayer)) Menu.Refresh(InventoryGui.instance);
        LogAttempt = null;
    }
}
