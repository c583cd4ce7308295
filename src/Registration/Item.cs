/*
 * Declares the mod's items and creates them through ItemManager from prefabs in the bundle whose
 * name Awake passes in, each prefab named by the same string as its property. RegisterAll must run
 * before any property is read; until then each one holds null despite the null-forgiving
 * initializer. Some items get only an English display name, others also a crafting station with
 * level, ingredients and yield. Recipes name other items by prefab string, so the gold bar and the
 * gold chitin knife feed the recipes after them, and renaming a prefab means updating every string
 * that names it.
 */
using ItemManager;
using UnityEngine;

namespace BeastRunes.Registration
{
    public static class Item
    {
        // Materials
        public static ItemManager.Item GoldBar_Yggg { get; private set; } = default!;

        // Weapons
        public static ItemManager.Item KnifeChitinGold { get; private set; } = default!;
        public static ItemManager.Item KnifeSkollAndHatiGold { get; private set; } = default!;
        public static ItemManager.Item Axe_Eikthyr_Selririo { get; private set; } = default!;
        public static ItemManager.Item Golden_Hammer_Selririo { get; private set; } = default!;
        public static ItemManager.Item Axe_Lorlevex_Selririo { get; private set; } = default!;

        // Armor

        public static ItemManager.Item Belt_Gold_Selririo { get; private set; } = default!;
        public static ItemManager.Item Belt_Silver_Selririo { get; private set; } = default!;
        public static ItemManager.Item BeltOdin_Selririo { get; private set; } = default!;
        public static ItemManager.Item CapeOdin_Selririo { get; private set; } = default!;
        public static ItemManager.Item HelmetOdin_Selririo { get; private set; } = default!;
        public static ItemManager.Item Selririo_pants { get; private set; } = default!;
        public static ItemManager.Item DragonSlayer_Helm_Selririo { get; private set; } = default!;
        public static ItemManager.Item DragonSlayer_Chest_Selririo { get; private set; } = default!;
        public static ItemManager.Item DragonSlayer_Legs_Selririo { get; private set; } = default!;
        public static ItemManager.Item KnifeStone_Selririo { get; private set; } = default!;

        /// <summary>
        /// Only forwards the bundle name, so every item is created in the single pass below.
        /// </summary>
        public static void RegisterAll(string bundleName)
        {
            RegisterItems(bundleName);
        }

