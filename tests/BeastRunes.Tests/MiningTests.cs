/*
 * Drives auto-mining through the shared game world. Each test builds rock prefabs at offsets from
 * a fixed origin and wakes a throwaway ZNetScene so the plugin installs its interaction components
 * on them. It then hands the player pickaxes and taps Use while hovering a rock. The constructor
 * records the enable and reach entries and the camera, and puts the player at the origin holding a
 * club. Dispose cancels mining, destroys the made rocks and restores all of it, so state does not
 * leak between tests. Assertions read the system's Active flag, hover text, the current attack's
 * start time and the held weapon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeastRunes.Patches;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class MiningTests : IDisposable
    {
        /// <summary>
        /// The player stands here, so each rock's offset from it is its distance from the player.
        /// </summary>
        static readonly Vector3 O = new Vector3(40f, 0f, 40f);
        readonly World w;
        readonly Player p;
        readonly ItemDrop.ItemData club;
        /// <summary>
        /// Every rock built through Rock is kept here so Dispose can destroy it.
        /// </summary>
        readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Field initializers run before the constructor body, so both entries exist before wasOn
        /// and wasReach capture their values.
        /// </summary>
        readonly ConfigEntry<bool> on = Entry<bool>("_enableAutoMining");
        readonly ConfigEntry<float> reach = Entry<float>("_minePickingMaximumDistance");
        readonly bool wasOn; readonly float wasReach;
        readonly Vector3 camPos, camFwd;

        public MiningTests(World world)
        {
            w = world;
            p = world.Player;
            (wasOn, wasReach) = (on.Value, reach.Value);
            (camPos, camFwd) = (Cam.position, Cam.forward);
            p.transform.position = O;
            club = w.Give("Club", Skills.SkillType.Clubs);
            p.EquipItem(club);
        }

        public void Dispose()
        {
            MinePickingSystem.Cancel(false);
            foreach (GameObject g in made) Object.Destroy(g);
            (on.Value, reach.Value) = (wasOn, wasReach);
            (Cam.position, Cam.forward) = (camPos, camFwd);
            p.m_stamina = 100f;
            p.SetLookDir(new Vector3(0f, 0f, 1f));
            w.ResetPlayer();
        }

        /// <summary>
        /// Reading AutoMiningEnabled first touches MinePickingSystem before its private field is
        /// fetched by name. A renamed field makes AccessTools.Field return null, so the GetValue
        /// call fails.
        /// </summary>
        static ConfigEntry<T> Entry<T>(string field)
        {
            _ = MinePickingSystem.AutoMiningEnabled;
            return (ConfigEntry<T>)AccessTools.Field(typeof(MinePickingSystem), field).GetValue(null);
        }

        static Transform Cam => GameCamera.instance.transform;
        static bool On => MinePickingSystem.Active;
        /// <summary>
        /// Start time of the running attack, or -1 when none runs. The difference between two reads
        /// gives the spacing of swings.
        /// </summary>
        float Swung => p.GetCurrentAttack()?.m_startTime ?? -1f;
        static string Name(GameObject g) => g.GetComponent<Hoverable>().GetHoverName();
        static string Text(GameObject g) => g.GetComponent<Hoverable>().GetHoverText();
        static void Run(int frames) { while (frames-- > 0) World.Frame(); }
        /// <summary>
        /// The damage goes only into m_pickaxe, so that one value ranks the pickaxes against each
        /// other.
        /// </summary>
        ItemDrop.ItemData Pick(string name, float damage) => w.Give(name, Skills.SkillType.Pickaxes, new HitData.DamageTypes { m_pickaxe = damage });

        /// <summary>
        /// Use acts on whatever the player hovers, so the hover is set by hand before E is tapped.
        /// </summary>
        void Use(GameObject g) { p.m_hovering = g; World.Tap(KeyCode.E); }

        /// <summary>
        /// Rocks default to MineRock, and kind can override it with, for example, Destructible or
        /// MineRock5. Every rock also gets a ZNetView and a Collider.
        /// </summary>
        GameObject Rock(string name, float x, float z, Type kind = null)
        {
            GameObject go = World.Prefab(name, kind ?? typeof(MineRock), typeof(ZNetView), typeof(Collider));
            go.transform.position = O + new Vector3(x, 0f, z);
            made.Add(go);
            return go;
        }

        // Wakes a ZNetScene, puts the old one back; returns what it logged.
        static string[] Wake(params GameObject[] prefabs)
        {
            ZNetScene old = ZNetScene.instance;
            int mark;
            // The log count is taken under the lock, and Skip(mark) then returns only the lines
            // written during this wake.
            lock (World.Log) mark = World.Log.Count;
            // Waking the scene with these prefabs is what makes the plugin install on them. The
            // scene object itself is destroyed straight after.
            Object.Destroy(World.Wake<ZNetScene>(s => s.m_prefabs.AddRange(prefabs)).gameObject);
            // The woken scene took over the singleton, so the previous one is put back for the
            // rest of the test.
            ZNetScene.instance = old;
            lock (World.Log) return World.Log.Skip(mark).ToArray();
        }

        [Fact]
        public void Use_near_a_rock_mines_it_until_it_breaks_moves_on_then_gives_the_weapon_back()
        {
            // a is 1.2 ahead and b is 1.3 to the right, both in reach. b is a Destructible, so the
            // install count of two covers both kinds.
            GameObject a = Rock("MineRock_Tin", 0f, 1.2f), b = Rock("rock4_coast", 1.3f, 0f, typeof(Destructible));
            Assert.Contains(Wake(a, b), l => l.Contains("MinePicking installed on 2 mineable prefab(s)."));
            Pick("PickaxeAntler", 10f);
            // Iron at 30 outranks antler at 10, so iron is swapped in when mining starts.
            var iron = Pick("PickaxeIron", 30f);
            Assert.Equal("Mineable", Name(a));
            Assert.EndsWith("] Start mining", Text(a));

            (Cam.position, Cam.forward) = (O + new Vector3(0.3f, 0.2f, -1f), new Vector3(0f, 0f, 1f));
            Use(a);
            Assert.Same(iron, p.GetCurrentAttack().m_weapon);
            // Normalising (0.3, 0, 0.7) gives x = 0.3 / 0.762 ≈ 0.394.
            Assert.Equal(0.394f, p.m_lookDir.x, 2); // towards the crosshair's hit (0.3, 0, 0.7)
            float first = Swung;
            World.Frames(1.2f);
            // With 0.5 s swings, the third swing starts about 1.0 s after the first within the 1.2
            // s run.
            Assert.InRange(Swung - first, 0.99f, 1.11f); // a new swing as each 0.5 s one ends

            // Destroying a through the scene makes mining move to b, which then offers Stop. The
            // player turns to face it along +x.
            ZNetScene.instance.Destroy(a);
            World.Frames(0.6f);
            Assert.EndsWith("] Stop mining", Text(b));
            Assert.Equal(1f, p.m_lookDir.x, 2);

            // With no node left, mining stays on through 1.4 s and has ended by 1.6 s, with the
            // club back in hand.
            Object.Destroy(b);
            World.Frames(1.4f);
            Assert.True(On);
            World.Frames(0.2f);
            Assert.False(On);
            Assert.Same(club, p.GetCurrentWeapon());
        }

        [Fact]
        public void The_wake_installs_on_rocks_and_named_ore_with_every_collider_forwarding()
        {
            // The MineRock5 root gets a child part that is inactive during the wake.
            // GetComponentsInChildren(true) includes inactive colliders, so even the hidden part's
            // collider must forward to the root.
            var rock5 = Rock("ice_rock1", 10f, 0f, typeof(MineRock5));
            var part = Rock("part", 0f, 1.2f, typeof(ZNetView));
            part.transform.parent = rock5.transform;
            part.SetActive(false);
            // The four installs are a MineRock, a MineRock5, a Destructible named like a rock, and
            // a Destructible whose name holds an ore word in mixed case.
            GameObject[] yes =
            {
                Rock("MineRock_Meteorite", 10f, 0f), rock5,
                Rock("Rock_3", 10f, 0f, typeof(Destructible)), Rock("big_COPPER_vein", 10f, 0f, typeof(Destructible))
            };
            // A Destructible shrub and a plain ZNetView with a rock-like name both get no
            // interaction.
            GameObject[] no = { Rock("shrub_2", 10f, 0f, typeof(Destructible)), Rock("rock_heap", 10f, 0f, typeof(ZNetView)) };
            Assert.Contains(Wake(yes.Concat(no).ToArray()), l => l.Contains("MinePicking installed on 4 mineable prefab(s)."));
            foreach (GameObject g in yes)
                Assert.All(g.GetComponentsInChildren<Collider>(true),
                    c => Assert.Same(g.GetComponent<MinePickingInteraction>(), c.GetComponent<MinePickingInteractionPoint>().Target));
            Assert.All(no, g => Assert.Null(g.GetComponent<MinePickingInteraction>()));

            // The part, in reach while its root is not, hovers and mines for the root.
            part.SetActive(true);
            Pick("PickaxeIron", 30f);
            Assert.Equal("Mineable", Name(part));
            Use(part);
            Assert.True(On);
            // The part shows Stop because the running target is its root.
            Assert.EndsWith("] Stop mining", Text(part));
        }

        [Fact]
        public void Only_a_usable_pickaxe_mines_the_strongest_is_taken_a_held_one_stays()
        {
            var a = Rock("MineRock_Copper", 0f, 1.2f);
            Wake(a);
            // None of these count as usable: no pickaxe damage, durability worn to zero, an empty
            // attack animation, and an axe carrying pickaxe damage under the Axes skill.
            Pick("PickaxeBlunt", 0f);
            var broken = Pick("PickaxeBroken", 50f); var still = Pick("PickaxeStill", 50f);
            (broken.m_shared.m_useDurability, broken.m_durability) = (true, 0f);
            still.m_shared.m_attack.m_attackAnimation = "";
            w.Give("AxeStone", Skills.SkillType.Axes, new HitData.DamageTypes { m_pickaxe = 50f });
            Assert.EndsWith("] Need a pickaxe", Text(a));
            Use(a);
            Assert.False(On);
            Assert.Same(club, p.GetCurrentWeapon());
            // With no usable pickaxe, Use keeps the club in hand and posts this message instead of
            // starting.
            Assert.Contains("You need a usable pickaxe to start mining", MessageHud.instance.m_messages);

            var bronze = Pick("PickaxeBronze", 20f); var iron = Pick("PickaxeIron", 30f);
            Assert.EndsWith("] Start mining", Text(a));
            // Iron at 30 outranks bronze at 20 and is swapped in. The second Use ends mining and
            // puts the club back.
            Use(a);
            Assert.Same(iron, p.GetCurrentWeapon());
            Use(a);
            Assert.False(On);
            Assert.Same(club, p.GetCurrentWeapon());

            // A pickaxe already in hand is used as it is, even though iron is stronger. Because it
            // was also the weapon before, it stays in hand after the stop.
            p.EquipItem(bronze);
            Use(a);
            Assert.True(On);
            Assert.Same(bronze, p.GetCurrentWeapon());
            Use(a);
            Assert.Same(bronze, p.GetCurrentWeapon());
        }

        [Fact]
        public void Use_again_attack_moving_leaving_reach_or_switching_end_it()
        {
            var a = Rock("MineRock_Copper", 0f, 1.2f);
            Wake(a);
            Pick("PickaxeIron", 30f);
            // Each case starts mining, runs one stop action, and expects mining off with the club
            // back. "use, no hover" shows that Use ends mining even with nothing hovered. "reach"
            // steps back so the rock is 3.2 away, waits 1.7 s, then returns.
            var cases = new (string, Action)[]
            {
                ("use", () => World.Tap(KeyCode.E)),
                ("use, no hover", () => { p.m_hovering = null; World.Tap(KeyCode.E); }),
                ("attack", () => World.Tap(KeyCode.Mouse0)),
                ("move", () => { p.SetMoveDir(new Vector3(1f, 0f, 0f)); World.Frame(); p.SetMoveDir(Vector3.zero); }),
                ("reach", () => { p.transform.position = O + new Vector3(0f, 0f, -2f); World.Frames(1.7f); p.transform.position = O; }),
                ("switch", () => { p.EquipItem(club); World.Frame(); })
            };
            // All cases run in turn on the same rock, so each stop must leave the player able to
            // start again.
            foreach (var (name, act) in cases)
            {
                Use(a);
                Assert.True(On, name);
                act();
                Assert.True(!On && p.GetCurrentWeapon() == club, name);
            }
        }

        [Fact]
        public void A_broken_node_hands_over_to_the_nearest_live_one_or_ends_after_the_grace()
        {
            // From the player: gone is 1.1 behind, a is 1.2 ahead, b is 1.3 right and c is 1.5
            // left. gone is nearest, but its reset ZDO must make it be skipped.
            GameObject c = Rock("MineRock_C", -1.5f, 0f), b = Rock("MineRock_B", 1.3f, 0f), a = Rock("MineRock_A", 0f, 1.2f), gone = Rock("rock1", 0f, -1.1f, typeof(Destructible));
            Wake(a, b, c, gone);
            gone.GetComponent<ZNetView>().ResetZDO(); // nearest, but invalid
            Pick("PickaxeIron", 30f);
            Use(a);
            // When a breaks, b at 1.3 is chosen over c at 1.5. When b breaks, c is next.
            ZNetScene.instance.Destroy(a);
            World.Frame();
            Assert.EndsWith("] Stop mining", Text(b));
            Object.Destroy(b);
            World.Frame();
            Assert.EndsWith("] Stop mining", Text(c));

            // With c invalid and nothing else left, mining waits. It is still on after 28 frames,
            // and a node woken in that window is picked up on the next frame.
            c.GetComponent<ZNetView>().ResetZDO();
            Run(28);
            Assert.True(On);
            var d = Rock("MineRock_D", 0f, 1.2f);
            Wake(d);
            World.Frame();
            Assert.EndsWith("] Stop mining", Text(d));

            // Losing d starts a fresh wait: still on after 29 frames, off after 32, with the club
            // restored.
            Object.Destroy(d);
            Run(29);
            Assert.True(On);
            Run(3);
            Assert.False(On);
            Assert.Same(club, p.GetCurrentWeapon());
        }

        [Fact]
        public void Swings_are_tried_every_0_12_s_and_failing_over_a_second_ends_it()
        {
            var a = Rock("MineRock_Copper", 0f, 1.2f);
            Wake(a);
            // Each swing costs 5 stamina and stamina is zero, so every try fails until stamina is
            // refilled.
            Pick("PickaxeIron", 30f).m_shared.m_attack.m_attackStamina = 5f;
            p.m_stamina = 0f;
            float t0 = Time.time + 0.05f;
            Use(a); // tries at t0, +0.15, +0.30 ...
            // Fifteen frames of failed tries stay short of the one-second streak that would end
            // mining.
            Run(15);
            p.m_stamina = 100f;
            Run(2);
            Assert.InRange(Swung - t0, 0.89f, 0.91f); // the next try, not the next frame

            p.m_stamina = 0f; // failing from the swing's end (+1.40), a new streak
            // Four frames after the first 29 push the new failure streak past a second. Mining
            // ends with the message and the club back.
            Run(29);
            Assert.True(On);
            Run(4);
            Assert.False(On);
            Assert.Contains("Unable to continue mining", MessageHud.instance.m_messages);
            Assert.Same(club, p.GetCurrentWeapon());
        }

        [Fact]
        public void The_enable_entry_turns_it_off_and_the_reach_is_clamped()
        {
            var a = Rock("MineRock_Copper", 0f, 1.2f);
            Wake(a);
            Pick("PickaxeIron", 30f);
            // Near(d) puts the player at z = 0.7 - d, which is 0.5 + d from the rock at 1.2. For
            // example, Near(1) stands 1.5 away. It is true only when both the hover name and the
            // Start text show.
            bool Near(float d)
            {
                p.transform.position = O + new Vector3(0f, 0f, 0.7f - d);
                return Name(a) == "Mineable" && Text(a).EndsWith("] Start mining");
            }

            Assert.True(Near(1f));
            // With the default reach, 1.0 is inside and 1.2 outside. Out of reach, the name and
            // text are both empty and Use only posts the move-closer message.
            Assert.False(Near(1.2f));
            Assert.Equal("", Name(a) + Text(a));
            Use(a);
            Assert.False(On);
            Assert.Contains("Move closer to start mining", MessageHud.instance.m_messages);
            p.EquipItem(club);
            // A reach of 10 is clamped so the edge falls between 3.9 and 4.1. A reach of 0.1 is
            // raised so it falls between 0.45 and 0.55.
            reach.Value = 10f;
            Assert.True(Near(3.9f));
            Assert.False(Near(4.1f));
            reach.Value = 0.1f;
            Assert.True(Near(0.45f));
            Assert.False(Near(0.55f));
            reach.Value = wasReach;

            // With the entry off, the hover is hidden and Use does nothing. Turning it off during
            // mining ends mining on the next frame and restores the club.
            on.Value = false;
            Assert.False(Near(0.5f));
            Assert.Equal("", Name(a) + Text(a));
            Use(a);
            Assert.False(On);
            on.Value = true;
            Use(a);
            Assert.True(On);
            on.Value = false;
            World.Frame();
            Assert.False(On);
            Assert.Same(club, p.GetCurrentWeapon());
        }
    }
}
