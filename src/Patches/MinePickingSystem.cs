/*
 * Holds the single auto-mining session as static state, along with the pickaxe handling around it.
 * Starting a session takes three calls in order: CaptureOriginalEquipment, then GetOrEquipPickaxe,
 * then Begin. After that, Tick runs every frame from the local player's Update. It checks the
 * session, retargets to the nearest available node within reach for up to 1.5 seconds when the
 * current one is lost, turns the player toward the stored surface point, and keeps starting
 * attacks. Cancel ends the session and, through RestoreOriginalEquipment, undoes any pickaxe swap
 * and returns a pickaxe taken from the tool slot. Config entries are created lazily on first read.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches;

internal static class MinePickingSystem
{
    /// <summary>
    /// Stay null until EnsureConfig finds a plugin context; until then, readers fall back to their
    /// defaults.
    /// </summary>
    private static ConfigEntry<bool> _enableAutoMining;
    private static ConfigEntry<float> _minePickingMaximumDistance;

    /// <summary>
    /// A session exists while _player and _pickaxe are both set (see Active). Retargeting may
    /// replace _target and _collider during a session.
    /// </summary>
    private static MinePickingInteraction _target;
    private static Collider _collider;
    /// <summary>
    /// Stored in the collider's local space so the aim point moves with the node's transform;
    /// GetSurfacePoint converts it back to world space.
    /// </summary>
    private static Vector3 _localSurfacePoint;
    private static Player _player;
    private static ItemDrop.ItemData _pickaxe;
    private static ItemDrop.ItemData _originalWeapon;
    /// <summary>
    /// The three equipment flags below are set by GetOrEquipPickaxe, read by
    /// RestoreOriginalEquipment, and reset by CaptureOriginalEquipment and ClearEquipmentState.
    /// </summary>
    private static bool _pickaxeWasAutoEquipped;
    private static bool _equipmentCaptured;
    private static bool _pickaxeCheckedOutFromToolSlot;
    /// <summary>
    /// Stays false until Use is seen released after Begin. This keeps the press that started mining
    /// from being read as a second press that cancels it.
    /// </summary>
    private static bool _armedForCancel;
    private static float _nextAttackAttempt;
    /// <summary>
    /// The value -1 means "not set" for this field and for _retargetDeadline.
    /// </summary>
    private static float _firstFailedAttempt = -1f;

    private const float RetargetGraceSeconds = 1.5f;
    private static float _retargetDeadline = -1f;
    /// <summary>
    /// Shared by both overlap queries. Unity fills at most 64 entries, so any colliders beyond that
    /// within reach go unreported.
    /// </summary>
    private static readonly Collider[] NearbyColliders = new Collider[64];

    private static void EnsureConfig()
    {
        BeastRunesPlugin plugin = BeastRunesPlugin.context;

        if (plugin == null)
            return;

        // ??= creates each entry only once; later calls leave the existing entry in place.
        _enableAutoMining ??= plugin.config(
            "Auto Mining",
            "Enable Auto Mining",
            true,
            "Enable Press-E automatic pickaxe mining.",
            true);

        _minePickingMaximumDistance ??= plugin.config(
            "Auto Mining",
            "Maximum Interaction Distance",
            1.1f,
            "Maximum distance from a mineable node to start automatic mining.",
            true);
    }

    internal static bool AutoMiningEnabled
    {
        get
        {
            EnsureConfig();
            // Counts as enabled when the config entry could not be created.
            return _enableAutoMining == null || _enableAutoMining.Value;
        }
    }

    private static float ConfiguredInteractionReach
    {
        get
        {
            EnsureConfig();
            return _minePickingMaximumDistance != null
                ? _minePickingMaximumDistance.Value
                : 1.1f;
        }
    }

    public static bool Active =>
        _player != null &&
        _pickaxe != null;

    public static bool IsTarget(MinePickingInteraction target)
    {
        return Active &&
               target != null &&
               _target != null &&
               _target == target;
    }

    public static ItemDrop.ItemData GetEquippedPickaxe(Player player)
    {
        if (player == null)
            return null;

        return IsUsablePickaxe(player.GetCurrentWeapon())
            ? player.GetCurrentWeapon()
            : null;
    }

    /// <summary>
    /// Returns the best currently usable pickaxe without equipping it.
    /// Prefers the Beast Runes Pickaxe Slot if filled, otherwise falls back to the equipped pickaxe
    /// or the highest-damage usable pickaxe in the player's inventory.
    /// </summary>
    public static ItemDrop.ItemData FindUsablePickaxe(Player player)
    {
        if (player == null)
            return null;

        // Only peeks at the slot here, so a hover check does not move the item; GetOrEquipPickaxe
        // is the path that checks it out.
        ItemDrop.ItemData slotted = ToolSlots.PeekPickaxe();
        if (IsUsablePickaxe(slotted))
            return slotted;

        return FindUsablePickaxeFallback(player);
    }

    private static ItemDrop.ItemData FindUsablePickaxeFallback(Player player)
    {
        if (player == null)
            return null;

        // A pickaxe already in hand is preferred over a stronger one in the inventory.
        ItemDrop.ItemData equipped = GetEquippedPickaxe(player);
        if (equipped != null)
            return equipped;

        var inventory = player.GetInventory();

        if (inventory == null)
            return null;

        var items = inventory.GetAllItems();

        if (items == null || items.Count == 0)
            return null;

        ItemDrop.ItemData best = null;
        // The strict > keeps the first of equally strong pickaxes in inventory order; with pickaxe
        // damages 30, 45 and 45, the first 45 is chosen.
        float bestDamage = float.MinValue;

        foreach (var item in items)
        {
            if (!IsUsablePickaxe(item))
                continue;

            var damages = item.m_shared.m_damages;
            float value = damages.m_pickaxe;

            if (best == null || value > bestDamage)
            {
                best = item;
                bestDamage = value;
            }
        }

        return best;
    }

    /// <summary>
    /// Checks out and equips a pickaxe from the Beast Runes Pickaxe Slot when one is filled.
    /// Otherwise uses an already equipped pickaxe, or equips the best pickaxe from the player's inventory.
    /// </summary>
    public static ItemDrop.ItemData GetOrEquipPickaxe(Player player)
    {
        if (player == null)
            return null;

        _pickaxeCheckedOutFromToolSlot = false;

        ItemDrop.ItemData best = null;
        ItemDrop.ItemData fromSlot = ToolSlots.PeekPickaxe();
        if (IsUsablePickaxe(fromSlot))
        {
            // Checkout can return null or a different item, so the result is validated again.
            best = ToolSlots.CheckoutPickaxe(player);
            if (best != null && IsUsablePickaxe(best))
            {
                _pickaxeCheckedOutFromToolSlot = true;

                // A pickaxe that is already held counts as success. The auto-equipped flag is
                // still set, so a later restore unequips it and returns it to the slot.
                if (player.GetCurrentWeapon() == best ||
                    player.IsItemEquiped(best) ||
                    player.EquipItem(best, true))
                {
                    _pickaxeWasAutoEquipped = true;
                    return best;
                }

                // Equipping failed, so the item goes back to the slot and the inventory fallback
                // is tried.
                ToolSlots.ReturnPickaxeToSlot(player, best);
                _pickaxeCheckedOutFromToolSlot = false;
                best = null;
            }
        }

        best = FindUsablePickaxeFallback(player);

        if (best == null)
            return null;

        // Already in hand: the pickaxe is returned without setting the auto-equipped flag, so a
        // later restore leaves the player's weapons alone.
        if (player.GetCurrentWeapon() == best || player.IsItemEquiped(best))
            return best;

        var inventory = player.GetInventory();
        if (inventory == null || !inventory.ContainsItem(best))
        {
            BeastRunesPlugin.BeastRunesLogger.LogWarning(
                "[MinePicking] Inventory fallback pickaxe was found but is no longer in the player's inventory.");
            return null;
        }

        var equipped = player.GetCurrentWeapon();

        try
        {
            // Frees the hand first. If the equip fails, the old weapon is re-equipped below.
            if (equipped != null && equipped != best && player.IsItemEquiped(equipped))
                player.UnequipItem(equipped, true);

            bool equipResult = player.EquipItem(best, true);
            // The equip return value is not relied on alone; either state check also counts as
            // success.
            bool success = equipResult || player.IsItemEquiped(best) || player.GetCurrentWeapon() == best;

            if (!success)
            {
                // Try to restore weapon if equip failed
                if (equipped != null && inventory.ContainsItem(equipped))
                    player.EquipItem(equipped, true);

                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    $"[MinePicking] Failed equipping inventory fallback pickaxe '{best.m_shared.m_name}'.");

                return null;
            }
        }
        catch (System.Exception ex)
        {
            // Restore weapon on exception
            if (equipped != null && inventory.ContainsItem(equipped))
            {
                try
                {
                    player.EquipItem(equipped, true);
                }
                catch
                {
                    // swallow
                }
            }

            BeastRunesPlugin.BeastRunesLogger.LogWarning(
                $"[MinePicking] Inventory fallback pickaxe equip failed: {ex.Message}");

            return null;
        }

        // Set only after a successful swap, which is what lets RestoreOriginalEquipment undo it.
        _pickaxeWasAutoEquipped = true;

        BeastRunesPlugin.BeastRunesLogger.LogDebug(
            $"[MinePicking] Equipped inventory fallback pickaxe '{best.m_shared.m_name}'.");

        return best;
    }

    /// <summary>
    /// Captures the player's pre-mining held weapon before GetOrEquipPickaxe replaces it.
    /// Must be called BEFORE GetOrEquipPickaxe in the interaction path.
    /// </summary>
    public static void CaptureOriginalEquipment(Player player)
    {
        // Clears all four flags first, so state left over from an earlier attempt cannot carry
        // into this one.
        _originalWeapon = null;
        _pickaxeWasAutoEquipped = false;
        _equipmentCaptured = false;
        _pickaxeCheckedOutFromToolSlot = false;

        if (player == null)
            return;

        _originalWeapon = player.GetCurrentWeapon();
        _equipmentCaptured = true;
    }

    internal static void RestoreOriginalEquipment(Player player, ItemDrop.ItemData pickaxe)
    {
        // Equipment is only touched when a capture happened and this code did the equipping. The
        // flags are cleared on every path.
        if (!_equipmentCaptured || !_pickaxeWasAutoEquipped || player == null)
        {
            ClearEquipmentState();
            return;
        }

        try
        {
            if (pickaxe != null && player.IsItemEquiped(pickaxe))
                player.UnequipItem(pickaxe, true);

            // A null original weapon means the hands were empty, so the pickaxe is only
            // unequipped.
            if (_originalWeapon != null)
                player.EquipItem(_originalWeapon, true);
        }
        catch (System.Exception ex)
        {
            BeastRunesPlugin.BeastRunesLogger.LogDebug(
                $"Could not restore previous weapon after mining: {ex.Message}");
        }

        // Check the pickaxe back into the Beast Runes Pickaxe Slot
        if (_pickaxeCheckedOutFromToolSlot && pickaxe != null)
            ToolSlots.ReturnPickaxeToSlot(player, pickaxe);

        ClearEquipmentState();
    }

    private static void ClearEquipmentState()
    {
        _originalWeapon = null;
        _pickaxeWasAutoEquipped = false;
        _equipmentCaptured = false;
        _pickaxeCheckedOutFromToolSlot = false;
    }

    private static bool IsUsablePickaxe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return false;

        // Needs the pickaxe skill, positive pickaxe damage, a primary attack, and durability left
        // when the item uses durability.
        return item.m_shared.m_skillType == Skills.SkillType.Pickaxes &&
               item.m_shared.m_damages.m_pickaxe > 0f &&
               item.HavePrimaryAttack() &&
               (!item.m_shared.m_useDurability || item.m_durability > 0f);
    }

    private static float GetInteractionReach()
    {
        float reach = ConfiguredInteractionReach;

        // Examples: a configured 10 becomes 4, 0.2 becomes 0.5, and the default 1.1 stays as it
        // is.
        return Mathf.Clamp(reach, 0.5f, 4f);
    }

    public static bool IsColliderNearby(Player player, Collider collider)
    {
        if (player == null || collider == null || !collider.enabled)
            return false;

        // Asks whether the collider overlaps a sphere of reach radius around the player's centre.
        // ~0 covers every layer and triggers are ignored, so a trigger-only collider never counts
        // as nearby.
        var count = Physics.OverlapSphereNonAlloc(
            player.GetCenterPoint(),
            GetInteractionReach(),
            NearbyColliders,
            ~0,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < count; i++)
        {
            if (NearbyColliders[i] == collider)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only if the camera's forward ray hits this collider within 50 units. Otherwise
    /// point keeps its fallback: the bounds centre, or zero when the collider is null.
    /// </summary>
    public static bool TryGetCrosshairPoint(Player player, Collider collider, out Vector3 point)
    {
        point = collider != null
            ? collider.bounds.center
            : Vector3.zero;

        if (player == null ||
            collider == null ||
            !collider.enabled ||
            GameCamera.instance == null)
        {
            return false;
        }

        Transform cameraTransform = GameCamera.instance.transform;
        Ray crosshairRay = new Ray(
            cameraTransform.position,
            cameraTransform.forward);

        if (!collider.Raycast(crosshairRay, out RaycastHit hit, 50f))
            return false;

        point = hit.point;
        return true;
    }

    public static void Begin(
        MinePickingInteraction target,
        Collider collider,
        Vector3 surfacePoint,
        Player player,
        ItemDrop.ItemData pickaxe)
    {
        if (target == null || collider == null || player == null || pickaxe == null)
            return;

        if (Active)
            Cancel(false);

        _target = target;
        _collider = collider;
        _localSurfacePoint = collider.transform.InverseTransformPoint(surfacePoint);
        _player = player;
        _pickaxe = pickaxe;
        _armedForCancel = false;
        // A zero delay means the first Tick may attack at once; -1 clears the failure window and
        // the retarget window.
        _nextAttackAttempt = 0f;
        _firstFailedAttempt = -1f;
        _retargetDeadline = -1f;

        BeastRunesPlugin.BeastRunesLogger.LogInfo(
            $"Started mining '{target.gameObject.name}' with '{pickaxe.m_shared.m_name}'.");
    }

    public static void Tick()
    {
        if (!Active)
            return;

        if (!CanContinueMiningSession())
        {
            Cancel(false);
            return;
        }

        // Example: the target is lost at t=10, so the deadline becomes 11.5. Any tick before then
        // may find a new node; if none is found by 11.5, the session is cancelled.
        if (!HasValidCurrentTarget())
        {
            if (_retargetDeadline < 0f)
                _retargetDeadline = Time.time + RetargetGraceSeconds;

            if (TryRetargetMineable())
            {
                _retargetDeadline = -1f;
            }
            else
            {
                // Keep the previous valid target for a short grace period.
                if (Time.time >= _retargetDeadline)
                    Cancel(false);

                return;
            }
        }
        else
        {
            _retargetDeadline = -1f;
        }

        // Runs after a possible retarget, so the new target's availability and reach are checked
        // too.
        if (!StillValid())
        {
            Cancel(false);
            return;
        }

        if (!_armedForCancel)
        {
            if (!ZInput.GetButton("Use"))
                _armedForCancel = true;
        }
        else if (ZInput.GetButtonDown("Use"))
        {
            Cancel(false);
            return;
        }

        if (ZInput.GetButtonDown("Attack"))
        {
            Cancel(false);
            return;
        }

        if (_player.InAttack())
            return;

        if (Time.time < _nextAttackAttempt)
            return;

        FaceTarget();

        // false asks for the primary attack, the same one IsUsablePickaxe requires.
        bool started = _player.StartAttack(null, false);
        // Retries are spaced 0.12 s apart whether or not the attack started.
        _nextAttackAttempt = Time.time + 0.12f;

        if (started)
        {
            _firstFailedAttempt = -1f;
        }
        else
        {
            if (_firstFailedAttempt < 0f)
                _firstFailedAttempt = Time.time;

            // Example: the first failure is at t=5.0 and retries follow every 0.12 s. The first
            // failure after t=6.0 shows the message and cancels, while any success before then
            // resets the window.
            if (Time.time - _firstFailedAttempt > 1f)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Unable to continue mining");
                }

                Cancel(false);
            }
        }
    }

    private static bool CanContinueMiningSession()
    {
        if (_player == null || _pickaxe == null)
            return false;

        if (!AutoMiningEnabled)
            return false;

        if (_player != Player.m_localPlayer || _player.IsDead())
            return false;

        // Switching weapons by hand, or the pickaxe wearing out, ends the session.
        if (_player.GetCurrentWeapon() != _pickaxe || !IsUsablePickaxe(_pickaxe))
            return false;

        if (_player.InDodge() || _player.IsStaggering() || _player.IsKnockedBack())
            return false;

        // Any movement input ends the session; the 0.01 threshold on the squared length equals a
        // length of 0.1.
        if (_player.GetMoveDir().sqrMagnitude > 0.01f)
            return false;

        return true;
    }

    private static bool HasValidCurrentTarget()
    {
        return _target != null &&
               _collider != null &&
               _collider.enabled &&
               _target.IsAvailable() &&
               IsColliderNearby(_player, _collider);
    }

    private static bool TryRetargetMineable()
    {
        if (_player == null)
            return false;

        var count = Physics.OverlapSphereNonAlloc(
            _player.GetCenterPoint(),
            GetInteractionReach(),
            NearbyColliders,
            ~0,
            QueryTriggerInteraction.Ignore);

        MinePickingInteraction bestTarget = null;
        Collider bestCollider = null;
        float bestDistance = float.MaxValue;

        for (int i = 0; i < count; i++)
        {
            var candidate = NearbyColliders[i];

            if (candidate == null || !candidate.enabled)
                continue;

            var point = candidate.GetComponent<MinePickingInteractionPoint>();

            if (point == null || point.Target == null || !point.Target.IsAvailable())
                continue;

            // Uses squared distances to bounds centres, which rank candidates the same as real
            // distances. On a tie, the first collider found is kept.
            float distance = (candidate.bounds.center - _player.GetCenterPoint()).sqrMagnitude;

            if (distance >= bestDistance)
                continue;

            bestDistance = distance;
            bestTarget = point.Target;
            bestCollider = candidate;
        }

        if (bestTarget == null || bestCollider == null)
            return false;

        _target = bestTarget;
        _collider = bestCollider;

        // When the camera ray misses the new collider, the point on it closest to the player's
        // centre is used as the aim point.
        if (!TryGetCrosshairPoint(_player, _collider, out var surfacePoint))
            surfacePoint = _collider.ClosestPoint(_player.GetCenterPoint());

        _localSurfacePoint = _collider.transform.InverseTransformPoint(surfacePoint);

        BeastRunesPlugin.BeastRunesLogger.LogInfo(
            $"Mining target transitioned to '{_target.gameObject.name}'.");

        return true;
    }

    private static bool StillValid()
    {
        if (_target == null ||
            _collider == null ||
            _player == null ||
            _pickaxe == null)
        {
            return false;
        }

        if (!AutoMiningEnabled)
            return false;

        if (_player != Player.m_localPlayer)
            return false;

        if (_player.IsDead())
            return false;

        if (!_target.IsAvailable())
            return false;

        if (_player.GetCurrentWeapon() != _pickaxe)
            return false;

        if (!IsUsablePickaxe(_pickaxe))
            return false;

        if (_player.InDodge())
            return false;

        if (_player.IsStaggering())
            return false;

        if (_player.IsKnockedBack())
            return false;

        if (_player.GetMoveDir().sqrMagnitude > 0.01f)
            return false;

        if (!IsColliderNearby(_player, _collider))
            return false;

        return true;
    }

    private static Vector3 GetSurfacePoint()
    {
        if (_collider == null)
            return Vector3.zero;

        return _collider.transform.TransformPoint(_localSurfacePoint);
    }

    private static void FaceTarget()
    {
        if (_player == null)
            return;

        Vector3 direction = GetSurfacePoint() - _player.transform.position;
        // Flattening makes the player turn only horizontally. A node almost straight above or
        // below leaves a near-zero vector, and turning is skipped.
        direction.y = 0f;

        if (direction.sqrMagnitude <= 0.001f)
            return;

        _player.SetLookDir(direction.normalized, 0.08f);
    }

    public static void Cancel(bool notify)
    {
        if (!Active)
            return;

        if (notify && _player != null)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Stopped mining");
            }
        }

        string targetName = _target != null
            ? _target.gameObject.name
            : "Unknown";

        BeastRunesPlugin.BeastRunesLogger.LogInfo(
            $"Stopped mining '{targetName}'.");

        // Must run before the fields below are cleared, because it needs _player and _pickaxe; it
        // also clears the equipment flags.
        RestoreOriginalEquipment(_player, _pickaxe);

        _target = null;
        _collider = null;
        _localSurfacePoint = Vector3.zero;
        _player = null;
        _pickaxe = null;
        _armedForCancel = false;
        _nextAttackAttempt = 0f;
        _firstFailedAttempt = -1f;
        _retargetDeadline = -1f;
    }
}
