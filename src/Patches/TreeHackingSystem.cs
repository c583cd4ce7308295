/*
 * Holds the state of at most one tree hack at a time in static fields, together with the weapon
 * swapping around it and a small health HUD. Begin records the target, the aimed point in the
 * collider's local space, the player and the axe. Tick is called every frame from the
 * Player.Update patch: it rechecks validity, handles Use and Attack presses that cancel, and
 * restarts the axe attack whenever the player is not already attacking. On the equipment side,
 * CaptureOriginalEquipment must run before GetOrEquipAxe. Cancel or an aborted start queues a
 * restore, which TickPendingEquipmentRestore later carries out and which also returns any
 * tool-slot axe. The HUD draws a ring at screen centre through IMGUI and repaints its texture only
 * when health or colour changes.
 */
using System;
using UnityEngine;

namespace BeastRunes.Patches
{
    internal static class TreeHackingSystem
    {
        /// <summary>
        /// Radius, in world units, of the sphere around the player's centre point used for every
        /// reach check.
        /// </summary>
        private const float InteractionReach = 1.1f;
        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc. Only the first 64 overlaps it returns are
        /// searched for the target collider.
        /// </summary>
        private static readonly Collider[] NearbyColliders = new Collider[64];

        private static TreeHackingInteraction _target;
        private static Collider _collider;
        /// <summary>
        /// Kept in the collider's local space so the facing point follows the collider if it moves
        /// or rotates.
        /// </summary>
        private static Vector3 _localSurfacePoint;
        private static Player _player;
        private static ItemDrop.ItemData _axe;
        private static ItemDrop.ItemData _originalWeapon;
        /// <summary>
        /// True only when GetOrEquipAxe put the axe in the player's hand or took it from the tool
        /// slot. A later restore happens only in that case.
        /// </summary>
        private static bool _axeWasAutoEquipped;
        private static bool _equipmentCaptured;
        private static bool _axeCheckedOutFromToolSlot;
        /// <summary>
        /// Together with the two times below, this forms the restore window: no swap before
        /// _restoreNotBefore, and giving up at _restoreGiveUpAt.
        /// </summary>
        private static bool _restoreEquipmentPending;
        private static float _restoreNotBefore;
        private static float _restoreGiveUpAt;
        /// <summary>
        /// False right after Begin, so the Use press that started the hack cannot also cancel it.
        /// </summary>
        private static bool _armedForCancel;
        private static float _nextAttackAttempt;
        /// <summary>
        /// Below 0 means no failed attack is being timed.
        /// </summary>
        private static float _firstFailedAttempt = -1.0f;

        public static bool Active => _target != null;

        public static bool IsTarget(TreeHackingInteraction target) => Active && _target == target;

        /// <summary>
        /// Read by the StartAttack prefix to tell a swing from this system apart from a manual one.
        /// </summary>
        public static bool IsAutoChoppingWithAxe()
        {
            return Active
                && _player != null
                && _player == Player.m_localPlayer
                && _axe != null
                && IsUsableAxe(_axe);
        }

        /// <summary>
        /// Resets all restore bookkeeping, which also drops a restore still pending from an earlier
        /// hack. A null player leaves nothing captured. _player and _axe are not touched here.
        /// </summary>
        public static void CaptureOriginalEquipment(Player player)
        {
            // A new swing action is starting. Do not restore the weapon from a previous
            // hack until the completely new tree has had a chance to start and possibly
            // capture a newly equipped axe itself.
            _originalWeapon = null;
            _axeWasAutoEquipped = false;
            _equipmentCaptured = false;
            _axeCheckedOutFromToolSlot = false;
            _restoreEquipmentPending = false;
            _restoreNotBefore = 0f;
            _restoreGiveUpAt = 0f;

            if (player == null)
            {
                return;
            }

            // Captures the item in hand at the moment Use was pressed. It may be null, and the
            // restore then leaves the hands empty.
            _originalWeapon = player.GetCurrentWeapon();
            _equipmentCaptured = true;
        }

        /// <summary>
        /// Acts only on an axe taken from the tool slot. The flag stays set if the slot refuses the
        /// axe, so later calls try again.
        /// </summary>
        private static void ReturnCheckedOutAxeToToolSlot()
        {
            if (!_axeCheckedOutFromToolSlot || _player == null || _axe == null)
            {
                return;
            }

            if (ToolSlots.ReturnAxeToSlot(_player, _axe))
            {
                _axeCheckedOutFromToolSlot = false;
            }
        }

