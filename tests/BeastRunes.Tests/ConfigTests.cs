/*
 * Exercises the plugin's configuration from outside: editing the .cfg file on disk and waiting for
 * the reload, destroying the plugin to see it save and unpatch, the KeyboardShortcut down and held
 * rules, and the LocalConfig and SyncConfig helpers. The tests share the real config file, the
 * plugin in BeastRunesPlugin.context and private static fields read by reflection, so each puts
 * them back in a finally block. Reload timing is measured with DateTime.Now, so the waits step
 * frames while real time passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BeastRunes.Patches;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BeastRunes.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, which these tests need because
    /// they all touch the same config file and plugin state.
    /// </summary>
    [Collection("Game")]
    public class ConfigTests
    {
        private readonly World _world;

        public ConfigTests(World world) => _world = world;

        /// <summary>
        /// The file name uses the same id that the destroy test looks for among the owners of
        /// Harmony patches.
        /// </summary>
        private static string Cfg => Path.Combine(BepInEx.Paths.ConfigPath, "Lorlevex.ToolOfTheTrade.cfg");

        private static ConfigEntry<bool> MiningEntry =>
            (ConfigEntry<bool>)AccessTools.Field(typeof(MinePickingSystem), "_enableAutoMining").GetValue(null);

        /// <summary>
        /// Time of the last reload, kept on the current plugin instance; the reload test measures
        /// all its waits from it.
        /// </summary>
        private static DateTime LastReload =>
            (DateTime)AccessTools.Field(typeof(BeastRunesPlugin), "_lastConfigReloadTime").GetValue(BeastRunesPlugin.context);

        private static int Count(string text)
        {
            lock (World.Log) return World.Log.Count(l => l.Contains(text));
        }

        /// <summary>Runs frames, so the watcher's queued events are handled, until the condition holds or time runs out.</summary>
        private static bool Until(Func<bool> done, double seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                World.Frame();
                // The sleep lets wall-clock time pass, since LastReload is compared with
                // DateTime.Now rather than with game time.
                Thread.Sleep(20);
            }
            return true;
        }

        private static void Edit(string from, string to) => File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace(from, to));

        [Fact]
        public void An_edit_on_disk_is_in_force_after_the_debounce_an_early_one_is_dropped_and_a_missing_file_is_skipped()
        {
            var rock = World.Prefab("rock_small", typeof(MineRock), typeof(Collider));
            rock.transform.position = new Vector3(1f, 0f, 0f);
            ZNetScene before = ZNetScene.instance;
            // The ZNetScene woken here lists the rock prefab; ZNetScene.instance is set back right
            // after, so later code keeps the earlier scene while this one lives until the finally
            // block.
            ZNetScene scene = World.Wake<ZNetScene>(s => s.m_prefabs.Add(rock));
            ZNetScene.instance = before;
            _world.Give("PickaxeAntler", Skills.SkillType.Pickaxes, new HitData.DamageTypes { m_pickaxe = 10f });
            // No such component was added to the rock above; it is present only after the
            // ZNetScene wake that lists the rock.
            var point = rock.GetComponent<MinePickingInteractionPoint>();
            try
            {
                Assert.EndsWith("Start mining", point.GetHoverText());
                // Waits until more than 1.1 s have passed since the last reload, so the next edit
                // falls outside the window in which an edit is dropped (the check below shows one
                // at 0.5 s is).
                Assert.True(Until(() => DateTime.Now > LastReload.AddSeconds(1.1), 10));

                Edit("Enable Auto Mining = True", "Enable Auto Mining = False");
                Assert.True(Until(() => !MinePickingSystem.AutoMiningEnabled));
                // With auto mining off, the interaction point shows no hover text at all.
                Assert.Equal("", point.GetHoverText());

                // Half a second after that reload, the next edit is dropped.
                Until(() => DateTime.Now > LastReload.AddSeconds(0.5));
                Edit("Enable Auto Mining = False", "Enable Auto Mining = True");
                // At 0.9 s after the reload the value is still False, so the True written at 0.5 s
                // did not take effect.
                Until(() => DateTime.Now > LastReload.AddSeconds(0.9));
                Assert.False(MinePickingSystem.AutoMiningEnabled);
                Assert.Equal("", point.GetHoverText());

                // Renamed away: skipped with a warning; back in place at once: reloaded, as a skip
                // does not restart the debounce.
                Assert.True(Until(() => DateTime.Now > LastReload.AddSeconds(1.1)));
                // World.Log keeps lines from earlier tests, so the count is taken before the
                // rename and compared afterwards.
                int skipped = Count("Config file does not exist. Skipping reload.");
                File.Move(Cfg, Cfg + ".away");
                Assert.True(Until(() => Count("Config file does not exist. Skipping reload.") > skipped));
                Assert.False(MinePickingSystem.AutoMiningEnabled);
                File.Move(Cfg + ".away", Cfg);
                Assert.True(Until(() => MinePickingSystem.AutoMiningEnabled));
                Assert.EndsWith("Start mining", point.GetHoverText());
            }
            finally
            {
                // Puts the file back if an assertion failed while it was renamed away.
                if (!File.Exists(Cfg) && File.Exists(Cfg + ".away")) File.Move(Cfg + ".away", Cfg);
                // Turns auto mining back on and saves, so the file on disk and the entry agree
                // again for later tests.
                MiningEntry.Value = true;
                BeastRunesPlugin.context.Config.Save();
                UnityEngine.Object.Destroy(scene.gameObject);
                UnityEngine.Object.Destroy(rock);
                _world.ResetPlayer();
            }
        }

        [Fact]
        public void Destroying_the_plugin_saves_the_file_and_unpatches_the_game()
        {
            var bush = World.Prefab("RaspberryBush").AddComponent<Pickable>();
            bush.m_itemPrefab = World.Prefab("Raspberry", typeof(ItemDrop));
            Assert.EndsWith("Need a knife", bush.GetHoverText());
            // Deleting the file first means the assertion below can only pass if destroying the
            // plugin's GameObject writes the file again.
            File.Delete(Cfg);
            try
            {
                UnityEngine.Object.Destroy(BeastRunesPlugin.context.gameObject);
                Assert.Contains("01 - Enable Axe Combo = False", File.ReadAllText(Cfg));
                // Without the patches the bush shows the game's own pickup prompt.
                Assert.EndsWith("] $inventory_pickup", bush.GetHoverText());
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("Lorlevex.ToolOfTheTrade"));
            }
            finally
            {
                // A new plugin on a fresh object, so later tests run against a live, patched
                // plugin again; the assertion after this block checks that the patches are back.
                new GameObject("BepInEx_Manager").AddComponent<BeastRunesPlugin>();
                AccessTools.Field(typeof(MinePickingSystem), "_enableAutoMining").SetValue(null, null);
                AccessTools.Field(typeof(MinePickingSystem), "_minePickingMaximumDistance").SetValue(null, null);
            }
            Assert.EndsWith("Need a knife", bush.GetHoverText());
            UnityEngine.Object.Destroy(bush.m_itemPrefab);
            UnityEngine.Object.Destroy(bush.gameObject);
        }

        [Fact]
        public void A_shortcut_is_down_in_its_first_frame_held_while_pressed_and_needs_its_key_and_every_modifier()
        {
            var plain = new KeyboardShortcut(KeyCode.K);
            var shifted = new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift);
            var both = new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift, KeyCode.LeftControl);
            // A shortcut whose main key is None is never down or held, even with None and its
            // modifier pressed.
            var none = new KeyboardShortcut(KeyCode.None, KeyCode.LeftShift);
            try
            {
                EngineDriver.Press(KeyCode.LeftShift);
                EngineDriver.Press(KeyCode.None);
                World.Frame();
                // Shift alone is not enough: the main key K is still up.
                Assert.False(shifted.IsKeyDown() || shifted.IsKeyHeld());
                EngineDriver.Press(KeyCode.K);
                World.Frame();
                // Holding Shift does not stop the plain K shortcut, which has no modifiers, from
                // being down.
                Assert.True(plain.IsKeyDown() && shifted.IsKeyDown() && shifted.IsKeyHeld());
                Assert.False(both.IsKeyDown() || both.IsKeyHeld() || none.IsKeyDown() || none.IsKeyHeld());
                World.Frame();
                // One frame later the keys are still pressed: down is over, held goes on.
                Assert.False(shifted.IsKeyDown());
                Assert.True(shifted.IsKeyHeld());
                EngineDriver.Release(KeyCode.LeftShift);
                World.Frame();
                Assert.False(shifted.IsKeyHeld());
                // Releasing the modifier ends only the shortcut that needs it.
                Assert.True(plain.IsKeyHeld());
            }
            finally
            {
                foreach (KeyCode key in new[] { KeyCode.K, KeyCode.LeftShift, KeyCode.None }) EngineDriver.Release(key);
                World.Frame();
            }
        }

        [Fact]
        public void Local_entries_keep_their_description_synced_ones_are_marked_and_none_bind_before_awake()
        {
            var local = Registration.Config.LocalConfig("99 - Tests", "Local", 3, "A local entry.");
            var described = Registration.Config.LocalConfig("99 - Tests", "Described", 1.5f, new ConfigDescription("A described entry."));
            var synced = Registration.Config.SyncConfig("99 - Tests", "Synced", true, "A synced entry.");
            Assert.Equal("A local entry.", local.Description.Description);
            Assert.Equal("A described entry.", described.Description.Description);
            // Synced entries get " [Synced with Server]" appended to their description, while
            // local ones keep theirs unchanged.
            Assert.Equal("A synced entry. [Synced with Server]", synced.Description.Description);
            Assert.Same(BeastRunesPlugin.context.Config, local.ConfigFile);
            // The new entry is already in the file on disk right after SyncConfig.
            Assert.Contains("Synced = True", File.ReadAllText(Cfg));

            BeastRunesPlugin plugin = BeastRunesPlugin.context;
            // With no plugin instance, every helper returns null instead of binding an entry.
            BeastRunesPlugin.context = null;
            try
            {
                Assert.Null(Registration.Config.LocalConfig("99 - Tests", "Late", 1, "x"));
                Assert.Null(Registration.Config.LocalConfig("99 - Tests", "Late", 1, new ConfigDescription("x")));
                Assert.Null(Registration.Config.SyncConfig("99 - Tests", "Late", 1, "x"));
            }
            finally
            {
                BeastRunesPlugin.context = plugin;
            }
        }
    }
}
