/*
 * Checks that the plugin loaded cleanly in the shared game world. Its config file must hold the
 * synced lock and axe-combo entries with their descriptions and defaults, and the server sync
 * object must treat the combo entry as synced and the lock entry as its locking entry. The
 * Pickable hover text must be patched, and the item registry and start log must show a clean load.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        private readonly World _world;

        public LoadTests(World world) => _world = world;

        [Fact]
        public void Awake_binds_and_saves_the_synced_config_patches_the_game_and_registers_the_items()
        {
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "Lorlevex.ToolOfTheTrade.cfg"));
            Assert.Contains("Whether to enable or disable if the configuration is locked in which only server admins can change [Synced with Server]", cfg);
            Assert.Contains("01 - Lock Configuration = True", cfg);
            Assert.Contains("automatic chopping repeats the first axe attack. [Synced with Server]", cfg);
            Assert.Contains("01 - Enable Axe Combo = False", cfg);

            // The sync object is read by reflection from a static field, so renaming that field
            // breaks this test before any assertion runs.
            var sync = (ServerSync.ConfigSync)AccessTools.Field(typeof(BeastRunesPlugin), "ConfigSync").GetValue(null);
            Assert.Contains(sync.Entries, e => e.BaseConfig.Definition.Key == "01 - Enable Axe Combo" && e.SynchronizedConfig);
            Assert.Equal("01 - Lock Configuration", sync.LockingEntry.BaseConfig.Definition.Key);

            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Pickable) && m.Name == "GetHoverText");
            var bush = World.Prefab("RaspberryBush").AddComponent<Pickable>();
            bush.m_itemPrefab = World.Prefab("Raspberry", typeof(ItemDrop));
            // The prompt must show up in real hover output, which proves the patch runs and is not
            // merely registered.
            Assert.EndsWith("Need a knife", bush.GetHoverText());

            Assert.NotNull(Registration.Item.Golden_Hammer_Selririo);
            Assert.Contains(_world.StartLog, l => l.Contains("ToolOfTheTrade 1.0.2 loaded successfully."));
            Assert.Contains(_world.StartLog, l => l.Contains("Using AssetBundle: beastrunes"));
            // Any start-log line that begins as an error or an exception fails the load.
            Assert.DoesNotContain(_world.StartLog, l => l.StartsWith("[Error") || l.StartsWith("Exception"));
        }
    }
}