        private static void ClearOriginalEquipment()
        {
            _originalWeapon = null;
            _axeWasAutoEquipped = false;
            _equipmentCaptured = false;
            // An axe the slot refused stays checked out, and the pending restore tries its
            // return again on later ticks.
            _restoreEquipmentPending = _axeCheckedOutFromToolSlot;
            _restoreNotBefore = 0f;
            _restoreGiveUpAt = 0f;

            // A running hack still reads _player and _axe in Tick, so they are kept while Active,
            // and the retried return needs them too.
            if (!Active && !_axeCheckedOutFromToolSlot)
            {
                _player = null;
                _axe = null;
            }
        }

        public static ItemDrop.ItemData GetEquippedAxe(Player player)
        {
            if (player == null)
            {
                return null;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            return IsUsableAxe(weapon) ? weapon : null;
        }

        /// <summary>
        /// Used for the hover text. It only peeks at the tool-slot axe, so nothing moves while the
        /// player is merely looking.
        /// </summary>
        public static ItemDrop.ItemData FindUsableAxe(Player player)
        {
            if (player == null)
            {
                return null;
            }

            ItemDrop.ItemData reserved = ToolSlots.PeekAxe();
            if (IsUsableAxe(reserved))
            {
                return reserved;
            }

            return FindUsableAxeFallback(player);
        }

        /// <summary>
        /// Prefers the axe already in hand. Otherwise it picks the inventory axe with the highest
        /// chop damage, and on a tie the first one found wins. Example: chop values 35, 60 and 60
        /// select the first 60.
        /// </summary>
        private static ItemDrop.ItemData FindUsableAxeFallback(Player player)
        {
            if (player == null)
            {
                return null;
            }

            ItemDrop.ItemData equipped = GetEquippedAxe(player);
            if (equipped != null)
            {
                return equipped;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            var items = inventory.GetAllItems();
            if (items == null || items.Count == 0)
            {
                return null;
            }

            ItemDrop.ItemData best = null;
            float bestDamage = float.MinValue;

            foreach (ItemDrop.ItemData item in items)
            {
                if (!IsUsableAxe(item))
                {
                    continue;
                }

                float chop = item.m_shared.m_damages.m_chop;
                if (best == null || chop > bestDamage)
                {
                    best = item;
                    bestDamage = chop;
                }
            }

            return best;
        }

        /// <summary>
        /// Tries the tool-slot axe first, then the best inventory axe. The checked-out flag is
        /// reset at entry so it reflects only this call.
        /// </summary>
        public static ItemDrop.ItemData GetOrEquipAxe(Player player)
        {
            if (player == null)
            {
                return null;
            }

            _axeCheckedOutFromToolSlot = false;

            // If a valid axe is preassigned to a tool slot, keep it out of the inventory while
            // it is equipped. Falling back to an ordinary pickaxe or other unrelated tool would
            // remove the protected axe from the slot and make the hot-return feature ineffective.
            ItemDrop.ItemData axe = null;
            ItemDrop.ItemData reserved = ToolSlots.PeekAxe();
            if (IsUsableAxe(reserved))
            {
                axe = ToolSlots.CheckoutAxe(player);
                if (axe != null && IsUsableAxe(axe))
                {
                    _axeCheckedOutFromToolSlot = true;
                    // Short-circuits, so EquipItem runs only when the axe is not already in hand.
                    // The slot axe counts as auto-equipped even if it was already held, because it
                    // left the slot and must go back.
                    if (player.GetCurrentWeapon() == axe || player.IsItemEquiped(axe) || player.EquipItem(axe, true))
                    {
                        _axeWasAutoEquipped = true;
                        return axe;
                    }

                    // Do not leave the exact axe unresolved. It will be found again on the next
                    // attempt and this avoids a delayed/repeated equip failing to remove the item
                    // from its fixed slot.
                    ToolSlots.ReturnAxeToSlot(player, axe);
                    _axeCheckedOutFromToolSlot = false;
                    axe = null;
                }
            }

            axe = FindUsableAxeFallback(player);
            if (axe == null)
            {
                return null;
            }

            // An inventory axe already in hand leaves _axeWasAutoEquipped false, so stopping later
            // changes nothing about the player's equipment.
            if (player.GetCurrentWeapon() == axe || player.IsItemEquiped(axe))
            {
                return axe;
            }

            // Equip the inventory axe through the regular equip path and restore any
            // previous weapon if that fails.
            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(axe))
            {
                BeastRunesPlugin.BeastRunesLogger.LogWarning("[TreeHacking] Inventory fallback axe was found but is no longer in the player's inventory.");
                return null;
            }

            ItemDrop.ItemData previousWeapon = player.GetCurrentWeapon();

            try
            {
                // The old weapon is unequipped first so the axe goes into a free hand. That same
                // weapon is re-equipped if the swap fails.
                if (previousWeapon != null && previousWeapon != axe && player.IsItemEquiped(previousWeapon))
                {
                    player.UnequipItem(previousWeapon, true);
                }

                bool attemptedEquip = player.EquipItem(axe, true);
                // Success is accepted from either the EquipItem result or the resulting equipped
                // state.
                bool equipped = attemptedEquip || player.IsItemEquiped(axe) || player.GetCurrentWeapon() == axe;
                if (!equipped)
                {
                    if (previousWeapon != null && inventory.ContainsItem(previousWeapon))
                    {
                        player.EquipItem(previousWeapon, true);
                    }

                    BeastRunesPlugin.BeastRunesLogger.LogWarning("[TreeHacking] Failed equipping inventory fallback axe '" + axe.m_shared.m_name + "'.");
                    return null;
                }
            }
            catch (Exception exception)
            {
                if (previousWeapon != null && inventory.ContainsItem(previousWeapon))
                {
                    try
                    {
                        player.EquipItem(previousWeapon, true);
                    }
                    catch
                    {
                    }
                }

                BeastRunesPlugin.BeastRunesLogger.LogWarning("[TreeHacking] Inventory fallback axe equip failed: " + exception.Message);
                return null;
            }

            _axeWasAutoEquipped = true;
            BeastRunesPlugin.BeastRunesLogger.LogDebug("[TreeHacking] Equipped inventory fallback axe '" + axe.m_shared.m_name + "'.");
            return axe;
        }

        /// <summary>
        /// An item counts as a usable axe only when it uses the Axes skill, has chop damage above 0
        /// and a primary attack, and, if it wears out, has durability left.
        /// </summary>
        private static bool IsUsableAxe(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            return item.m_shared.m_skillType == Skills.SkillType.Axes
                && item.m_shared.m_damages.m_chop > 0f
                && item.HavePrimaryAttack()
                && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        /// <summary>
        /// Casts a sphere over all layers and ignores triggers. True only when the given collider
        /// is among the hits, so a disabled or distant collider fails.
        /// </summary>
        public static bool IsColliderNearby(Player player, Collider collider)
        {
            if (player == null || collider == null || !collider.enabled)
            {
                return false;
            }

            Vector3 origin = player.GetCenterPoint();
            int count = Physics.OverlapSphereNonAlloc(origin, InteractionReach, NearbyColliders, ~0, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                if (NearbyColliders[i] == collider)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool TryGetCrosshairPoint(Player player, Collider collider, out Vector3 point)
        {
            // The default is set before any check, so callers always get a usable point even when
            // this returns false.
            point = collider != null ? collider.bounds.center : Vector3.zero;

            if (player == null || collider == null || !collider.enabled || GameCamera.instance == null)
            {
                return false;
            }

            Transform cameraTransform = GameCamera.instance.transform;
            var ray = new Ray(cameraTransform.position, cameraTransform.forward);
            // Tests the camera's forward ray against this one collider only, out to 50 units, so
            // other objects in the way do not block the hit.
            if (!collider.Raycast(ray, out RaycastHit hit, 50.0f))
            {
                return false;
            }

            point = hit.point;
            return true;
        }

        /// <summary>
        /// Any null argument means nothing starts. An active hack is cancelled first, so its HUD
        /// and equipment restore go through the normal stop path before the fields are overwritten.
        /// </summary>
        public static void Begin(TreeHackingInteraction target, Collider collider, Vector3 surfacePoint, Player player, ItemDrop.ItemData axe)
        {
            if (target == null || collider == null || player == null || axe == null)
            {
                return;
            }

            if (Active)
            {
                Cancel(false);
            }

            _target = target;
            _collider = collider;
            _localSurfacePoint = collider.transform.InverseTransformPoint(surfacePoint);
            _player = player;
            _axe = axe;
            _armedForCancel = false;
            _nextAttackAttempt = 0f;
            _firstFailedAttempt = -1.0f;

            TreeHackingHealthHud.Show(target);
            BeastRunesPlugin.BeastRunesLogger.LogInfo("Started hacking '" + target.gameObject.name + "' with '" + axe.m_shared.m_name + "'.");
        }

        /// <summary>
        /// Order per frame: validity, then the HUD, then cancel inputs, then the attack. A new
        /// attack is tried only when no attack is running and at least 0.12 seconds have passed
        /// since the last try. Failed starts are timed from the first one. Example: a first failure
        /// at 10.00 with retries every 0.12 seconds cancels at the first failing try more than 1
        /// second later, about 11.08.
        /// </summary>
        public static void Tick()
        {
            if (!Active)
            {
                return;
            }

            if (!StillValid())
            {
                Cancel(false);
                return;
            }

            TreeHackingHealthHud.Update(_target, GetSurfacePoint());

            // Disarm after the Use press which started hacking. Releasing Use arms toggle cancel.
            if (!_armedForCancel)
            {
                // Use must be seen released once before a later press counts as a toggle.
                if (!ZInput.GetButton("Use"))
                {
                    _armedForCancel = true;
                }
            }
            else if (ZInput.GetButtonDown("Use"))
            {
                Cancel(false);
                return;
            }

            // A manual attack press always ends the hack, so the player's own swing takes over.
            if (ZInput.GetButtonDown("Attack"))
            {
                Cancel(false);
                return;
            }

            if (_player.InAttack())
            {
                return;
            }

            if (Time.time < _nextAttackAttempt)
            {
                return;
            }

            FaceTarget();

            // The result is stored before branching because a false result feeds the failure timer
            // below.
            bool attacked = _player.StartAttack(null, false);
            _nextAttackAttempt = Time.time + 0.12f;

            if (attacked)
            {
                _firstFailedAttempt = -1.0f;
            }
            else
            {
                if (_firstFailedAttempt < 0.0f)
                {
                    _firstFailedAttempt = Time.time;
                }
                else if (Time.time - _firstFailedAttempt > 1.0f)
                {
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Unable to continue hacking");
                    }

                    Cancel(false);
                }
            }
        }

        /// <summary>
        /// Ends the hack on any missing piece or a change of local player, and when the target is
        /// no longer available. It also ends on a weapon swap or a worn-out axe, on a dodge,
        /// stagger or knockback, and on any movement input above a magnitude of 0.1. The final test
        /// is the same reach check used to start.
        /// </summary>
        private static bool StillValid()
        {
            if (_target == null || _collider == null || _player == null || _axe == null)
            {
                return false;
            }

            if (_player != Player.m_localPlayer)
            {
                return false;
            }

            if (_player.IsDead())
            {
                return false;
            }

            if (!_target.IsAvailable())
            {
                return false;
            }

            if (_player.GetCurrentWeapon() != _axe)
            {
                return false;
            }

            if (!IsUsableAxe(_axe))
            {
                return false;
            }

            if (_player.InDodge())
            {
                return false;
            }

            if (_player.IsStaggering())
            {
                return false;
            }

            if (_player.IsKnockedBack())
            {
                return false;
            }

            if (_player.GetMoveDir().sqrMagnitude > 0.01f)
            {
                return false;
            }

            return IsColliderNearby(_player, _collider);
        }

        private static Vector3 GetSurfacePoint()
        {
            if (_collider == null)
            {
                return Vector3.zero;
            }

            return _collider.transform.TransformPoint(_localSurfacePoint);
        }

        /// <summary>
        /// Turns only in the horizontal plane. Nothing happens when the point is within about 0.03
        /// units of the player's position, where no direction can be taken.
        /// </summary>
        private static void FaceTarget()
        {
            if (_player == null)
            {
                return;
            }

            Vector3 direction = GetSurfacePoint() - _player.transform.position;
            direction.y = 0f;

            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            _player.SetLookDir(direction.normalized, 0.08f);
        }

        /// <summary>
        /// Stores the player and axe so later ticks and the tool-slot return can reach them.
        /// Without a capture or an auto-equipped axe, there is nothing to swap back, so it only
        /// returns any checked-out axe and clears.
        /// </summary>
        internal static void QueueOriginalEquipmentRestore(Player player, ItemDrop.ItemData axe)
        {
            _player = player;
            _axe = axe;

            // If the player already had the axe equipped, leave their build untouched.
            if (!_equipmentCaptured || !_axeWasAutoEquipped || _player == null)
            {
                ReturnCheckedOutAxeToToolSlot();
                ClearOriginalEquipment();
                return;
            }

            // The normal action from starting the hack is still finishing right now.
            // Wait for that pipeline/animation to settle before swapping weapons.
            _restoreEquipmentPending = true;
            // The swap may happen from 0.2 seconds on, and after 2 seconds a failed restore is
            // given up.
            _restoreNotBefore = Time.time + 0.2f;
            _restoreGiveUpAt = Time.time + 2.0f;
        }

        /// <summary>
        /// Runs every frame for the local player and does nothing until a restore is pending, the
        /// delay has passed and no attack, dodge, stagger or knockback is in progress.
        /// </summary>
        public static void TickPendingEquipmentRestore(Player player)
        {
            if (!_restoreEquipmentPending || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            if (Time.time < _restoreNotBefore)
            {
                return;
            }

            // Do not swap weapons during another attack or transition.
            if (player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsKnockedBack())
            {
                return;
            }

            TryRestorePreviousWeapon();
        }

        /// <summary>
        /// Tries to undo the auto-equip. If the hands were empty before, the axe is simply
        /// unequipped. If the player picked a different weapon meanwhile, that choice stays.
        /// Otherwise the axe comes off and the original goes back on. A failed or throwing attempt
        /// keeps the restore pending for the next tick until the give-up time. Every exit that
        /// finishes also returns a tool-slot axe.
        /// </summary>
        private static void TryRestorePreviousWeapon()
        {
            if (!_restoreEquipmentPending || !_equipmentCaptured || !_axeWasAutoEquipped || _player == null)
            {
                ReturnCheckedOutAxeToToolSlot();
                ClearOriginalEquipment();
                return;
            }

            if (_originalWeapon == null)
            {
                try
                {
                    if (_axe != null && _player.IsItemEquiped(_axe))
                    {
                        _player.UnequipItem(_axe, true);
                    }
                }
                catch
                {
                }

                ReturnCheckedOutAxeToToolSlot();
                ClearOriginalEquipment();
                return;
            }

            try
            {
                var current = _player.GetCurrentWeapon();
                if (current != null && _axe != null && current != _axe && current != _originalWeapon)
                {
                    // The player manually changed weapons while this delayed restore was pending.
                    // Keep that newly chosen weapon and do not overwrite it.
                    ReturnCheckedOutAxeToToolSlot();
                    ClearOriginalEquipment();
                    return;
                }

                if (_axe != null && _player.IsItemEquiped(_axe))
                {
                    _player.UnequipItem(_axe, true);
                }

                // The original may already be back in hand, for example when it was held in the
                // other hand alongside the axe. In that case no equip call is made.
                bool restored = _player.IsItemEquiped(_originalWeapon);
                if (!restored)
                {
                    _player.EquipItem(_originalWeapon, true);
                    restored = _player.IsItemEquiped(_originalWeapon) || _player.GetCurrentWeapon() == _originalWeapon;
                }

                if (restored)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogDebug("Restored previous weapon '" + _originalWeapon.m_shared.m_name + "' after automatic chopping.");
                    ReturnCheckedOutAxeToToolSlot();
                    ClearOriginalEquipment();
                    return;
                }
            }
            catch (Exception exception)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug("Previous weapon restore attempt was delayed: " + exception.Message);
            }

            if (Time.time >= _restoreGiveUpAt)
            {
                BeastRunesPlugin.BeastRunesLogger.LogWarning("Could not restore the previous weapon after automatic chopping.");
                ReturnCheckedOutAxeToToolSlot();
                ClearOriginalEquipment();
            }
        }

        /// <summary>
        /// QueueOriginalEquipmentRestore runs while the target is still set. This keeps
        /// ClearOriginalEquipment from dropping _player and _axe, which are then cleared below only
        /// when no restore is pending.
        /// </summary>
        public static void Cancel(bool notify)
        {
            if (!Active)
            {
                return;
            }

            if (notify && _player != null)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Stopped hacking");
                }
            }

            string targetName = _target != null ? _target.gameObject.name : "Unknown";
            BeastRunesPlugin.BeastRunesLogger.LogInfo("Stopped hacking '" + targetName + "'.");

            TreeHackingHealthHud.Hide();
            QueueOriginalEquipmentRestore(_player, _axe);

            _target = null;
            _collider = null;
            _localSurfacePoint = Vector3.zero;
            _armedForCancel = false;
            _nextAttackAttempt = 0f;
            _firstFailedAttempt = -1.0f;

            if (!_restoreEquipmentPending)
            {
                _player = null;
                _axe = null;
            }
        }
    }

