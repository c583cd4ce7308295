/*
 * Tests automatic chopping against one standing tree and one felled log, set up fresh for each
 * test. The constructor makes both prefabs and sets the log as the tree's log prefab. It then
 * wakes a throwaway ZNetScene so the plugin installs interaction points on them, and restores the
 * previous scene. Tests hover a target and tap E, step frames, then check hover text, the system's
 * Active flag, the held weapon, the drawn health-ring texture and counts in the shared log.
 * Dispose cancels the hack, clears the stored previous equipment through a private static method,
 * and resets the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeastRunes.Patches;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class TreeHackingTests : IDisposable
    {
        private readonly World _world;
        private readonly GameObject _tree, _log;
        private Player P => _world.Player;

        /// <summary>A tree east of the player and a felled log south of it, both in reach, woken into a new ZNetScene.</summary>
        public TreeHackingTests(World world)
        {
            _world = world;
            // The player stands at the origin, so the tree is 1.2 along +x and the log 1.2 along
            // -z, both in reach.
            _tree = Make("TestTree", new Vector3(1.2f, 0f, 0f));
            _log = Make("TestLog", new Vector3(0f, 0f, -1.2f));
            _tree.AddComponent<TreeBase>().m_logPrefab = _log;
            _log.AddComponent<TreeLog>();
            // The woken scene takes over the singleton. The old scene is put back and the new
            // one's object destroyed, leaving only what was installed on the prefabs.
            ZNetScene before = ZNetScene.instance;
            var scene = World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(new[] { _tree, _log }));
            ZNetScene.instance = before;
            Object.Destroy(scene.gameObject);
        }

        public void Dispose()
        {
            TreeHackingSystem.Cancel(false);
            // The stored previous weapon is static state, so it is cleared here to keep it from
            // carrying into the next test.
            AccessTools.Method(typeof(TreeHackingSystem), "ClearOriginalEquipment").Invoke(null, null);
            Object.Destroy(_tree);
            Object.Destroy(_log);
            P.SetLookDir(new Vector3(0f, 0f, 1f));
            _world.ResetPlayer();
        }

        private static GameObject Make(string name, Vector3 at)
        {
            GameObject go = World.Prefab(name, typeof(ZNetView), typeof(Collider));
            go.transform.position = at;
            return go;
        }

        /// <summary>
        /// Hover and interaction go through the interaction point on the object itself.
        /// </summary>
        private static Hoverable Hover(GameObject go) => go.GetComponent<TreeHackingInteractionPoint>();
        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        private ItemDrop.ItemData Axe(string name, float chop) => _world.Give(name, Skills.SkillType.Axes, new HitData.DamageTypes { m_chop = chop });
        private ItemDrop.ItemData Weapon(string name) => _world.Give(name, Skills.SkillType.Clubs, new HitData.DamageTypes { m_blunt = 10f });

        private static int Count(string text)
        {
            // Reads World.Log under its lock, like every other read of it.
            lock (World.Log) return World.Log.Count(l => l.Contains(text));
        }

        /// <summary>
        /// Pixels of the one health-ring texture drawn this frame. Single throws if it is missing
        /// or drawn twice.
        /// </summary>
        private static Color32[] Ring() =>
            GUI.Drawn.OfType<Texture2D>().Single(t => t.name == "BeastRunes_TreeHealthSmoothArc").GetPixels32();

        [Fact]
        public void Use_near_a_tree_equips_the_best_axe_faces_it_and_swings_under_its_health_ring_until_Use_again()
        {
            Assert.True(World.Logged("TreeHacking installed on 2 tree and log prefab(s)."));
            Assert.Equal("Tree", Hover(_tree).GetHoverName());
            Assert.Equal("Felled log", Hover(_log).GetHoverName());
            Assert.Equal("[<color=yellow><b>E</b></color>] Need an axe", Hover(_tree).GetHoverText());
            ItemDrop.ItemData club = Weapon("TestClub");
            P.EquipItem(club);
            Axe("TestAxeWeak", 10f);
            ItemDrop.ItemData best = Axe("TestAxeBest", 30f);
            // The weak axe has 10 and two axes tie at 30. The one given first is chosen, so a tie
            // keeps the earlier axe.
            Axe("TestAxeTie", 30f);
            Assert.EndsWith("] Start hacking", Hover(_log).GetHoverText());

            P.m_hovering = _tree;
            World.Tap(KeyCode.E);
            Assert.Same(best, P.GetCurrentWeapon());
            // Facing the tree at +1.2 x turns the player's forward to (1, 0, 0).
            Assert.Equal(1f, P.transform.forward.x, 3);
            Assert.EndsWith("] Stop hacking", Hover(_tree).GetHoverText());
            // Only the target shows Stop; the log still offers Start.
            Assert.EndsWith("] Start hacking", Hover(_log).GetHoverText());
            // Rows are 160 pixels wide, so index 13 * 160 + 80 is column 80 of row 13.
            Assert.True(Ring()[13 * 160 + 80].a > 0); // bottom of the ring: full health

            var swings = new HashSet<Attack>();
            for (int i = 0; i < 40; i++)
            {
                World.Frame();
                swings.Add(P.GetCurrentAttack());
            }
            // Forty frames yield four or five distinct Attack objects, and every one comes from
            // the chosen axe.
            Assert.InRange(swings.Count, 4, 5);
            Assert.All(swings, a => Assert.Same(best, a.m_weapon));

            // A new synced health redraws the ring on the next frame. Row 80, column 13 stays
            // drawn while the bottom pixel is cleared.
            Zdo(_tree).Set(ZDOVars.s_health, 30f);
            World.Frame();
            Color32[] ring = Ring();
            Assert.True(ring[80 * 160 + 13].a > 0); // far left: a quarter
            Assert.Equal(0, ring[13 * 160 + 80].a); // bottom: a half

            // The second E ends the hack: no ring is drawn, the tree offers Start again, and the
            // club returns within 2 s.
            World.Tap(KeyCode.E);
            Assert.DoesNotContain(GUI.Drawn, t => t.name == "BeastRunes_TreeHealthSmoothArc");
            Assert.EndsWith("] Start hacking", Hover(_tree).GetHoverText());
            World.Frames(2f);
            Assert.Same(club, P.GetCurrentWeapon());

            // At (-1, 0, 0) the tree is 2.2 away and out of reach, so its name and text are empty.
            P.transform.position = new Vector3(-1f, 0f, 0f);
            Assert.Equal("", Hover(_tree).GetHoverName());
            Assert.Equal("", Hover(_tree).GetHoverText());
        }

        [Fact]
        public void Use_again_attack_move_input_leaving_reach_or_a_weapon_switch_stop_the_hack()
        {
            ItemDrop.ItemData club = Weapon("TestClub"), sword = Weapon("TestSword");
            Axe("TestAxe", 20f);
            P.EquipItem(club);
            // Each entry holds a stop action, an undo that puts the player back, and the weapon
            // expected 2.1 s later. A switch keeps the sword instead of restoring the club.
            var stops = new (string, Action, Action, ItemDrop.ItemData)[]
            {
                ("Use", () => { P.m_hovering = null; World.Tap(KeyCode.E); }, () => { }, club),
                ("attack", () => World.Tap(KeyCode.Mouse0), () => { }, club),
                ("move", () => { P.SetMoveDir(new Vector3(0f, 0f, 1f)); World.Frame(); }, () => P.SetMoveDir(Vector3.zero), club),
                ("reach", () => { P.transform.position = new Vector3(0f, 0f, 1f); World.Frame(); }, () => P.transform.position = Vector3.zero, club),
                ("switch", () => { P.EquipItem(sword); World.Frame(); }, () => { }, sword),
            };
            foreach ((string name, Action stop, Action undo, ItemDrop.ItemData after) in stops)
            {
                // The stops are checked with the log as the target.
                P.m_hovering = _log;
                World.Tap(KeyCode.E);
                Assert.True(TreeHackingSystem.Active, name);
                stop();
                Assert.False(TreeHackingSystem.Active, name);
                undo();
                World.Frames(2.1f);
                Assert.Same(after, P.GetCurrentWeapon());
            }
        }

        [Fact]
        public void The_previous_weapon_returns_from_0_2_s_after_the_stop_or_is_given_up_at_2_s()
        {
            var point = (Interactable)Hover(_tree);
            ItemDrop.ItemData club = Weapon("TestClub"), axe = Axe("TestAxe", 20f);
            // Calling Interact on the point toggles the hack: the first call starts it with the
            // axe and the second stops it.
            void StartAndStop()
            {
                point.Interact(P, false, false);
                Assert.True(TreeHackingSystem.Active);
                Assert.Same(axe, P.GetCurrentWeapon());
                point.Interact(P, false, false);
                Assert.False(TreeHackingSystem.Active);
            }

            P.EquipItem(club);
            StartAndStop();
            // The axe is still held at 0.15 s after the stop and the club is back by 0.25 s, so
            // the swap happens in between.
            World.Frame(0.15f);
            Assert.Same(axe, P.GetCurrentWeapon());
            World.Frame(0.1f);
            Assert.Same(club, P.GetCurrentWeapon());

            // Empty hands before: the axe is put away. The axe in hand before: it stays.
            P.UnequipItem(club);
            StartAndStop();
            World.Frame(0.25f);
            Assert.Null(P.GetCurrentWeapon());
            P.EquipItem(axe);
            StartAndStop();
            World.Frame(2.1f);
            Assert.Same(axe, P.GetCurrentWeapon());

            // The old weapon is gone: retried until 2 s, then given up once.
            const string giveUp = "Could not restore the previous weapon after automatic chopping.";
            int warned = Count(giveUp);
            P.EquipItem(club);
            StartAndStop();
            // With the club removed there is nothing to restore. Retries stay silent through 1.9 s
            // and one warning appears by 2.05 s. Giving the club back afterwards restores nothing
            // and logs nothing more.
            P.GetInventory().RemoveItem(club);
            World.Frame(1f);
            World.Frame(0.9f);
            Assert.Equal(warned, Count(giveUp));
            World.Frame(0.15f);
            Assert.Equal(warned + 1, Count(giveUp));
            P.GetInventory().AddItem(club);
            World.Frames(0.5f);
            Assert.Null(P.GetCurrentWeapon());
            Assert.Equal(warned + 1, Count(giveUp));
        }

        [Fact]
        public void The_health_fraction_is_the_synced_health_over_the_target_maximum_and_a_lost_tree_ends_the_hack()
        {
            TreeHackingInteraction tree = _tree.GetComponent<TreeHackingInteraction>(), log = _log.GetComponent<TreeHackingInteraction>();
            // The fraction is synced health over the component's maximum, capped at 1. Here 50 /
            // 200 = 0.25, and 300 / 200 is capped to 1.
            _tree.GetComponent<TreeBase>().m_health = 200f;
            Assert.Equal(1f, tree.GetHealthFraction());
            Zdo(_tree).Set(ZDOVars.s_health, 50f);
            Assert.Equal(0.25f, tree.GetHealthFraction());
            Zdo(_tree).Set(ZDOVars.s_health, 300f);
            Assert.Equal(1f, tree.GetHealthFraction());
            Zdo(_log).Set(ZDOVars.s_health, 15f);
            // The log's health of 15 gives 0.25 against its own maximum. With a zero maximum, the
            // fraction equals the raw 0.5.
            Assert.Equal(0.25f, log.GetHealthFraction());
            _log.GetComponent<TreeLog>().m_health = 0f;
            Zdo(_log).Set(ZDOVars.s_health, 0.5f);
            Assert.Equal(0.5f, log.GetHealthFraction());

            Axe("TestAxe", 20f);
            P.m_hovering = _tree;
            World.Tap(KeyCode.E);
            Assert.True(TreeHackingSystem.Active);
            // Resetting the tree's ZDO ends the hack on the next frame. Afterwards the fraction
            // reads 1 and the hover name is empty.
            _tree.GetComponent<ZNetView>().ResetZDO();
            World.Frame();
            Assert.False(TreeHackingSystem.Active);
            Assert.Equal(1f, tree.GetHealthFraction());
            Assert.Equal("", Hover(_tree).GetHoverName());
        }

        [Fact]
        public void Axe_combo_off_repeats_the_first_attack_on_lets_the_chain_go_on_and_hand_swings_always_chain()
        {
            var combo = Registration.Config.EnableAxeCombo;
            bool was = combo.Value;
            ItemDrop.ItemData axe = Axe("TestAxe", 20f);
            // Three chain levels let the combo setting be seen. The entry's old value is put back
            // in finally.
            axe.m_shared.m_attack.m_attackChainLevels = 3;
            try
            {
                foreach (bool on in new[] { false, true })
                {
                    combo.Value = on;
                    P.m_hovering = _tree;
                    World.Tap(KeyCode.E);
                    var levels = new List<int> { P.GetCurrentAttack().m_currentAttackChainLevel };
                    Attack last = P.GetCurrentAttack();
                    // Records the chain level of each new Attack object until four are seen or 60
                    // frames pass. The loop steps one frame after each check.
                    for (int i = 0; i < 60 && levels.Count < 4; i++, World.Frame())
                        if (P.GetCurrentAttack() != last)
                            levels.Add((last = P.GetCurrentAttack()).m_currentAttackChainLevel);
                    // With combo off every automatic swing repeats level 0. With combo on the
                    // swings go 0, 1, 2 and wrap back to 0.
                    Assert.Equal(on ? new[] { 0, 1, 2, 0 } : new[] { 0, 0, 0, 0 }, levels);
                    World.Tap(KeyCode.E);
                    World.Frames(1.5f);
                }

                combo.Value = false;
                P.EquipItem(axe);
                // Even with combo off, a manual second attack 0.6 s after the first reaches level
                // 1.
                P.StartAttack(null, false);
                World.Frame(0.6f);
                P.StartAttack(null, false);
                Assert.Equal(1, P.GetCurrentAttack().m_currentAttackChainLevel);
            }
            finally
            {
                combo.Value = was;
            }
        }
    }
}
