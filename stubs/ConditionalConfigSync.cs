// Stand-in for ConditionalConfigSync, which syncs a mod's settings from the server and cannot be had
// here; the host calls the members under "What the network delivers" where a server would.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync;

public enum ModRequirementMode { ClientsMustHaveMod }

public static class ConditionalConfigSync
{
    public static bool ProcessingServerUpdate { get; internal set; }
}

public sealed class ConfigSync
{
    // By name, as the library routes the server's messages to the mod they are for.
    private static readonly Dictionary<string, ConfigSync> configSyncs = [];
    private readonly List<ConfigEntryBase> entries = [];
    private readonly Dictionary<ConfigEntryBase, string> localValues = [];
    private readonly Dictionary<ConfigEntryBase, string> serverValues = [];
    public string DisplayName, CurrentVersion, MinimumRequiredVersion;
    public bool ModRequired, IsLocked, AllowClientConfigUpdatesWhenUnlocked;
    public ModRequirementMode ModRequirementMode;
    public bool InitialSyncDone { get; private set; }
    public event Action InitialSyncCompleted, ServerConnectionReset;
    public event Action<bool> SourceOfTruthChanged;
    public ConfigSync(string name) => configSyncs[name] = this;
    public void AddConfigEntry<T>(ConfigEntry<T> entry)
    {
        if (entries.Contains(entry)) return;
        entries.Add(entry);
        entry.ConfigFile.SettingChanged += (_, args) =>
        {
            // While locked, a local change is put back to the server's value.
            if (args.ChangedSetting == entry && IsLocked && !ConditionalConfigSync.ProcessingServerUpdate && serverValues.TryGetValue(entry, out string value))
                entry.SetSerializedValue(value);
        };
    }

    // What the network delivers.
    public static void Connect()
    {
        foreach (ConfigSync sync in configSyncs.Values) sync.SourceOfTruthChanged?.Invoke(false);
    }
    public static void ReceiveServerValue(string name, string section, string key, string value)
    {
        ConfigSync sync = configSyncs[name];
        ConfigEntryBase entry = sync.entries.Find(entry => entry.Definition == new ConfigDefinition(section, key)) ?? throw new KeyNotFoundException(section + " / " + key + " is not synced");
        sync.localValues.TryAdd(entry, entry.GetSerializedValue());
        ConditionalConfigSync.ProcessingServerUpdate = true;
        try
        {
            entry.SetSerializedValue(value);
            sync.serverValues[entry] = entry.GetSerializedValue();
        }
        finally
        {
            ConditionalConfigSync.ProcessingServerUpdate = false;
        }
        if (sync.InitialSyncDone) return;
        sync.InitialSyncDone = true;
        sync.InitialSyncCompleted?.Invoke();
    }
    public static void ResetConnection()
    {
        foreach (ConfigSync sync in configSyncs.Values)
        {
            sync.serverValues.Clear();
            foreach ((ConfigEntryBase entry, string value) in sync.localValues) entry.SetSerializedValue(value);
            sync.localValues.Clear();
            sync.InitialSyncDone = false;
            sync.ServerConnectionReset?.Invoke();
            sync.SourceOfTruthChanged?.Invoke(true);
        }
    }
}