    /// <summary>
    /// Lazily creates one HUD object that survives scene loads. Show and Update recreate it if
    /// Unity has destroyed it, because the null check follows Unity's destroyed-object rules.
    /// </summary>
    internal static class TreeHackingHealthHud
    {
        private static TreeHackingHealthHudBehaviour _behaviour;

        public static void Show(TreeHackingInteraction target)
        {
            EnsureCreated();
            if (_behaviour != null)
            {
                _behaviour.Show(target);
            }
        }

        public static void Hide()
        {
            if (_behaviour != null)
            {
                _behaviour.Hide();
            }
        }

        public static void Update(TreeHackingInteraction target, Vector3 worldPoint)
        {
            EnsureCreated();
            if (_behaviour != null)
            {
                _behaviour.SetState(target, worldPoint);
            }
        }

        public static void Preload()
        {
            EnsureCreated();
        }

        private static void EnsureCreated()
        {
            if (_behaviour != null)
            {
                return;
            }

            var gameObject = new GameObject("BeastRunes_TreeHealthHud");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            _behaviour = gameObject.AddComponent<TreeHackingHealthHudBehaviour>();
        }
    }

    /// <summary>
    /// Draws the target's health as a ring at screen centre. A full faint ring is the background,
    /// and a coloured arc is repainted into a second texture reused for the component's lifetime.
    /// </summary>
    internal sealed class TreeHackingHealthHudBehaviour : MonoBehaviour
    {
        private const int RingTextureSize = 160;
        private TreeHackingInteraction _target;
        private Vector3 _worldPoint;
        private bool _visible;
        private Texture2D _backgroundRingTexture;
        private Texture2D _healthRingTexture;
        private float _lastRenderedHealth = -1f;
        private Color _lastRenderedColor = Color.clear;

