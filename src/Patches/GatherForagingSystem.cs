/*
 * Turns a local player's instant pick of supported berry, mushroom, dandelion and thistle
 * pickables into a timed gather that needs a knife. TryBeginFromIntercept receives the intercepted
 * interaction, checks range and state, records the held weapon, and takes a knife from ToolSlots
 * or the inventory and equips it. It then starts a ForageWorkSession whose duration depends on the
 * knife's prefab name. Tick, called each frame, keeps the pose locked, updates the HUD, and
 * completes or cancels the session. Completion drains knife durability, restores the previous
 * weapon and replays the original call while AllowOriginalInteract is true. All state is static,
 * so at most one session exists at a time.
 */
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches
{
    internal static class GatherForagingSystem
    {
        /// <summary>
        /// Gather times in seconds. A knife whose prefab matches none of the names below gets the
        /// default.
        /// </summary>
        private const float DefaultGatherDuration = 1.5f;
        private const float CopperKnifeDuration = 1.2f;
        private const float AbyssalRazorDuration = 1.0f;
        private const float GoldenAbyssalRazorDuration = 0.75f;
        private const float SilverKnifeDuration = 0.65f;
        private const float BlackMetalKnifeDuration = 0.50f;
        private const float SkollAndHatiDuration = 0.01f;
        private const float GoldenSkollAndHatiDuration = 0.01f;
        /// <summary>
        /// Measured from the player's centre to the pickable. It is checked at start and also
        /// passed to the session, so moving out of range mid-gather invalidates it.
        /// </summary>
        private const float MaxGatherDistance = 2.4f;
        private const float MoveCancelDistance = 0.30f;
        private const float MoveCancelThresholdSqr = 0.01f;

        /// <summary>
        /// Replaced by TryBeginFromIntercept and cleared by Cancel or CompleteCurrentSession.
        /// </summary>
        private static ForageWorkSession _session;
        private static ItemDrop.ItemData _gatherKnife;
        /// <summary>
        /// Whatever the player held before gathering, possibly null. RestoreOriginalEquipment
        /// re-equips it.
        /// </summary>
        private static ItemDrop.ItemData _originalWeapon;
        private static bool _knifeWasAutoEquipped = false;
        private static bool _equipmentCaptured = false;
        /// <summary>
        /// True only when the knife came from ToolSlots.CheckoutKnife, so that it is handed back to
        /// its slot afterwards.
        /// </summary>
        private static bool _knifeCheckedOutFromToolSlot = false;

        /// <summary>
        /// Raised only around a replay of the original interaction. While it is set,
        /// TryBeginFromIntercept declines the call so the replay is not intercepted again.
        /// </summary>
        internal static bool AllowOriginalInteract { get; private set; } = false;

        public static bool Active => _session != null && _session.Active;

        public static bool IsTarget(Pickable pickable)
        {
            return Active && _session != null && _session.Target == pickable;
        }

        public static bool IsSupportedForage(Pickable pickable)
        {
            if (pickable == null || pickable.gameObject == null) return false;

            // The name is compared, case-insensitively, to a fixed list after cleaning. For
            // example, "Pickable_Mushroom(Clone)" becomes "Pickable_Mushroom" and matches.
            string name = GetCleanName(pickable.gameObject.name);
            if (string.IsNullOrEmpty(name)) return false;

            return Matches(name, "RaspberryBush") ||
                   Matches(name, "BlueberryBush") ||
                   Matches(name, "CloudberryBush") ||
                   Matches(name, "Pickable_Raspberry") ||
                   Matches(name, "Pickable_Blueberry") ||
                   Matches(name, "Pickable_Cloudberry") ||
                   Matches(name, "Mushroom") ||
                   Matches(name, "MushroomYellow") ||
                   Matches(name, "MushroomBlue") ||
                   Matches(name, "Pickable_Mushroom") ||
                   Matches(name, "Pickable_MushroomYellow") ||
                   Matches(name, "Pickable_MushroomBlue") ||
                   Matches(name, "Dandelion") ||
                   Matches(name, "Pickable_Dandelion") ||
                   Matches(name, "Thistle") ||
                   Matches(name, "Pickable_Thistle");
        }

        private static bool Matches(string actual, string expected)
        {
            return string.Equals(actual, expected, System.StringComparison.OrdinalIgnoreCase);
        }

        private static string GetCleanName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // Drops everything from "(Clone)" onward and then trims. For example,
            // "KnifeCopper(Clone) " becomes "KnifeCopper".
            int cloneIndex = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (cloneIndex >= 0)
                name = name.Substring(0, cloneIndex);

            return name.Trim();
        }

        private static string GetKnifePrefabName(ItemDrop.ItemData knife)
        {
            if (knife == null)
                return string.Empty;

            try
            {
                // The drop prefab's name identifies the knife type. A knife without one yields an
                // empty name and later gets the default duration.
                if (knife.m_dropPrefab != null)
                    return GetCleanName(knife.m_dropPrefab.name);
            }
            catch
            {
            }

            return string.Empty;
        }

        private static float GetGatherDurationForKnife(ItemDrop.ItemData knife)
        {
            // Skoll and Hati knives are checked first because they are also recognised by item
            // name. A knife recognised only that way would not match any prefab name below.
            if (IsSkollAndHatiKnife(knife))
            {
                string skollPrefabName = GetKnifePrefabName(knife);

                // Only the prefab name separates the gold variant. A knife recognised by item name
                // alone gets SkollAndHatiDuration.
                return Matches(skollPrefabName, "KnifeSkollAndHatiGold")
                    ? GoldenSkollAndHatiDuration
                    : SkollAndHatiDuration;
            }

            string prefabName = GetKnifePrefabName(knife);

            if (Matches(prefabName, "KnifeCopper"))
                return CopperKnifeDuration;

            if (Matches(prefabName, "KnifeChitin"))
                return AbyssalRazorDuration;

            if (Matches(prefabName, "KnifeChitinGold"))
                return GoldenAbyssalRazorDuration;

            if (Matches(prefabName, "KnifeSilver"))
                return SilverKnifeDuration;

            if (Matches(prefabName, "KnifeBlackMetal"))
                return BlackMetalKnifeDuration;

            if (Matches(prefabName, "KnifeSkollAndHati"))
                return SkollAndHatiDuration;

            if (Matches(prefabName, "KnifeSkollAndHatiGold"))
                return GoldenSkollAndHatiDuration;

            return DefaultGatherDuration;
        }

        private static bool IsSkollAndHatiKnife(ItemDrop.ItemData knife)
        {
            if (knife == null)
                return false;

            string prefabName = GetKnifePrefabName(knife);

            if (Matches(prefabName, "KnifeSkollAndHati") ||
                Matches(prefabName, "KnifeSkollAndHatiGold"))
            {
                return true;
            }

            // The fallback matches on the shared item name containing both "skoll" and "hati", in
            // any case.
            try
            {
                string itemName = knife.m_shared != null ? knife.m_shared.m_name : string.Empty;

                if (!string.IsNullOrEmpty(itemName))
                {
                    string lower = itemName.ToLowerInvariant();

                    return lower.Contains("skoll") && lower.Contains("hati");
                }
            }
            catch
            {
            }

            return false;
        }

        public static ItemDrop.ItemData GetEquippedKnife(Player player)
        {
            if (player == null)
                return null;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            return IsUsableKnife(weapon) ? weapon : null;
        }

        public static ItemDrop.ItemData FindUsableKnife(Player player)
        {
            if (player == null)
                return null;

            // A knife in the tool slot takes priority. Peeking does not remove it from the slot.
            ItemDrop.ItemData peeked = ToolSlots.PeekKnife();
            if (IsUsableKnife(peeked))
            {
                return peeked;
            }

            return FindUsableKnifeFallback(player);
        }

        private static ItemDrop.ItemData FindUsableKnifeFallback(Player player)
        {
            if (player == null)
                return null;

            // Next comes the weapon already in hand if it is a usable knife, then the inventory.
            ItemDrop.ItemData equipped = GetEquippedKnife(player);
            if (equipped != null)
                return equipped;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return null;

            var items = inventory.GetAllItems();
            if (items == null || items.Count == 0)
                return null;

            // Picks the inventory knife with the highest slash plus pierce plus blunt damage, and
            // a tie keeps the earlier item. For example, damages of 10/0/0 and 5/5/1 score 10 and
            // 11, so the second knife wins.
            ItemDrop.ItemData best = null;
            float bestDamageScore = float.MinValue;

            foreach (ItemDrop.ItemData item in items)
            {
                if (!IsUsableKnife(item))
                    continue;

                HitData.DamageTypes damage = item.m_shared.m_damages;
                float score = damage.m_slash + damage.m_pierce + damage.m_blunt;

                if (best == null || score > bestDamageScore)
                {
                    best = item;
                    bestDamageScore = score;
                }
            }

            return best;
        }

        private static bool IsUsableKnife(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            // A usable knife needs the knife skill and a primary attack. If it uses durability, it
            // also needs durability above zero.
            return item.m_shared.m_skillType == Skills.SkillType.Knives &&
                   item.HavePrimaryAttack() &&
                   (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        private static void CaptureOriginalEquipment(Player player)
        {
            // Resets every tracking field first so flags from an earlier session cannot carry
            // over.
            _originalWeapon = null;
            _gatherKnife = null;
            _knifeWasAutoEquipped = false;
            _equipmentCaptured = false;
            _knifeCheckedOutFromToolSlot = false;

            if (player == null)
                return;

            // This may be null when the player is unarmed. Restoring then only unequips the knife.
            _originalWeapon = player.GetCurrentWeapon();
            _equipmentCaptured = true;
        }

        private static ItemDrop.ItemData GetOrEquipKnife(Player player)
        {
            if (player == null)
                return null;

            _knifeCheckedOutFromToolSlot = false;

            ItemDrop.ItemData selected = null;

            // The knife is checked out only after a peek shows a usable knife, and the checked-out
            // item is tested again.
            ItemDrop.ItemData checkedOut = ToolSlots.PeekKnife();
            if (IsUsableKnife(checkedOut))
            {
                checkedOut = ToolSlots.CheckoutKnife(player);
                if (checkedOut != null && IsUsableKnife(checkedOut))
                {
                    _knifeCheckedOutFromToolSlot = true;
                    selected = checkedOut;

                    bool alreadyEquipped = player.GetCurrentWeapon() == selected ||
                                           player.IsItemEquiped(selected);

                    // EquipItem is only called when the knife is not already in hand.
                    bool equipped = alreadyEquipped || player.EquipItem(selected, true);
                    if (!equipped)
                    {
                        // If equipping fails, the knife goes back to its slot and the inventory
                        // path below is tried instead.
                        ToolSlots.ReturnKnifeToSlot(player, selected);
                        _knifeCheckedOutFromToolSlot = false;
                        selected = null;
                    }
                    else
                    {
                        _gatherKnife = selected;
                        // A tool-slot knife always counts as auto-equipped, even if it was already
                        // held, so it is unequipped and returned to the slot afterwards.
                        _knifeWasAutoEquipped = true;

                        return selected;
                    }
                }
            }

            selected = FindUsableKnifeFallback(player);
            if (selected == null)
                return null;

            _gatherKnife = selected;

            ItemDrop.ItemData originalWeapon = player.GetCurrentWeapon();

            bool selectedAlreadyEquipped = originalWeapon == selected ||
                                           player.IsItemEquiped(selected);

            // The inventory knife is already held, so _knifeWasAutoEquipped stays false and
            // restoring later leaves the weapon alone.
            if (selectedAlreadyEquipped)
            {
                return selected;
            }

            Inventory fallbackInventory = player.GetInventory();
            // Guards against a knife reference that is no longer in the inventory.
            if (fallbackInventory == null || !fallbackInventory.ContainsItem(selected))
            {
                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    "[GatherForaging] Inventory fallback knife was found but is no longer in the player's inventory.");

                _gatherKnife = null;
                return null;
            }

            try
            {
                // The previous weapon is unequipped first so the knife can take the hand.
                if (originalWeapon != null &&
                    originalWeapon != selected &&
                    player.IsItemEquiped(originalWeapon))
                {
                    player.UnequipItem(originalWeapon, true);
                }

                bool equippedSelected = player.EquipItem(selected, true);

                // Any one of these signals counts as a successful equip.
                bool equipWorked =
                    equippedSelected ||
                    player.IsItemEquiped(selected) ||
                    player.GetCurrentWeapon() == selected;

                if (!equipWorked)
                {
                    // The original weapon is re-equipped if it is still in the inventory, so a
                    // failed attempt leaves the player as they were.
                    if (originalWeapon != null && fallbackInventory.ContainsItem(originalWeapon))
                    {
                        player.EquipItem(originalWeapon, true);
                    }

                    BeastRunesPlugin.BeastRunesLogger.LogWarning(
                        $"[GatherForaging] Failed equipping inventory fallback knife '{selected.m_shared.m_name}'.");

                    _gatherKnife = null;
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                if (originalWeapon != null && fallbackInventory.ContainsItem(originalWeapon))
                {
                    try
                    {
                        player.EquipItem(originalWeapon, true);
                    }
                    catch
                    {
                    }
                }

                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    $"[GatherForaging] Inventory fallback knife equip failed: {ex.Message}");

                _gatherKnife = null;
                return null;
            }

            // Set only after a successful swap, so only then does RestoreOriginalEquipment undo
            // it.
            _knifeWasAutoEquipped = true;

            BeastRunesPlugin.BeastRunesLogger.LogDebug(
                $"[GatherForaging] Equipped inventory fallback knife '{selected.m_shared.m_name}'.");

            return selected;
        }

        private static void ConsumeKnifeDurability(Player player, ItemDrop.ItemData knife)
        {
            if (player == null || knife == null || knife.m_shared == null || !knife.m_shared.m_useDurability)
                return;

            try
            {
                // A drain of zero or less counts as 1. For example, durability 50 with drain 0
                // becomes 49, and durability 0.5 with drain 2 becomes 0 and the knife is
                // unequipped.
                float drain = knife.m_shared.m_useDurabilityDrain;
                if (drain <= 0f)
                    drain = 1f;

                knife.m_durability = Mathf.Max(0f, knife.m_durability - drain);

                if (knife.m_durability <= 0f && player.IsItemEquiped(knife))
                    player.UnequipItem(knife, true);
            }
            catch (System.Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug(
                    "Could not consume knife durability after gathering: " + ex.Message);
            }
        }

        private static void RestoreOriginalEquipment(Player player)
        {
            // If nothing was swapped, the tracking fields are only cleared.
            if (!_equipmentCaptured || !_knifeWasAutoEquipped || player == null)
            {
                ClearEquipmentState();
                return;
            }

            try
            {
                // The knife is unequipped before the previous weapon is re-equipped.
                if (_gatherKnife != null && player.IsItemEquiped(_gatherKnife))
                    player.UnequipItem(_gatherKnife, true);

                if (_originalWeapon != null)
                    player.EquipItem(_originalWeapon, true);
            }
            catch (System.Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogDebug(
                    "Could not restore previous weapon after gathering: " + ex.Message);
            }

            // This runs even if re-equipping threw, so a checked-out knife still goes back to its
            // slot.
            if (_knifeCheckedOutFromToolSlot && _gatherKnife != null)
            {
                ToolSlots.ReturnKnifeToSlot(player, _gatherKnife);
            }

            ClearEquipmentState();
        }

        private static void ClearEquipmentState()
        {
            _gatherKnife = null;
            _originalWeapon = null;
            _knifeWasAutoEquipped = false;
            _equipmentCaptured = false;
            _knifeCheckedOutFromToolSlot = false;
        }

        public static bool TryBeginFromIntercept(
            Pickable target,
            System.Reflection.MethodBase originalMethod,
            object[] originalArguments,
            out bool result)
        {
            result = false;

            // Declines, with a false return, while a replay is running or the call lacks a target
            // or method.
            if (AllowOriginalInteract || target == null || originalMethod == null)
                return false;

            if (!IsSupportedForage(target))
                return false;

            Player player = FindPlayerArgument(originalArguments);

            if (player == null || player != Player.m_localPlayer)
                return false;

            // A true held-interaction flag returns handled with result false, so holding Use
            // neither starts nor repeats a gather.
            if (HasHeldInteraction(originalArguments))
            {
                result = false;
                return true;
            }

            // Interacting again with the pickable being gathered cancels the session instead of
            // restarting it.
            if (IsTarget(target))
            {
                Cancel(false);
                result = true;
                return true;
            }

            // When the player is busy or too far away, the call is reported handled with nothing
            // started.
            if (!CanStart(player, target))
            {
                result = true;
                return true;
            }

            // A session on a different pickable is cancelled, restoring its equipment, before the
            // new session is set up.
            if (Active)
                Cancel(false);

            // The held weapon is captured before GetOrEquipKnife swaps anything.
            CaptureOriginalEquipment(player);

            ItemDrop.ItemData gatherKnife = GetOrEquipKnife(player);

            if (gatherKnife == null)
            {
                // GetOrEquipKnife has already put back the original weapon on its failure paths,
                // so only the tracking fields are cleared here.
                ClearEquipmentState();

                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "You need a usable knife to gather this",
                        0,
                        null,
                        false,
                        true);
                }

                result = true;
                return true;
            }

            float gatherDuration = GetGatherDurationForKnife(gatherKnife);

            // A duration of zero or less replays the pick at once, without a session, pose or HUD.
            if (gatherDuration <= 0f)
            {
                try
                {
                    AllowOriginalInteract = true;

                    if (originalMethod is System.Reflection.MethodInfo methodInfo)
                    {
                        // The arguments are cloned because reflective invocation can write ref or
                        // out values back into the array it receives.
                        object invokeResult = methodInfo.Invoke(target, CloneArguments(originalArguments));

                        // A non-bool return value, such as null from a void method, counts as
                        // success.
                        if (invokeResult is bool boolResult)
                            result = boolResult;
                        else
                            result = true;

                        ConsumeKnifeDurability(player, gatherKnife);
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch (System.Reflection.TargetInvocationException tex)
                {
                    // Reflection wraps the callee's exception, so the inner one is logged when
                    // present.
                    System.Exception realEx = tex.InnerException ?? tex;

                    BeastRunesPlugin.BeastRunesLogger.LogWarning(
                        $"Instant gather failed: {realEx}");

                    result = true;
                }
                catch (System.Exception ex)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning(
                        $"Instant gather failed: {ex}");

                    result = true;
                }
                finally
                {
                    // This runs whether or not the replay threw, so the flag never stays raised
                    // and the weapon is always restored.
                    AllowOriginalInteract = false;
                    GatherForagingHud.Hide();
                    RestoreOriginalEquipment(player);
                }

                return true;
            }

            // The session keeps its own copy of the arguments to replay on completion.
            _session = new ForageWorkSession(
                target,
                player,
                originalMethod,
                CloneArguments(originalArguments),
                gatherDuration,
                MaxGatherDistance,
                MoveCancelDistance,
                MoveCancelThresholdSqr);

            _session.Start();
            // LockPosition is the position stamped by Start, so Start must run before Begin.
            ForagePlayerWorkPose.Begin(player, _session.LockPosition);

            // Skoll and Hati knives get no progress bar.
            if (IsSkollAndHatiKnife(gatherKnife))
            {
                GatherForagingHud.Hide();
            }
            else
            {
                GatherForagingHud.Show();
            }

            result = true;
            return true;
        }

        private static Player FindPlayerArgument(object[] args)
        {
            if (args == null)
                return null;

            // The first Player found among the arguments is taken as the interacting player.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is Player player)
                    return player;
            }

            return null;
        }

        private static bool HasHeldInteraction(object[] args)
        {
            if (args == null)
                return false;

            for (int i = 0; i < args.Length; i++)
            {
                // The first bool argument decides. For example, arguments (player, false, true)
                // give false.
                if (args[i] is bool heldInteraction)
                    return heldInteraction;
            }

            return false;
        }

        private static object[] CloneArguments(object[] args)
        {
            if (args == null)
                return System.Array.Empty<object>();

            object[] clone = new object[args.Length];
            System.Array.Copy(args, clone, args.Length);
            return clone;
        }

        private static bool CanStart(Player player, Pickable target)
        {
            if (player == null || target == null)
                return false;

            if (player.IsDead() || player.InAttack() || player.InDodge() || player.IsStaggering() || player.IsKnockedBack())
                return false;

            // Uses the same distance rule the session applies each frame, but here it shows a hint
            // when the player is out of range.
            float distance = Vector3.Distance(player.GetCenterPoint(), target.transform.position);

            if (distance > MaxGatherDistance)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Move closer to gather",
                        0,
                        null,
                        false,
                        true);
                }

                return false;
            }

            return true;
        }

        public static void Tick()
        {
            if (_session == null)
                return;

            // The pose is reapplied before the session is evaluated in each frame.
            ForagePlayerWorkPose.Tick(_session.Player, _session.LockPosition);

            ForageWorkSession.WorkState state = _session.Tick();

            GatherForagingHud.SetProgress(_session.Progress);

            // Running needs no action. Both Cancelled and Invalid end the session silently through
            // Cancel(false).
            switch (state)
            {
                case ForageWorkSession.WorkState.Running:
                    break;

                case ForageWorkSession.WorkState.Completed:
                    CompleteCurrentSession();
                    break;

                case ForageWorkSession.WorkState.Cancelled:
                case ForageWorkSession.WorkState.Invalid:
                    Cancel(false);
                    break;
            }
        }

        private static void CompleteCurrentSession()
        {
            if (_session == null)
                return;

            // The session is detached first, so Active and IsTarget are false during the replay
            // and a later Tick does nothing.
            ForageWorkSession session = _session;
            _session = null;

            GatherForagingHud.Hide();
            ForagePlayerWorkPose.End(session.Player);

            // Durability must be drained before RestoreOriginalEquipment, which clears
            // _gatherKnife. Both happen before the replay, so the original pick runs with the
            // previous weapon back in hand.
            ConsumeKnifeDurability(session.Player, _gatherKnife);
            RestoreOriginalEquipment(session.Player);

            string targetName = session.Target != null && session.Target.gameObject != null
                ? GetCleanName(session.Target.gameObject.name)
                : "Unknown";

            try
            {
                AllowOriginalInteract = true;

                // The replay's return value is discarded.
                _ = session.InvokeOriginalInteraction();
            }
            catch (System.Reflection.TargetInvocationException tex)
            {
                System.Exception realEx = tex.InnerException ?? tex;

                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    $"Gather completion failed for '{targetName}': {realEx}");
            }
            catch (System.Exception ex)
            {
                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    $"Gather completion failed for '{targetName}': {ex}");
            }
            finally
            {
                // The flag is lowered even when the replay threw.
                AllowOriginalInteract = false;
            }
        }

        public static void Cancel(bool notify)
        {
            // With no session, only the HUD is hidden.
            if (_session == null)
            {
                GatherForagingHud.Hide();
                return;
            }

            // The notify flag only controls whether the "Stopped gathering" message is shown.
            if (notify && _session.Player != null)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(
                        MessageHud.MessageType.Center,
                        "Stopped gathering",
                        0,
                        null,
                        false,
                        true);
                }
            }

            // The player is saved before the session is detached, because End and
            // RestoreOriginalEquipment still need it.
            Player player = _session.Player;

            _session.Stop();
            _session = null;

            GatherForagingHud.Hide();
            ForagePlayerWorkPose.End(player);
            RestoreOriginalEquipment(player);
        }
    }
}
