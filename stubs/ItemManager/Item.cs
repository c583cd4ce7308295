// Stand-in for the ItemManager library: an Item loads its prefab from an asset bundle embedded in the
// calling mod, names it through the game's Localization, and, when the game wakes, puts the prefab
// into ObjectDB and ZNetScene and its crafting set-up into ObjectDB's recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    /// <summary>
    /// This stub offers only three crafting tables, while ItemManager's own enum also names the
    /// workbench and the game's other vanilla stations.
    /// </summary>
    public enum CraftingTable
    {
        Inventory,
        Forge,
        BlackForge
    }

    public class LocalizeKey
    {
        public readonly string Key;

        public LocalizeKey(string key) => Key = key;

        public LocalizeKey English(string text)
        {
            Localization.instance.AddWord(Key, text);
            return this;
        }
    }

    public class CraftingStationList
    {
        public readonly List<(CraftingTable Table, int Level)> Stations = new List<(CraftingTable, int)>();

        public void Add(CraftingTable table, int level) => Stations.Add((table, level));
    }

    public class RequiredResourceList
    {
        public readonly List<(string Item, int Amount, int AmountPerLevel)> Requirements = new List<(string, int, int)>();

        public void Add(string item, int amount, int amountPerLevel = 0) => Requirements.Add((item, amount, amountPerLevel));
    }

    public class Item
    {
        private static readonly Dictionary<string, Item> Registered = new Dictionary<string, Item>();

        public readonly GameObject Prefab;
        public readonly LocalizeKey Name;
        public readonly CraftingStationList Crafting = new CraftingStationList();
        public readonly RequiredResourceList RequiredItems = new RequiredResourceList();
        public int CraftAmount = 1;

        static Item()
        {
            var harmony = new Harmony("ItemManager");
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), new HarmonyMethod(typeof(Item), nameof(AddToObjectDB)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), new HarmonyMethod(typeof(Item), nameof(AddToZNetScene)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            AssetBundle bundle = LoadBundle(Assembly.GetCallingAssembly(), assetBundleFileName, folderName);
            Prefab = bundle?.LoadAsset<GameObject>(prefabName)
                ?? throw new InvalidOperationException($"The prefab '{prefabName}' is not in the asset bundle '{assetBundleFileName}'.");
            ItemDrop.ItemData.SharedData shared = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (string.IsNullOrEmpty(shared.m_name)) shared.m_name = "$item_" + prefabName.ToLowerInvariant();
            Name = new LocalizeKey(shared.m_name.TrimStart('$'));
            Registered[prefabName] = this;
        }

        private static AssetBundle LoadBundle(Assembly owner, string fileName, string folderName)
        {
            AssetBundle loaded = Resources.FindObjectsOfTypeAll<AssetBundle>().FirstOrDefault(b => b.name == fileName);
            if (loaded != null) return loaded;
            string resource = owner.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(folderName + "." + fileName));
            if (resource == null) return null;
            using var stream = owner.GetManifestResourceStream(resource);
            return AssetBundle.LoadFromStream(stream);
        }

        private static void AddToZNetScene(ZNetScene __instance)
        {
            foreach (Item item in Registered.Values.Where(i => !__instance.m_prefabs.Contains(i.Prefab)))
                __instance.m_prefabs.Add(item.Prefab);
        }

        private static void AddToObjectDB(ObjectDB __instance)
        {
            foreach (Item item in Registered.Values.Where(i => !__instance.m_items.Contains(i.Prefab)))
                __instance.m_items.Add(item.Prefab);

            foreach (Item item in Registered.Values)
                foreach (var (table, level) in item.Crafting.Stations)
                    __instance.m_recipes.Add(item.CreateRecipe(__instance, table, level));
        }

        private Recipe CreateRecipe(ObjectDB objectDb, CraftingTable table, int level) => new Recipe
        {
            name = "Recipe_" + Prefab.name,
            m_item = Prefab.GetComponent<ItemDrop>(),
            m_amount = CraftAmount,
            m_craftingStation = table == CraftingTable.Inventory
                ? null
                : Resources.FindObjectsOfTypeAll<CraftingStation>().FirstOrDefault(s => s.name == table.ToString().ToLowerInvariant()),
            m_minStationLevel = level,
            m_resources = RequiredItems.Requirements
                .Select(r => (Prefab: objectDb.GetItemPrefab(r.Item), r.Amount, r.AmountPerLevel))
                .Where(r => r.Prefab != null)
                .Select(r => new Piece.Requirement { m_resItem = r.Prefab.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel })
                .ToArray()
        };
    }
}