        private readonly Color _fullColor = Color.white;
        private readonly Color _midColor = new Color(1.0f, 0.78f, 0.18f, 1f);
        private readonly Color _lowColor = new Color(1.0f, 0.35f, 0.07f, 1f);
        private readonly Color _backgroundColor = new Color(1f, 1f, 1f, 0.18f);
        public void Show(TreeHackingInteraction target)
        {
            _target = target;
            _visible = target != null;
        }

        public void Hide()
        {
            _visible = false;
            _target = null;
        }

        /// <summary>
        /// Called every tick by Update. Visibility follows whether a target was passed, so a null
        /// target hides the ring.
        /// </summary>
        public void SetState(TreeHackingInteraction target, Vector3 worldPoint)
        {
            _target = target;
            _worldPoint = worldPoint;
            _visible = target != null;
        }

        private void Awake()
        {
            _backgroundRingTexture = CreateSmoothRingTexture(1f, Color.white);
            _healthRingTexture = new Texture2D(RingTextureSize, RingTextureSize, TextureFormat.RGBA32, false);
            _healthRingTexture.name = "BeastRunes_TreeHealthSmoothArc";
            _healthRingTexture.wrapMode = TextureWrapMode.Clamp;
            _healthRingTexture.filterMode = FilterMode.Bilinear;
            // The health texture is painted full at first, so the first OnGUI with full health
            // needs no repaint.
            RebuildHealthRing(1f, _fullColor);
        }

