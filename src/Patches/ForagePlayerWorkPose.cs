/*
 * Holds the local player in a crouched, stationary pose while a timed foraging action runs. Begin
 * records the player, plays a start sound, forces crouch and pins the player's horizontal
 * position. Tick reapplies crouch and the position lock each frame, but only for the player that
 * Begin recorded. End releases the crouch, zeroes horizontal velocity and clears the record.
 * Crouch and move-direction members are reached by reflection, and each reflective step is wrapped
 * so that a failure logs at debug level instead of throwing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches
{
    internal static class ForagePlayerWorkPose
    {
        /// <summary>
        /// Resolved once when the type initialises. It is null if Player has no such method, and
        /// ForceCrouch then writes PlayerCrouchField directly.
        /// </summary>
        private static readonly MethodInfo SetCrouchMethod =
            AccessTools.Method(typeof(Player), "SetCrouch", new[] { typeof(bool) });

        /// <summary>
        /// Only used when SetCrouchMethod could not be resolved.
        /// </summary>
        private static readonly FieldInfo PlayerCrouchField =
            AccessTools.Field(typeof(Player), "m_crouch");

        /// <summary>
        /// Zeroed on every lock so the character's own movement input cannot steer it while the
        /// pose holds.
        /// </summary>
        private static readonly FieldInfo CharacterMoveDirField =
            AccessTools.Field(typeof(Character), "m_moveDir");

        // Played when the harvesting pose starts.
        private const string StartSfxPrefab = "sfx_build_cultivator";

        // Set in Begin() only for the local player, so the per-frame Tick lock
        // is scoped to that one player.
        private static Player _activePlayer;

        public static void Begin(Player player, Vector3 lockPosition)
        {
            // Remote players are ignored, so _activePlayer only ever holds the local player.
            if (player == null || player != Player.m_localPlayer)
                return;

            _activePlayer = player;

            PlayStartSfx(player);

            ForceCrouch(player, true);
            LockMovement(player, lockPosition);
        }

        public static void Tick(Player player, Vector3 lockPosition)
        {
            // Comparing against _activePlayer makes Tick a no-op before Begin and after End, even
            // for the local player.
            if (player == null || player != Player.m_localPlayer || player != _activePlayer)
                return;

            ForceCrouch(player, true);
            LockMovement(player, lockPosition);
        }

        public static void End(Player player)
        {
            // A null player still clears the record, so a later Tick cannot act on a stale
            // reference.
            if (player == null)
            {
                _activePlayer = null;
                return;
            }

            ForceCrouch(player, false);

            // Only horizontal velocity is removed, so the player does not slide out of the
            // finished pose. Vertical velocity is kept so falling or landing continues.
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                Vector3 velocity = rb.velocity;
                velocity.x = 0f;
                velocity.z = 0f;
                rb.velocity = velocity;
            }

            _activePlayer = null;
        }

        private static void PlayStartSfx(Player player)
        {
            try
            {
                // Without a ZNetScene there is no prefab lookup, so the sound is skipped without a
                // warning.
                if (ZNetScene.instance == null)
                    return;

                GameObject prefab = ZNetScene.instance.GetPrefab(StartSfxPrefab);
                if (prefab == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning(
                        $"Could not find forage start SFX prefab '{StartSfxPrefab}'.");
                    return;
                }

                // Spawns a copy of the sound prefab at the player's current position with no
                // rotation.
                UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
            }
            catch (Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug(
                    "Forage start SFX could not play: " + ex.Message);
            }
        }

        private static void ForceCrouch(Player player, bool crouch)
        {
            if (player == null)
                return;

            try
            {
                if (SetCrouchMethod != null)
                {
                    // Returns here so the field fallback is not also written once the method has
                    // run.
                    SetCrouchMethod.Invoke(player, new object[] { crouch });
                    return;
                }

                if (PlayerCrouchField != null)
                    PlayerCrouchField.SetValue(player, crouch);
            }
            catch (Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug(
                    "Could not force harvesting crouch state: " + ex.Message);
            }
        }

        private static void LockMovement(Player player, Vector3 lockPosition)
        {
            if (player == null)
                return;

            try
            {
                if (CharacterMoveDirField != null)
                    CharacterMoveDirField.SetValue(player, Vector3.zero);

                Rigidbody rb = player.GetComponent<Rigidbody>();

                if (rb != null)
                {
                    Vector3 velocity = rb.velocity;
                    velocity.x = 0f;
                    velocity.z = 0f;
                    rb.velocity = velocity;
                }

                // Only X and Z are pinned, and Y stays free so the player keeps following the
                // ground. For example, a player at (10.3, 5, 4.1) locked to (10, 2, 4) ends up at
                // (10, 5, 4).
                Vector3 position = player.transform.position;
                position.x = lockPosition.x;
                position.z = lockPosition.z;
                player.transform.position = position;
            }
            catch (Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug(
                    "Could not lock player during harvesting: " + ex.Message);
            }
        }
    }
}
