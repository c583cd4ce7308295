/*
 * Checks the items the plugin puts into ObjectDB and how the golden hammer is set up. One test
 * reads the 16 item prefabs with their English names and the five recipes from the current
 * ObjectDB. Two tests wake a fresh ObjectDB or ZNetScene and check that the golden hammer takes
 * its build setup from the vanilla hammer exactly once. The last covers GetAssetBundle's refusal,
 * cache and error cases. WithGoldenHammer swaps in fresh shared data, clears GoldenHammerPatch's
 * private _configured flag, and afterwards restores both along with ObjectDB.instance and
 * ZNetScene.instance.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Shared = ItemDrop.ItemData.SharedData;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class ItemTests
    {
        public ItemTests(World world)
        {
        }

        /// <summary>
        /// Exactly the vanilla prefabs that the five recipes take as ingredients.
        /// </summary>
        private static readonly string[] Vanilla = { "Coins", "KnifeChitin", "KnifeSkollAndHati", "Stone", "BeltStrength", "TrophyGoblinKing", "Silver" };
        /// <summary>
        /// Private static flag of GoldenHammerPatch; it is cleared for each hammer test so a wake
        /// configures the hammer again.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Configured = AccessTools.Field(typeof(Patches.GoldenHammerPatch), "_configured");

        private static ObjectDB WakeDB(IEnumerable<string> vanilla, GameObject extra = null)
        {
            // Looks each name up in the current ObjectDB, adds the extra prefab and drops nulls,
            // so a missing name, or no extra, is simply left out.
            var items = vanilla.Select(ObjectDB.instance.GetItemPrefab).Append(extra).Where(i => i != null).ToList();
            return World.Wake<ObjectDB>(db => db.m_items.AddRange(items));
        }

        [Fact]
        public void ObjectDB_holds_the_16_items_with_their_English_names_and_the_five_recipes()
        {
            var names = new[]
            {
                "GoldBar_Yggg=Gold Bar",
                "KnifeChitinGold=Golden Abyssal Razor. (Indestructable)",
                "KnifeSkollAndHatiGold=Golden Skoll and Hati. (Indestructable)",
                "Axe_Eikthyr_Selririo=Forsaken Golden Artifact Tool. (Indestructable)",
                "Golden_Hammer_Selririo=Golden Indestructable Hammer",
                "KnifeStone_Selririo=Stone Knife",
                "Axe_Lorlevex_Selririo=Lorlevex's Golden Dual Axe",
                "Belt_Gold_Selririo=Golden Artifact Belt. (Indestructable)",
                "Belt_Silver_Selririo=Silver Megingjord",
                "BeltOdin_Selririo=Belt of Odin",
                "CapeOdin_Selririo=Cape of Odin",
                "HelmetOdin_Selririo=Hood of Odin",
                "Selririo_pants=Golden Indestructable Armor",
                "DragonSlayer_Helm_Selririo=Golden Indestructable Armor",
                "DragonSlayer_Chest_Selririo=Golden Indestructable Armor",
                "DragonSlayer_Legs_Selririo=Golden Indestructable Armor",
            }.Select(n => n.Split('=')).ToDictionary(n => n[0], n => n[1]);
            ObjectDB db = ObjectDB.instance;
            foreach (var (prefab, english) in names)
            {
                GameObject item = db.GetItemPrefab(prefab);
                Assert.NotNull(item);
                Assert.Equal(english, Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }

            // Each recipe for one of the 16 items becomes one line: product, station name and
            // level, ingredients, and result count. A recipe with no station reads like
            // "KnifeStone_Selririo 0: 3 Stone -> 1", where the null station name gives nothing
            // before the level.
            var recipes = db.m_recipes.Where(r => names.ContainsKey(r.m_item.name)).Select(r =>
                $"{r.m_item.name} {r.m_craftingStation?.name}{r.m_minStationLevel}: "
                + string.Join(", ", r.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}")) + $" -> {r.m_amount}");
            // Both sides are sorted, so the order of db.m_recipes does not matter, but a missing
            // or extra recipe does.
            Assert.Equal(new[]
            {
                "GoldBar_Yggg forge1: 999 Coins -> 1",
                "KnifeChitinGold forge1: 1 KnifeChitin, 1 GoldBar_Yggg -> 1",
                "KnifeSkollAndHatiGold blackforge1: 1 KnifeChitinGold, 1 KnifeSkollAndHati, 2 GoldBar_Yggg -> 1",
                "KnifeStone_Selririo 0: 3 Stone -> 1",
                "Belt_Silver_Selririo forge1: 1 BeltStrength, 1 TrophyGoblinKing, 5 Silver -> 1",
            }.OrderBy(s => s), recipes.OrderBy(s => s));
        }

        private static GameObject VanillaHammer()
        {
            // Sets only the fields the golden hammer is expected to take over: item type, piece
            // table and both attack animations.
            var drop = World.Prefab("Hammer", typeof(ItemDrop)).GetComponent<ItemDrop>();
            Shared shared = drop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_buildPieces = World.Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
            shared.m_attack.m_attackAnimation = "swing_hammer";
            shared.m_secondaryAttack.m_attackAnimation = "scything";
            return drop.gameObject;
        }

        private static int ConfiguredLines()
        {
            // World.Log holds lines from every test so far, so callers compare counts before and
            // after.
            lock (World.Log) return World.Log.Count(l => l.Contains("configured successfully"));
        }

        /// <summary>Runs the steps on a fresh golden hammer (shared data with durability on), then puts everything back.</summary>
        private static void WithGoldenHammer(System.Action<Shared> steps)
        {
            ItemDrop golden = Registration.Item.Golden_Hammer_Selririo.Prefab.GetComponent<ItemDrop>();
            Shared saved = golden.m_itemData.m_shared;
            // Fresh shared data with durability on, so the checks can see configuring turn it off
            // and fill the other fields.
            var fresh = new Shared { m_name = saved.m_name, m_useDurability = true };
            golden.m_itemData.m_shared = fresh;
            // The flag and both current instances are saved before the steps, which may wake new
            // ones.
            object wasConfigured = Configured.GetValue(null);
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            Configured.SetValue(null, false);
            try
            {
                steps(fresh);
            }
            finally
            {
                Configured.SetValue(null, wasConfigured);
                golden.m_itemData.m_shared = saved;
                // Any ObjectDB or ZNetScene that the steps left as the current instance is
                // destroyed, then the saved ones are made current again.
                foreach (var made in new Component[] { ObjectDB.instance, ZNetScene.instance })
                    if (made != null && made != db && made != scene) Object.Destroy(made.gameObject);
                ObjectDB.instance = db;
                ZNetScene.instance = scene;
            }
        }

        private static void AssertBuildsLikeTheVanillaHammer(Shared golden, GameObject hammer)
        {
            Shared vanilla = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Tool, golden.m_itemType);
            Assert.Same(vanilla.m_buildPieces, golden.m_buildPieces);
            Assert.Equal("swing_hammer", golden.m_attack.m_attackAnimation);
            Assert.Equal("scything", golden.m_secondaryAttack.m_attackAnimation);
            // Both attacks must cost no stamina, and durability must end up off.
            Assert.Equal(0f, golden.m_attack.m_attackStamina);
            Assert.Equal(0f, golden.m_secondaryAttack.m_attackStamina);
            Assert.False(golden.m_useDurability);
        }

        [Fact]
        public void Waking_ObjectDB_makes_the_golden_hammer_build_like_the_vanilla_one() => WithGoldenHammer(golden =>
        {
            int logged = ConfiguredLines();
            GameObject hammer = VanillaHammer();
            WakeDB(Vanilla, hammer);
            AssertBuildsLikeTheVanillaHammer(golden, hammer);
            // Exactly one new "configured successfully" line, so the wake configured the hammer
            // once.
            Assert.Equal(logged + 1, ConfiguredLines());
        });

        [Fact]
        public void Without_the_vanilla_hammer_at_ObjectDB_wake_the_next_ZNetScene_wake_configures_it() => WithGoldenHammer(golden =>
        {
            int logged = ConfiguredLines();
            ObjectDB db = WakeDB(Vanilla);
            // With no vanilla hammer in the woken ObjectDB nothing is copied, durability stays on
            // and nothing is logged.
            Assert.Null(golden.m_buildPieces);
            Assert.True(golden.m_useDurability);
            Assert.Equal(logged, ConfiguredLines());

            GameObject hammer = VanillaHammer();
            db.m_items.Add(hammer);
            ZNetScene first = World.Wake<ZNetScene>(_ => { });
            AssertBuildsLikeTheVanillaHammer(golden, hammer);
            Assert.True(World.Logged("configured successfully during ZNetScene.Awake"));
            // Once configured, a later wake leaves it be.
            Object.Destroy(first.gameObject);
            World.Wake<ZNetScene>(_ => { });
            // The count is still one above the start, so the second wake logged nothing.
            Assert.Equal(logged + 1, ConfiguredLines());
        });

        [Fact]
        public void GetAssetBundle_refuses_an_empty_name_reuses_and_caches_the_loaded_bundle_and_reports_an_unknown_one()
        {
            Assert.Null(BeastRunesPlugin.GetAssetBundle(""));
            Assert.True(World.Logged("Attempted to load an AssetBundle with an empty name."));

            var cache = (Dictionary<string, AssetBundle>)AccessTools.Field(typeof(BeastRunesPlugin), "_assetBundleCache").GetValue(null);
            // The cached entry is taken out and kept in cached, so the next call has to get past
            // the cache.
            cache.Remove("beastrunes", out AssetBundle cached);
            // Exactly one loaded bundle named beastrunes exists before the call and still one
            // after it, so the call reuses that bundle instead of loading another.
            AssetBundle loaded = Assert.Single(Resources.FindObjectsOfTypeAll<AssetBundle>(), b => b.name == "beastrunes");
            Assert.Same(loaded, BeastRunesPlugin.GetAssetBundle("beastrunes"));
            Assert.Same(loaded, cache["beastrunes"]);
            Assert.Single(Resources.FindObjectsOfTypeAll<AssetBundle>(), b => b.name == "beastrunes");
            // If nothing was cached before the test, the entry the test added is removed again.
            if (cached == null) cache.Remove("beastrunes");

            Assert.Null(BeastRunesPlugin.GetAssetBundle("no_such_bundle"));
            Assert.True(World.Logged("Could not find embedded AssetBundle resource ending with 'no_such_bundle'."));
            // A failed lookup leaves no cache entry.
            Assert.False(cache.ContainsKey("no_such_bundle"));
        }
    }
}
