/*
 * Harmony patches connect GatherForagingSystem to the game's forage objects and the local player.
 * The Interact prefix passes a plain use by the local player on supported forage to
 * TryBeginFromIntercept. If that attempt fails, the vanilla interaction runs instead. The hover
 * text postfix replaces the prompt with the gather state, Player.Update ticks the system once per
 * frame for the local player, ZNetScene.Awake preloads the HUD, and Player.OnDestroy cancels any
 * session.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches
{
    /// <summary>
    /// Intercepts the local player's forage interaction and starts a gather
    /// work session instead of picking immediately.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact), new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class BeastRunes_Pickable_Interact_GatherForagingPatch
    {
        // The positional __0 to __2 parameters are the Humanoid and two bools. Returning false
        // skips the original and hands __result back to the caller.
        private static bool Prefix(Pickable __instance, Humanoid __0, bool __1, bool __2, ref bool __result, MethodBase __originalMethod)
        {
            // While this flag is set, every call passes straight through to the original Interact,
            // whatever the target or player.
            if (GatherForagingSystem.AllowOriginalInteract)
            {
                return true;
            }

            Humanoid character = __0;
            bool hold = __1;
            bool alt = __2;

            if (__instance == null || !GatherForagingSystem.IsSupportedForage(__instance))
            {
                return true;
            }

            Player player = character as Player;
            // Other players and non-player characters keep vanilla behaviour, so only the local
            // player's input starts a session.
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            // Consume held and alternate interactions so they do not
            // immediately harvest.
            if (hold || alt)
            {
                __result = false;
                return false;
            }

            // Forwards the original method and the same argument values to the system together
            // with the target.
            object[] args = new object[] { character, hold, alt };
            bool interceptSucceeded = GatherForagingSystem.TryBeginFromIntercept(__instance, __originalMethod, args, out bool interceptResult);
            if (!interceptSucceeded)
            {
                // No deterministic gather action was available; let the vanilla object
                // remain behaviourally intact instead of hijacking E and doing nothing.
                return true;
            }

            __result = interceptResult;
            return false;
        }
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
    internal static class BeastRunes_Pickable_GetHoverText_GatherForagingPatch
    {
        private static void Postfix(Pickable __instance, ref string __result)
        {
            if (__instance == null || !GatherForagingSystem.IsSupportedForage(__instance))
            {
                return;
            }

            string objectName;
            try
            {
                // If the hover name cannot be read, the vanilla text is left unchanged.
                objectName = __instance.GetHoverName();
            }
            catch
            {
                return;
            }

            string action;
            if (GatherForagingSystem.IsTarget(__instance))
            {
                action = "Stop gathering";
            }
            else if (GatherForagingSystem.FindUsableKnife(Player.m_localPlayer) == null)
            {
                action = "Need a knife";
            }
            else
            {
                action = "Gather";
            }

            // The $KEY_Use token is resolved by Localize to the player's bound use key.
            __result = Localization.instance.Localize(objectName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BeastRunes_Player_Update_GatherForagingPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            GatherForagingSystem.Tick();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class BeastRunes_ZNetScene_Awake_GatherForagingPatch
    {
        private static void Postfix()
        {
            GatherForagingHud.Preload();
            BeastRunesPlugin.BeastRunesLogger.LogInfo("GatherForagingSystem work-session patch ready.");
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class BeastRunes_Player_Destroy_GatherForagingPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Ends any active session before the local player object goes away, so Tick is not
                // left with a session for a destroyed player.
                GatherForagingSystem.Cancel(false);
            }
        }
    }
}