        private void OnDestroy()
        {
            if (_backgroundRingTexture != null)
            {
                UnityEngine.Object.Destroy(_backgroundRingTexture);
            }

            if (_healthRingTexture != null)
            {
                UnityEngine.Object.Destroy(_healthRingTexture);
            }
        }

        /// <summary>
        /// Repaints only when health moves by more than 0.002 or the colour changes. Example: going
        /// from 0.500 to 0.501 keeps the old texture, while 0.503 repaints it. The ring is drawn in
        /// a fixed 58-pixel square at screen centre.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible || _target == null)
            {
                return;
            }

            float health = Mathf.Clamp01(_target.GetHealthFraction());
            Color colour = GetHealthColor(health);

            // This is not a Unity UI element. The CPU texture is only regenerated when the
            // actual hit progress changes, so it is visually smooth but not a per-frame
            // GPU canvas/drawcall churn.
            if (Mathf.Abs(health - _lastRenderedHealth) > 0.002f || colour != _lastRenderedColor)
            {
                RebuildHealthRing(health, colour);
            }

            Vector2 screenPoint = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            var rect = new Rect(
                screenPoint.x - 29f,
                screenPoint.y - 29f,
                58f,
                58f);

            Color oldColour = GUI.color;

            // Tinting the white base texture gives a faint outline. The health ring then draws
            // with a white tint, so its painted colour shows unchanged, and the previous GUI
            // colour is restored afterwards.
            GUI.color = _backgroundColor;
            GUI.DrawTexture(rect, _backgroundRingTexture, ScaleMode.ScaleToFit, true);

