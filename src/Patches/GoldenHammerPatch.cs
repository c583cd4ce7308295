/*
 * Turns the Golden_Hammer_Selririo item into a building tool based on the vanilla Hammer.
 * TryConfigure is attempted from both ObjectDB.Awake and ZNetScene.Awake. Any missing prefab,
 * component or data object is logged and the method returns with the static flag still false, so a
 * later trigger tries again. On success it makes the item a Tool and gives it the vanilla
 * PieceTable. It also copies the attack animations, zeroes stamina costs and turns off durability
 * use. Only then does it set the flag, so every later call returns at once.
 */
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches
{
    public static class GoldenHammerPatch
    {
        private const string GoldenHammerPrefabName = "Golden_Hammer_Selririo";
        private const string VanillaHammerPrefabName = "Hammer";
        /// <summary>
        /// Static, so once configuration succeeds it is skipped for the rest of the process,
        /// including later world loads.
        /// </summary>
        private static bool _configured;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(ObjectDB __instance)
            {
                TryConfigure(__instance, "ObjectDB.Awake");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // This postfix has no ObjectDB argument, so it reads the global instance, which
                // may still be null and is handled below.
                TryConfigure(ObjectDB.instance, "ZNetScene.Awake");
            }
        }

        private static void TryConfigure(ObjectDB objectDb, string source)
        {
            if (_configured)
            {
                return;
            }

            try
            {
                if (objectDb == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogDebug($"[GoldenHammer] ObjectDB was null during {source}.");
                    return;
                }

                // Both lookups go by prefab name, so a renamed prefab in either case is reported
                // as not found.
                GameObject goldenHammerPrefab = objectDb.GetItemPrefab(GoldenHammerPrefabName);
                GameObject vanillaHammerPrefab = objectDb.GetItemPrefab(VanillaHammerPrefabName);

                if (goldenHammerPrefab == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogDebug($"[GoldenHammer] {GoldenHammerPrefabName} not found yet during {source}; will retry later.");
                    return;
                }

                if (vanillaHammerPrefab == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogDebug($"[GoldenHammer] Could not find vanilla {VanillaHammerPrefabName} during {source}.");
                    return;
                }

                ItemDrop goldenHammerDrop = goldenHammerPrefab.GetComponent<ItemDrop>();
                ItemDrop vanillaHammerDrop = vanillaHammerPrefab.GetComponent<ItemDrop>();

                if (goldenHammerDrop == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning($"[GoldenHammer] {GoldenHammerPrefabName} has no ItemDrop component.");
                    return;
                }

                if (vanillaHammerDrop == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning($"[GoldenHammer] Vanilla {VanillaHammerPrefabName} has no ItemDrop component.");
                    return;
                }

                if (goldenHammerDrop.m_itemData == null || vanillaHammerDrop.m_itemData == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning("[GoldenHammer] One of the hammer ItemData objects was null.");
                    return;
                }

                // Edits go to the SharedData objects, so they reach every item holding a reference
                // to the same data.
                ItemDrop.ItemData.SharedData goldenHammerShared = goldenHammerDrop.m_itemData.m_shared;
                ItemDrop.ItemData.SharedData vanillaHammerShared = vanillaHammerDrop.m_itemData.m_shared;

                if (goldenHammerShared == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning("[GoldenHammer] Golden Hammer SharedData was null.");
                    return;
                }

                if (vanillaHammerShared == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning("[GoldenHammer] Vanilla Hammer SharedData was null.");
                    return;
                }

                // Make the Golden Hammer use the vanilla hammer build menu.
                goldenHammerShared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                // Assigns the vanilla hammer's PieceTable reference rather than a copy, so both
                // tools show the same build menu and any change to that table appears in both.
                goldenHammerShared.m_buildPieces = vanillaHammerShared.m_buildPieces;

                // The item type and table assignment have already been applied when this check
                // runs. The flag stays false, so the next trigger repeats the whole sequence.
                if (goldenHammerShared.m_buildPieces == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning("[GoldenHammer] Vanilla Hammer PieceTable was null.");
                    return;
                }

                // Make it visibly swing like a hammer.
                if (goldenHammerShared.m_attack != null && vanillaHammerShared.m_attack != null)
                {
                    // Only the animation names are copied, and only when both items define the
                    // attack. Every other attack setting keeps the golden hammer's own value.
                    goldenHammerShared.m_attack.m_attackAnimation = vanillaHammerShared.m_attack.m_attackAnimation;
                }

                if (goldenHammerShared.m_secondaryAttack != null && vanillaHammerShared.m_secondaryAttack != null)
                {
                    goldenHammerShared.m_secondaryAttack.m_attackAnimation = vanillaHammerShared.m_secondaryAttack.m_attackAnimation;
                }

                // Remove stamina cost.
                if (goldenHammerShared.m_attack != null)
                {
                    // Stamina is zeroed even when the vanilla hammer has no matching attack to
                    // copy from.
                    goldenHammerShared.m_attack.m_attackStamina = 0f;
                }

                if (goldenHammerShared.m_secondaryAttack != null)
                {
                    goldenHammerShared.m_secondaryAttack.m_attackStamina = 0f;
                }

                // Remove equipped durability decay.
                goldenHammerShared.m_useDurability = false;

                // Set only after every edit has been applied, so a partly failed run is retried in
                // full.
                _configured = true;

                BeastRunesPlugin.BeastRunesLogger.LogInfo($"[GoldenHammer] {GoldenHammerPrefabName} configured successfully during {source}.");
                BeastRunesPlugin.BeastRunesLogger.LogInfo("[GoldenHammer] Vanilla Hammer PieceTable applied.");
                BeastRunesPlugin.BeastRunesLogger.LogInfo("[GoldenHammer] Stamina cost: 0.");
                BeastRunesPlugin.BeastRunesLogger.LogInfo("[GoldenHammer] Durability usage disabled.");
            }
            catch (System.Exception ex)
            {
                // Any exception is logged with its source trigger, and the flag stays false, so a
                // later Awake retries.
                BeastRunesPlugin.BeastRunesLogger.LogError($"[GoldenHammer] Failed to configure during {source}: {ex}");
            }
        }
    }
}
