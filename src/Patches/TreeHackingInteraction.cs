/*
 * Adds a Use interaction to trees and felled logs that starts or stops automatic axe chopping. A
 * postfix on ZNetScene.Awake puts TreeHackingInteraction on each prefab that has TreeBase or
 * TreeLog, and a TreeHackingInteractionPoint on each of its colliders. Each point passes hover and
 * Use calls to the root component with its own collider. The root checks network validity, reach
 * and axe availability before handing off to TreeHackingSystem. In Interact, the current equipment
 * is captured before an axe is equipped, and only then does the hack begin. Player patches drive
 * the per-frame tick and cancel on destroy, and a StartAttack prefix can reset the attack chain.
 */
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches
{
    public sealed class TreeHackingInteraction : MonoBehaviour
    {
        /// <summary>
        /// Cached once in Awake. When the prefab has both components, _tree decides availability
        /// and the hover name.
        /// </summary>
        private TreeBase _tree;
        private TreeLog _log;
        private ZNetView _nview;

        private void Awake()
        {
            _tree = GetComponent<TreeBase>();
            _log = GetComponent<TreeLog>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Available only while the ZNetView has a valid ZDO. A standing tree also needs a log
        /// prefab, so a tree that never falls into a log is not offered.
        /// </summary>
        public bool IsAvailable()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }

            if (_tree != null)
            {
                return _tree.m_logPrefab != null;
            }

            return _log != null;
        }

        /// <summary>
        /// Reads current health from the ZDO and uses the prefab's health as both the default and
        /// the maximum. Example: prefab health 200 and a ZDO value of 50 give 0.25. A missing view
        /// or ZDO reads as full health, 1. The maximum is floored at 1 so the division cannot be by
        /// zero or a negative number.
        /// </summary>
        public float GetHealthFraction()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return 1f;
            }

            float maxHealth = 1f;
            if (_tree != null)
            {
                maxHealth = Mathf.Max(1f, _tree.m_health);
            }
            else if (_log != null)
            {
                maxHealth = Mathf.Max(1f, _log.m_health);
            }

            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return 1f;
            }

            float health = zdo.GetFloat(ZDOVars.s_health, maxHealth);
            return Mathf.Clamp01(health / maxHealth);
        }

        public string GetHoverName(Collider collider)
        {
            if (!IsAvailable())
            {
                return string.Empty;
            }

            // Reach is tested against the collider being hovered, not the whole object, so each
            // part of a tree is judged separately.
            if (!TreeHackingSystem.IsColliderNearby(Player.m_localPlayer, collider))
            {
                return string.Empty;
            }

            return _tree != null ? "Tree" : "Felled log";
        }

        public string GetHoverText(Collider collider)
        {
            if (!IsAvailable())
            {
                return string.Empty;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return string.Empty;
            }

            if (!TreeHackingSystem.IsColliderNearby(player, collider))
            {
                return string.Empty;
            }

            string state;

            // Priority order: an active hack on this target offers Stop, a missing axe blocks
            // starting, and otherwise Start is offered.
            if (TreeHackingSystem.IsTarget(this))
            {
                state = "Stop hacking";
            }
            else if (TreeHackingSystem.FindUsableAxe(player) == null)
            {
                state = "Need an axe";
            }
            else
            {
                state = "Start hacking";
            }

            // $KEY_Use is a localization token that Localize replaces with the bound key's label.
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + state);
        }

        /// <summary>
        /// Every path returns false, including a successful start, so the hack runs from
        /// TreeHackingSystem.Tick rather than from the return value.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt, Collider collider)
        {
            // Holding Use or the alternate action never starts or stops a hack, so only a single
            // plain press toggles it.
            if (hold || alt || !IsAvailable())
            {
                return false;
            }

            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            if (TreeHackingSystem.IsTarget(this))
            {
                TreeHackingSystem.Cancel(false);
                return false;
            }

            // Record the equipment exactly as it was when the player pressed Use, so it can
            // be restored after hacking stops.
            TreeHackingSystem.CaptureOriginalEquipment(player);

            ItemDrop.ItemData axe = TreeHackingSystem.GetOrEquipAxe(player);
            if (axe == null)
            {
                // Passing null wipes the capture just taken, so no restore is queued for an axe
                // that was never equipped.
                TreeHackingSystem.CaptureOriginalEquipment(null);
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You need a usable axe to start hacking");
                }

                return false;
            }

            if (!TreeHackingSystem.IsColliderNearby(player, collider))
            {
                // No hack will start, so the axe just equipped is put back as after a stop.
                TreeHackingSystem.QueueOriginalEquipmentRestore(player, axe);
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Move closer to start hacking");
                }

                return false;
            }

            // The result is ignored. On a miss the point keeps the collider's bounds centre, which
            // Begin then stores as the spot to face.
            TreeHackingSystem.TryGetCrosshairPoint(player, collider, out Vector3 crosshairPoint);
            TreeHackingSystem.Begin(this, collider, crosshairPoint, player, axe);
            return false;
        }
    }

    /// <summary>
    /// One point goes on each collider and forwards to the root's Target with its own collider, so
    /// reach is measured to the part being aimed at.
    /// </summary>
    public sealed class TreeHackingInteractionPoint : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Set by the ZNetScene patch to the interaction on the prefab root. While it is null,
        /// every call returns an empty or false result.
        /// </summary>
        public TreeHackingInteraction Target;

        public string GetHoverName() => Target != null ? Target.GetHoverName(GetComponent<Collider>()) : string.Empty;

        public string GetHoverText() => Target != null ? Target.GetHoverText(GetComponent<Collider>()) : string.Empty;

        public bool Interact(Humanoid user, bool hold, bool alt) => Target != null && Target.Interact(user, hold, alt, GetComponent<Collider>());

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Installs the interaction on every tree and log prefab, and a point on each of its colliders.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPriority(Priority.Last)]
    internal static class BeastRunes_ZNetScene_Awake_TreeHackingPatch
    {
        /// <summary>
        /// Safe to run more than once: existing components are reused rather than duplicated.
        /// Colliders on inactive children are included through the true argument.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance == null || __instance.m_prefabs == null)
                return;

            int installed = 0;
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab == null || (prefab.GetComponent<TreeBase>() == null && prefab.GetComponent<TreeLog>() == null))
                    continue;

                TreeHackingInteraction interaction = prefab.GetComponent<TreeHackingInteraction>();
                if (interaction == null)
                    interaction = prefab.AddComponent<TreeHackingInteraction>();

                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    TreeHackingInteractionPoint point = collider.GetComponent<TreeHackingInteractionPoint>();
                    if (point == null)
                        point = collider.gameObject.AddComponent<TreeHackingInteractionPoint>();
                    point.Target = interaction;
                }

                installed++;
            }

            // Creates the HUD object up front, so the first hack does not have to build it and its
            // textures.
            TreeHackingHealthHud.Preload();
            BeastRunesPlugin.BeastRunesLogger.LogInfo($"TreeHacking installed on {installed} tree and log prefab(s).");
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BeastRunes_Player_Update_TreeHackingPatch
    {
        /// <summary>
        /// Limited to the local player. Tick runs before the pending restore, so a restore queued
        /// by a cancel in Tick is checked in the same frame, although its 0.2 second delay holds it
        /// back.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            TreeHackingSystem.Tick();
            TreeHackingSystem.TickPendingEquipmentRestore(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class BeastRunes_Player_Destroy_TreeHackingPatch
    {
        /// <summary>
        /// Runs before the player object is destroyed, while the hack state still points at it, so
        /// the stop path can queue its restore.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                TreeHackingSystem.Cancel(false);
        }
    }

    /// <summary>
    /// With the axe combo off, an automatic swing forgets the previous attack, so the chain starts
    /// again at its first attack.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class BeastRunes_Humanoid_StartAttack_TreeHackingPatch
    {
        /// <summary>
        /// ___m_previousAttack is Humanoid's private field, injected by Harmony by name. Clearing
        /// it applies only during an automatic chop with a usable axe, and only when the combo
        /// setting exists and is off.
        /// </summary>
        private static void Prefix(Humanoid __instance, ref Attack ___m_previousAttack)
        {
            if (__instance == Player.m_localPlayer && TreeHackingSystem.IsAutoChoppingWithAxe() &&
                Registration.Config.EnableAxeCombo != null && !Registration.Config.EnableAxeCombo.Value)
                ___m_previousAttack = null;
        }
    }
}