            GUI.color = Color.white;
            GUI.DrawTexture(rect, _healthRingTexture, ScaleMode.ScaleToFit, true);

            GUI.color = oldColour;
        }

        /// <summary>
        /// Blends between fixed colour stops. Example: health 0.83 gives InverseLerp(0.66, 1, 0.83)
        /// = 0.5, halfway between the mid colour and full. Below 0.33 the blend runs from a darker
        /// colour at 0 up to the low colour.
        /// </summary>
        private Color GetHealthColor(float health)
        {
            // Three smooth colour stops: full -> mid -> low.
            if (health > 0.66f)
            {
                return Color.Lerp(_midColor, _fullColor, Mathf.InverseLerp(0.66f, 1.0f, health));
            }

            if (health > 0.33f)
            {
                return Color.Lerp(_lowColor, _midColor, Mathf.InverseLerp(0.33f, 0.66f, health));
            }

            return Color.Lerp(new Color(1.0f, 0.20f, 0.03f, 1f), _lowColor, Mathf.InverseLerp(0.0f, 0.33f, health));
        }

        private Texture2D CreateSmoothRingTexture(float fillAmount, Color color)
        {
            var texture = new Texture2D(RingTextureSize, RingTextureSize, TextureFormat.RGBA32, false);
            texture.name = "BeastRunes_TreeHealthRingBase";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            PaintRing(texture, fillAmount, color);

            return texture;
        }

