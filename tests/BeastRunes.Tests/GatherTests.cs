/*
 * Drives the plugin's knife gathering through the player's Use key. Use on a raspberry bush starts
 * a timed session that equips the chosen knife, crouches and pins the player and draws a progress
 * ring; when the session finishes it picks the bush, costs the knife durability and gives back
 * what was held. Other tests cover what ends a session early and what refuses to start one, and
 * check that other pickables keep the game's behaviour. xUnit builds a new instance per test and
 * calls Dispose after it to cancel any session, release the keys and destroy the objects made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeastRunes.Patches;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class GatherTests : IDisposable
    {
        private readonly World _world;
        private readonly Player _p;
        private readonly List<GameObject> _made = new List<GameObject>();

        public GatherTests(World world)
        {
            _world = world;
            _p = world.Player;
        }

        public void Dispose()
        {
            GatherForagingSystem.Cancel(false);
            foreach (KeyCode k in new[] { KeyCode.E, KeyCode.Mouse0, KeyCode.Mouse1 }) EngineDriver.Release(k);
            foreach (GameObject go in _made) Object.Destroy(go);
            _world.ResetPlayer();
        }

        /// <summary>
        /// Hover text format: the item name, a newline, then the Use key E in yellow bold and the
        /// action.
        /// </summary>
        private static string Hover(string action) => "Raspberry\n[<color=yellow><b>E</b></color>] " + action;
        /// <summary>
        /// True while the ring texture is among what GUI drew.
        /// </summary>
        private static bool Ring => GUI.Drawn.Any(t => t != null && t.name == "BeastRunes_GatherProgressRing");

        /// <summary>
        /// Only some names get the knife prompt: the default RaspberryBush(Clone) and
        /// Pickable_Mushroom do, while Pickable_Flint keeps the vanilla one.
        /// </summary>
        private Pickable Bush(string name = "RaspberryBush(Clone)", float x = 1f)
        {
            var bush = World.Prefab(name).AddComponent<Pickable>();
            bush.m_itemPrefab = World.Prefab("Raspberry", typeof(ItemDrop));
            // The shared name is what Hover shows and what the inventory check looks for.
            bush.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "Raspberry";
            bush.transform.position = new Vector3(x, 0f, 0f);
            _made.Add(bush.gameObject);
            _made.Add(bush.m_itemPrefab);
            return bush;
        }

        private ItemDrop.ItemData Knife(string prefab, float slash = 5f, float drain = 0f)
        {
            var knife = _world.Give(prefab, Skills.SkillType.Knives, new HitData.DamageTypes { m_slash = slash });
            knife.m_shared.m_useDurability = true;
            knife.m_shared.m_useDurabilityDrain = drain;
            // Knives start at 50 durability; in these tests a knife with drain 0 loses 1 per
            // gather and one with drain 3 loses 3.
            knife.m_durability = 50f;
            return knife;
        }

        private ItemDrop.ItemData Sword()
        {
            var sword = _world.Give("SwordIron", Skills.SkillType.Swords);
            _p.EquipItem(sword);
            return sword;
        }

        /// <summary>Hovers the pickable and presses Use for one frame, as the game's player does.</summary>
        private void Use(Pickable target)
        {
            _p.m_hovering = target.gameObject;
            EngineDriver.Press(KeyCode.E);
            World.Frame();
            EngineDriver.Release(KeyCode.E);
        }

        /// <summary>Gathers and returns the seconds from the press to the pick, and whether the ring showed.</summary>
        private (float seconds, bool ring) Gather(Pickable target)
        {
            Use(target);
            // Time.time is game time, stepped 0.01 s per frame below, so the result is accurate to
            // about one frame.
            float start = Time.time;
            bool ring = Ring;
            while (!target.m_picked && Time.time - start < 3f) World.Frame(0.01f);
            // The session must have ended by the time the bush is picked or the 3 s cap is
            // reached.
            Assert.False(GatherForagingSystem.Active);
            return (Time.time - start, ring);
        }

        [Fact]
        public void Use_on_a_bush_gathers_with_the_best_knife_over_its_time_then_picks_it_and_gives_the_sword_back()
        {
            var sword = Sword();
            Knife("KnifeFlint", slash: 2f);
            var copper = Knife("KnifeCopper", slash: 6f);
            var bush = Bush(x: 2.4f);
            Assert.Equal(Hover("Gather"), bush.GetHoverText());

            _p.SetMoveDir(new Vector3(0f, 0f, 1f));
            Use(bush);
            Assert.True(GatherForagingSystem.Active);
            Assert.Same(copper, _p.GetCurrentWeapon());
            Assert.True(_p.IsCrouching());
            Assert.Equal(Vector3.zero, _p.GetMoveDir());
            Assert.True(Ring);
            Assert.Equal(Hover("Stop gathering"), bush.GetHoverText());

            // Moving the player during the session is undone on the next frame, which puts it back
            // at the origin.
            _p.transform.position = new Vector3(0.5f, 0f, 0.5f);
            // A single 1.1 s frame is not enough with the copper knife, but the 0.15 s frame after
            // it is, so the gather time lies between 1.1 and 1.25 s.
            World.Frame(1.1f);
            Assert.Equal(Vector3.zero, _p.transform.position);
            Assert.False(bush.m_picked);
            Assert.True(Ring);

            World.Frame(0.15f);
            Assert.True(bush.m_picked);
            Assert.Contains(_p.GetInventory().GetAllItems(), i => i.m_shared.m_name == "Raspberry");
            Assert.Equal(49f, copper.m_durability);
            Assert.Same(sword, _p.GetCurrentWeapon());
            Assert.False(_p.IsCrouching());
            Assert.False(GatherForagingSystem.Active);
            // The ring is still listed from the frame that finished the session and is gone after
            // one more frame.
            World.Frame();
            Assert.False(Ring);
        }

        [Fact]
        public void The_knife_in_hand_or_else_the_strongest_sets_the_time_and_what_was_held_comes_back()
        {
            // Empty hands: the strongest knife of the bag, an unlisted one, takes 1.5 s; hands end empty.
            var copper = Knife("KnifeCopper", slash: 5f, drain: 3f);
            var flint = Knife("KnifeFlint", slash: 9f);
            var (seconds, ring) = Gather(Bush());
            // The window allows for the 0.01 s frame steps. Flint has the higher slash yet takes
            // longer than copper below (1.5 s against about 1.2 s), so slash picks the knife but
            // does not set the time.
            Assert.InRange(seconds, 1.495f, 1.53f);
            Assert.True(ring);
            Assert.Null(_p.GetCurrentWeapon());
            Assert.Equal(49f, flint.m_durability);

            // A knife already in hand is used over a stronger one, and stays in hand.
            _p.EquipItem(copper);
            (seconds, ring) = Gather(Bush());
            Assert.InRange(seconds, 1.195f, 1.23f);
            Assert.Same(copper, _p.GetCurrentWeapon());
            Assert.Equal(47f, copper.m_durability);

            // Skoll and Hati: all but instant, no ring; the sword comes back.
            Knife("KnifeSkollAndHati", slash: 20f);
            var sword = Sword();
            (seconds, ring) = Gather(Bush("Pickable_Mushroom"));
            Assert.InRange(seconds, 0.005f, 0.03f);
            Assert.False(ring);
            Assert.Same(sword, _p.GetCurrentWeapon());
        }

        [Fact]
        public void Use_again_attacks_a_weapon_switch_or_losing_the_target_end_the_session_and_give_the_sword_back()
        {
            var sword = Sword();
            Knife("KnifeCopper");
            var club = _world.Give("Club", Skills.SkillType.Clubs);
            // Each action is tried on a new bush with the copper knife; Use followed by one more
            // frame makes sure the session is running before the action.
            var cancels = new (string what, Action<Pickable> act)[]
            {
                ("use again", b => World.Tap(KeyCode.E)),
                ("attack", b => World.Tap(KeyCode.Mouse0)),
                ("secondary attack", b => World.Tap(KeyCode.Mouse1)),
                ("weapon switch", b => _p.EquipItem(club)),
                ("target gone", b => Object.Destroy(b.gameObject)),
                ("out of reach", b => b.transform.position = new Vector3(2.5f, 0f, 0f)),
            };
            foreach (var (what, act) in cancels)
            {
                var bush = Bush();
                Use(bush);
                World.Frame();
                Assert.True(GatherForagingSystem.Active, what);
                act(bush);
                // Running 1.5 s of frames, longer than the copper knife needs, means an action
                // that failed to cancel would leave the bush picked.
                World.Frames(1.5f);
                Assert.False(GatherForagingSystem.Active, what);
                // The target-gone case destroys the bush, which then compares equal to null.
                Assert.False(bush != null && bush.m_picked, what);
                Assert.True(_p.GetCurrentWeapon() == sword, what);
                Assert.False(_p.IsCrouching(), what);
                Assert.False(Ring, what);
            }
        }

        [Fact]
        public void No_usable_knife_too_far_held_or_alternate_use_refuse_and_other_pickables_stay_vanilla()
        {
            var sword = Sword();
            // A knife at durability 0 does not count as usable.
            Knife("KnifeCopper").m_durability = 0f;
            var bush = Bush();
            var flint = Bush("Pickable_Flint");
            Assert.Equal(Hover("Need a knife"), bush.GetHoverText());
            // Pickable_Flint shows the game's untranslated pickup token: the plugin leaves its
            // text alone.
            Assert.Equal(Hover("$inventory_pickup"), flint.GetHoverText());

            Use(bush);
            Assert.Contains("You need a usable knife to gather this", MessageHud.instance.m_messages);
            Assert.False(GatherForagingSystem.Active);
            Assert.False(bush.m_picked);
            Assert.Same(sword, _p.GetCurrentWeapon());

            Knife("KnifeCopper");
            // At 2.45 from the player the bush is past reach, while the first test gathers at 2.4.
            Use(Bush(x: 2.45f));
            Assert.Contains("Move closer to gather", MessageHud.instance.m_messages);
            Assert.False(GatherForagingSystem.Active);

            // Held use and alternate use, set by the second and third arguments, both return false
            // and start nothing.
            Assert.False(bush.Interact(_p, true, false));
            Assert.False(bush.Interact(_p, false, true));
            Assert.False(bush.m_picked);
            Assert.False(GatherForagingSystem.Active);

            // The flint pickable is picked at once, with no session and no weapon change.
            Use(flint);
            Assert.True(flint.m_picked);
            Assert.False(GatherForagingSystem.Active);
            Assert.Same(sword, _p.GetCurrentWeapon());
        }
    }
}