        /// <summary>
        /// Each constructor call takes the bundle name, the prefab name inside it, and the resource
        /// folder name ItemManager loads the bundle from.
        /// </summary>
        private static void RegisterItems(string bundleName)
        {
            // Materials
            GoldBar_Yggg = new(bundleName, "GoldBar_Yggg", "assets");
            GoldBar_Yggg.Name.English("Gold Bar");
            // Forge at station level 1; 999 Coins make exactly one bar, which the two gold knife
            // recipes below consume by the name GoldBar_Yggg.
            GoldBar_Yggg.Crafting.Add(CraftingTable.Forge, 1);
            GoldBar_Yggg.RequiredItems.Add("Coins", 999, 0);
            GoldBar_Yggg.CraftAmount = 1;

            // Weapons
            KnifeChitinGold = new(bundleName, "KnifeChitinGold", "assets");
            KnifeChitinGold.Name.English("Golden Abyssal Razor. (Indestructable)");
            KnifeChitinGold.Crafting.Add(CraftingTable.Forge, 1);
            // Consumes one vanilla KnifeChitin plus one gold bar, and this knife is in turn an
            // ingredient of the next recipe.
            KnifeChitinGold.RequiredItems.Add("KnifeChitin", 1, 0);
            KnifeChitinGold.RequiredItems.Add("GoldBar_Yggg", 1, 0);
            KnifeChitinGold.CraftAmount = 1;

            KnifeSkollAndHatiGold = new(bundleName, "KnifeSkollAndHatiGold", "assets");
            KnifeSkollAndHatiGold.Name.English("Golden Skoll and Hati. (Indestructable)");
            // Black forge at level 1; needs the gold chitin knife made above, the vanilla Skoll
            // and Hati and two gold bars, so crafting it from scratch takes three bars, 2,997
            // Coins in all.
            KnifeSkollAndHatiGold.Crafting.Add(CraftingTable.BlackForge, 1);
            KnifeSkollAndHatiGold.RequiredItems.Add("KnifeChitinGold", 1, 0);
            KnifeSkollAndHatiGold.RequiredItems.Add("KnifeSkollAndHati", 1, 0);
            KnifeSkollAndHatiGold.RequiredItems.Add("GoldBar_Yggg", 2, 0);
            KnifeSkollAndHatiGold.CraftAmount = 1;

            Axe_Eikthyr_Selririo = new(bundleName, "Axe_Eikthyr_Selririo", "assets");
            // Items such as this get a display name but no Crafting or RequiredItems entries here,
            // so this code gives them no recipe.
            Axe_Eikthyr_Selririo.Name.English("Forsaken Golden Artifact Tool. (Indestructable)");

            Golden_Hammer_Selririo = new(bundleName, "Golden_Hammer_Selririo", "assets");
            Golden_Hammer_Selririo.Name.English("Golden Indestructable Hammer");

            KnifeStone_Selririo = new(bundleName, "KnifeStone_Selririo", "assets");
            KnifeStone_Selririo.Name.English("Stone Knife");
            // CraftingTable.Inventory at level 0 lets three Stone be made into the knife without a
            // station.
            KnifeStone_Selririo.Crafting.Add(CraftingTable.Inventory, 0);
            KnifeStone_Selririo.RequiredItems.Add("Stone", 3, 0);
            KnifeStone_Selririo.CraftAmount = 1;

            Axe_Lorlevex_Selririo = new(bundleName, "Axe_Lorlevex_Selririo", "assets");
            Axe_Lorlevex_Selririo.Name.English("Lorlevex's Golden Dual Axe");

            // Armor
            Belt_Gold_Selririo = new(bundleName, "Belt_Gold_Selririo", "assets");
            Belt_Gold_Selririo.Name.English("Golden Artifact Belt. (Indestructable)");

            Belt_Silver_Selririo = new(bundleName, "Belt_Silver_Selririo", "assets");
            Belt_Silver_Selririo.Name.English("Silver Megingjord");
            Belt_Silver_Selririo.Crafting.Add(CraftingTable.Forge, 1);
            // All three are needed at once: the vanilla strength belt, the goblin king trophy and
            // five Silver.
            Belt_Silver_Selririo.RequiredItems.Add("BeltStrength", 1, 0);
            Belt_Silver_Selririo.RequiredItems.Add("TrophyGoblinKing", 1, 0);
            Belt_Silver_Selririo.RequiredItems.Add("Silver", 5, 0);
            Belt_Silver_Selririo.CraftAmount = 1;

            BeltOdin_Selririo = new(bundleName, "BeltOdin_Selririo", "assets");
            BeltOdin_Selririo.Name.English("Belt of Odin");

            CapeOdin_Selririo = new(bundleName, "CapeOdin_Selririo", "assets");
            CapeOdin_Selririo.Name.English("Cape of Odin");

            HelmetOdin_Selririo = new(bundleName, "HelmetOdin_Selririo", "assets");
            HelmetOdin_Selririo.Name.English("Hood of Odin");

            Selririo_pants = new(bundleName, "Selririo_pants", "assets");
            // This and the three armor pieces after it share one English name, so players see the
            // same name on four different items.
            Selririo_pants.Name.English("Golden Indestructable Armor");

            DragonSlayer_Helm_Selririo = new(bundleName, "DragonSlayer_Helm_Selririo", "assets");
            DragonSlayer_Helm_Selririo.Name.English("Golden Indestructable Armor");

            DragonSlayer_Chest_Selririo = new(bundleName, "DragonSlayer_Chest_Selririo", "assets");
            DragonSlayer_Chest_Selririo.Name.English("Golden Indestructable Armor");

            DragonSlayer_Legs_Selririo = new(bundleName, "DragonSlayer_Legs_Selririo", "assets");
            DragonSlayer_Legs_Selririo.Name.English("Golden Indestructable Armor");
        }
    }
}