        private void RebuildHealthRing(float health, Color color)
        {
            if (_healthRingTexture == null)
            {
                return;
            }

            PaintRing(_healthRingTexture, health, color);
            _lastRenderedHealth = health;
            _lastRenderedColor = color;
        }

        /// <summary>
        /// Computes alpha per pixel for a band between radii 0.365 and 0.47 of the texture size,
        /// which is about 58.4 and 75.2 pixels at size 160. Both edges are softened over 2.4 pixels
        /// by taking the smaller of two linear ramps. Pixels outside the band or past the filled
        /// arc become fully transparent.
        /// </summary>
        private static void PaintRing(Texture2D texture, float fillAmount, Color color)
        {
            int size = texture.width;
            float centre = (size - 1) * 0.5f;
            float outer = size * 0.47f;
            float inner = size * 0.365f;
            float feather = 2.4f;
            var pixels = new Color32[size * size];
            float fill = Mathf.Clamp01(fillAmount);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);

                    float outerAlpha = Mathf.Clamp01((outer - distance) / feather);
                    float innerAlpha = Mathf.Clamp01((distance - inner) / feather);
                    float ringAlpha = Mathf.Min(outerAlpha, innerAlpha);

                    if (ringAlpha <= 0f)
                    {
                        pixels[y * size + x] = new Color32(255, 255, 255, 0);
                        continue;
                    }

                    // Arc angle measured from the top of the ring.
                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    angle = angle - 90f;
                    if (angle < 0f)
                    {
                        angle += 360f;
                    }

                    float normalisedAngle = angle / 360f;
                    // Values at or above 0.9999 draw the full circle.
                    bool visibleFill = fill >= 0.9999f || normalisedAngle <= fill;

                    if (!visibleFill)
                    {
                        pixels[y * size + x] = new Color32(255, 255, 255, 0);
                        continue;
                    }

                    Color pixel = color;
                    pixel.a *= ringAlpha;
                    pixels[y * size + x] = pixel;
                }
            }

            texture.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps and leaves the texture readable, so
            // the same texture can be repainted later.
            texture.Apply(false, false);
        }
    }
}
