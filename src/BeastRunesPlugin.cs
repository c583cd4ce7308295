/*
 * Boots the mod under BepInEx. Awake binds the server-lock setting and the rest of the
 * configuration, applies every Harmony patch in the assembly, starts a watcher on the config file
 * and registers the items, then writes the config once. Settings made through config<T> are tagged
 * as synced or not and registered with the shared ConfigSync instance, whose lock entry decides
 * whether only admins may change them. The watcher reloads the file on edits, at most once per
 * second, and OnDestroy saves, disposes the watcher and removes the patches. GetAssetBundle caches
 * bundles by name, looking first among Unity's loaded bundles and then in the assembly's embedded
 * resources.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace BeastRunes
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class BeastRunesPlugin : BaseUnityPlugin
    {
        internal const string ModName = "ToolOfTheTrade";
        internal const string ModVersion = "1.0.2";
        internal const string Author = "Lorlevex";
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// Harmony instance keyed by the GUID; PatchAll in Awake and UnpatchSelf in OnDestroy both
        /// go through it, so only this mod's patches are removed.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);

        /// <summary>
        /// Set at the start of Awake; the Registration.Config helpers return null while it is still
        /// unset.
        /// </summary>
        internal static BeastRunesPlugin context;
        public static readonly BepInEx.Logging.ManualLogSource BeastRunesLogger = Logger.CreateLogSource(ModName);

        // AssetBundle filename
        public const string bundleName = "beastrunes";
        /// <summary>
        /// Maps a requested bundle name to its loaded bundle so later calls skip the scan and the
        /// resource load; failed loads are never stored, so a later call retries them.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> _assetBundleCache = new Dictionary<string, AssetBundle>();

        private static readonly string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Full path checked before each reload; it names the same file the watcher filters on.
        /// </summary>
        private static readonly string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

        /// <summary>
        /// Shaped like the per-setting hints the Configuration Manager plugin reads by field name
        /// from a setting's tags.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            public int? Order;
            public bool? Browsable;
            public string Category;
            public Action<ConfigEntryBase> CustomDrawer;
        }

        /// <summary>
        /// Validator for KeyboardShortcut settings that accepts any value and returns it unchanged;
        /// its only effect is adding the supported key codes to the setting's description in the
        /// config file.
        /// </summary>
        class AcceptableShortcuts : AcceptableValueBase
        {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join(", ", UnityInput.Current.SupportedKeyCodes);
        }

        private static ConfigEntry<bool> _serverConfigLocked;
        /// <summary>
        /// The minimum required version equals the current one, so no lower version passes
        /// ServerSync's check, and ModRequired false lets peers without the mod connect.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = false };

        /// <summary>
        /// Text appended to the connect-failure message; RpcHandlers fills it on a version
        /// mismatch, and it stays empty otherwise.
        /// </summary>
        internal static string ConnectionError = "";

        public void Awake()
        {
            // Auto-save is off while settings are bound so each Bind does not rewrite the file;
            // the single Save further down writes them all.
            var configSaveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;

            // Must come before the registration calls below, since the Registration.Config helpers
            // return null while context is unset.
            context = this;
            _serverConfigLocked = config("01 - ServerSync", "01 - Lock Configuration", true, "Whether to enable or disable if the configuration is locked in which only server admins can change", true);
            // Tells ServerSync which setting decides whether synced values are locked to server
            // admins; its default here is true.
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            // Register all configs (Axe Combo)
            Registration.Config.RegisterAllConfigs(Config, ModGUID);

            // Patch
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Watches only ConfigFileName in the BepInEx config folder; ReadConfigValues handles
            // the events.
            SetupWatcher();

            Registration.Item.RegisterAll(bundleName);

            // Writes every default bound above in one pass; the flag is restored only if it was
            // on, since it was already set to false.
            Config.Save();
            if (configSaveOnSet)
                Config.SaveOnConfigSet = configSaveOnSet;

            BeastRunesLogger.LogInfo($"{ModName} {ModVersion} loaded successfully.");
            BeastRunesLogger.LogInfo($"Using AssetBundle: {bundleName}");
        }

        private void OnDestroy()
        {
            // Saves without reloading so current in-memory values reach disk, then stops file
            // events before the patches are removed.
            SaveWithRespectToConfigSet(false);
            _watcher?.Dispose();
            _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Returns null for an empty name, when neither a loaded bundle nor an embedded resource
        /// matches, or when loading fails or throws; each failure is logged.
        /// </summary>
        public static AssetBundle GetAssetBundle(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                BeastRunesLogger.LogWarning("Attempted to load an AssetBundle with an empty name.");
                return null;
            }

            if (_assetBundleCache.TryGetValue(filename, out var cached)) return cached;

            // Try reuse currently loaded bundles
            var found = Resources.FindObjectsOfTypeAll<AssetBundle>().FirstOrDefault(a => a.name == filename);
            // A bundle Unity already holds, matched by exact name, is reused rather than loaded a
            // second time.
            if (found != null)
            {
                _assetBundleCache[filename] = found;
                return found;
            }

            // Load embedded resource from this assembly
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // The first resource whose name ends with the filename, ignoring case, wins: with
                // filename beastrunes, a resource named BeastRunes.beastrunes matches, as would
                // any other name with that ending.
                string resourceName = asm.GetManifestResourceNames()
                    .FirstOrDefault(str => str.EndsWith(filename, System.StringComparison.OrdinalIgnoreCase));

                if (resourceName == null)
                {
                    BeastRunesLogger.LogError($"Could not find embedded AssetBundle resource ending with '{filename}'.");
                    return null;
                }

                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        BeastRunesLogger.LogError($"Could not open AssetBundle resource '{resourceName}'.");
                        return null;
                    }

                    var bundle = AssetBundle.LoadFromStream(stream);
                    if (bundle == null)
                    {
                        BeastRunesLogger.LogError($"AssetBundle.LoadFromStream failed for '{filename}'.");
                        return null;
                    }

                    // Cached under the requested name, not the resource name, so the next call
                    // with the same name returns at the cache lookup.
                    _assetBundleCache[filename] = bundle;
                    BeastRunesLogger.LogInfo($"Loaded AssetBundle '{filename}' from '{resourceName}'.");
                    return bundle;
                }
            }
            catch (System.Exception e)
            {
                BeastRunesLogger.LogError($"Failed loading AssetBundle '{filename}': {e}");
                return null;
            }
        }

        private void SetupWatcher()
        {
            _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
            _watcher.Changed += ReadConfigValues;
            _watcher.Created += ReadConfigValues;
            _watcher.Renamed += ReadConfigValues;
            _watcher.IncludeSubdirectories = true;
            // Event handlers are marshalled through BepInEx's synchronizing object rather than
            // running on the watcher's own thread.
            _watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Changed, Created and Renamed are handled alike; one save can raise several events, and
        /// the tick check lets only the first within a second through.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            DateTime now = DateTime.Now;
            long ticksSinceLast = now.Ticks - _lastConfigReloadTime.Ticks;
            // RELOAD_DELAY is one second in ticks (10,000,000); an event 0.3 s (3,000,000 ticks)
            // after the last reload returns here and does nothing.
            if (ticksSinceLast < RELOAD_DELAY)
            {
                return;
            }
            lock (_reloadLock)
            {
                // A missing file returns before the timestamp is updated, so the next event is
                // still measured from the previous reload.
                if (!File.Exists(ConfigFileFullPath))
                {
                    BeastRunesLogger.LogWarning("Config file does not exist. Skipping reload.");
                    return;
                }
                try
                {
                    BeastRunesLogger.LogDebug("Reloading configuration...");
                    // Reload reads the edited file into the bound entries, then Save writes them
                    // back in BepInEx's own format.
                    SaveWithRespectToConfigSet(true);
                    BeastRunesLogger.LogInfo("Configuration reload complete.");
                }
                catch (Exception ex)
                {
                    BeastRunesLogger.LogError($"Error reloading configuration: {ex.Message}");
                }
            }
            // Set even when the reload threw, so a file that keeps failing is retried at most once
            // per second.
            _lastConfigReloadTime = now;
        }

        /// <summary>
        /// Auto-save is turned off around Reload so values read from the file do not each trigger a
        /// write; it is restored only when it was on.
        /// </summary>
        private void SaveWithRespectToConfigSet(bool reload = false)
        {
            var tempSetting = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            if (reload)
            {
                Config.Reload();
            }
            Config.Save();

            if (tempSetting)
                Config.SaveOnConfigSet = tempSetting;
        }

        #region ConfigFileHandling
        private const long RELOAD_DELAY = TimeSpan.TicksPerSecond;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Starts at construction, so events within the plugin's first second are ignored as well.
        /// </summary>
        private DateTime _lastConfigReloadTime = DateTime.Now;
        /// <summary>
        /// Serializes reloads when two events pass the time check together.
        /// </summary>
        private readonly object _reloadLock = new object();

        /// <summary>
        /// Binds a setting and registers it with ServerSync; the suffix shows in the file whether
        /// it follows the server. Example: description "Enable X" with synchronizedSetting true is
        /// stored as "Enable X [Synced with Server]".
        /// </summary>
        internal ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,
            bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription =
                new ConfigDescription(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            // Entries passed with false still go through ConfigSync but are flagged to keep their
            // local value.
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps a plain string in a ConfigDescription with no acceptable values or tags.
        /// </summary>
        internal ConfigEntry<T> config<T>(string group, string name, T value, string description,
            bool synchronizedSetting = true) =>
            config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        #endregion
    }

    public static class KeyboardExtensions
    {
        /// <summary>
        /// True only on the frame MainKey goes down while every listed modifier is held; keys
        /// outside the shortcut are not checked, and a MainKey of None never fires.
        /// </summary>
        public static bool IsKeyDown(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }

        /// <summary>
        /// Same test with GetKey, so it stays true on every frame the key and all modifiers are
        /// held.
        /// </summary>
        public static bool IsKeyHeld(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }
    }
}
