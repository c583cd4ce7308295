/*
 * Holds the mod's feature switches and helpers that bind settings either locally or through the
 * plugin's server-synced config<T>; RegisterAllConfigs, called from the plugin's Awake, binds the
 * axe combo switch.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BeastRunes.Registration
{
    public static class Config
    {
        public static ConfigEntry<bool> EnableAxeCombo;

        /// <summary>
        /// Binds straight to the plugin's ConfigFile without ServerSync, so the value stays per
        /// machine; returns null if called before context is set.
        /// </summary>
        public static ConfigEntry<T> LocalConfig<T>(string section, string key, T defaultValue, string description)
        {
            if (BeastRunesPlugin.context == null) return null;
            return BeastRunesPlugin.context.Config.Bind(section, key, defaultValue, description);
        }

        public static ConfigEntry<T> LocalConfig<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (BeastRunesPlugin.context == null || BeastRunesPlugin.context.Config == null) return null;
            return BeastRunesPlugin.context.Config.Bind(section, key, defaultValue, description);
        }

        public static ConfigEntry<T> SyncConfig<T>(string section, string key, T defaultValue, string description)
        {
            if (BeastRunesPlugin.context == null) return null;
            return BeastRunesPlugin.context.config(section, key, defaultValue, description);
        }
        public static void RegisterAllConfigs(ConfigFile config, string modGuid)
        {
            // Default false and bound through SyncConfig, so it is registered with ServerSync; the
            // numbered prefixes set the order of sections and keys in the file.
            EnableAxeCombo = SyncConfig("02 - Tree Chopping", "01 - Enable Axe Combo", false,
                                    "Enable the axe combo chain while automatically chopping trees and logs. When disabled, automatic chopping repeats the first axe attack.");
        }
    }
}
