/*
 * Adds press-to-mine behaviour to mineable prefabs. A ZNetScene.Awake postfix picks prefabs that
 * carry MineRock or MineRock5, or a Destructible whose lowercased name matches rock and ore
 * keywords. On each one it installs a MinePickingInteraction on the root and a
 * MinePickingInteractionPoint on every collider beneath it. The points implement the game's
 * Hoverable and Interactable, so hovering or using a collider reaches them, and they forward their
 * own collider to the root interaction, which checks availability and reach and then asks
 * MinePickingSystem to start or stop a session. A Player.Update postfix drives
 * MinePickingSystem.Tick for the local player, and a Player.OnDestroy prefix cancels the session.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BeastRunes.Patches;

/// <summary>
/// Root component on a mineable prefab. It is neither Hoverable nor Interactable itself, so it is
/// only reached through the points on its colliders, which pass in the collider that was actually
/// hovered or used.
/// </summary>
public sealed class MinePickingInteraction : MonoBehaviour
{
    private MineRock _mineRock;
    private MineRock5 _mineRock5;
    private Destructible _destructible;
    private ZNetView _nview;

    private void Awake()
    {
        // Any of these may be null; IsAvailable needs at least one of the three rock components to
        // be present.
        _mineRock = GetComponent<MineRock>();
        _mineRock5 = GetComponent<MineRock5>();
        _destructible = GetComponent<Destructible>();
        _nview = GetComponent<ZNetView>();
    }

    public bool IsAvailable()
    {
        if (!MinePickingSystem.AutoMiningEnabled)
            return false;

        if (_mineRock == null && _mineRock5 == null && _destructible == null)
            return false;

        // A missing ZNetView is tolerated; only a view that is present but reports invalid blocks
        // mining.
        if (_nview != null && !_nview.IsValid())
            return false;

        return true;
    }

    public string GetHoverName(Collider collider)
    {
        if (!IsAvailable())
            return string.Empty;

        var player = Player.m_localPlayer;

        // IsColliderNearby returns false for a null player, so this needs no separate null check,
        // unlike GetHoverText.
        if (!MinePickingSystem.IsColliderNearby(player, collider))
            return string.Empty;

        return "Mineable";
    }

    public string GetHoverText(Collider collider)
    {
        if (!IsAvailable())
            return string.Empty;

        Player player = Player.m_localPlayer;

        if (player == null)
            return string.Empty;

        if (!MinePickingSystem.IsColliderNearby(player, collider))
            return string.Empty;

        string action;

        // The session check comes first, so the node being mined always offers "Stop mining" even
        // if no other pickaxe would qualify.
        if (MinePickingSystem.IsTarget(this))
        {
            action = "Stop mining";
        }
        else if (MinePickingSystem.FindUsablePickaxe(player) == null)
        {
            action = "Need a pickaxe";
        }
        else
        {
            action = "Start mining";
        }

        // Localize expands the $KEY_Use token into the bound use key, so the prompt shows the
        // player's real binding.
        return Localization.instance.Localize(
            $"[<color=yellow><b>$KEY_Use</b></color>] {action}");
    }

    public bool Interact(Humanoid user, bool hold, bool alt, Collider collider)
    {
        // Only a plain press starts or stops mining; hold and alt presses are ignored. Every path
        // in this method returns false.
        if (hold || alt || !IsAvailable())
            return false;

        Player player = user as Player;

        if (player == null || player != Player.m_localPlayer)
            return false;

        // Pressing use again on the node being mined toggles the session off.
        if (MinePickingSystem.IsTarget(this))
        {
            MinePickingSystem.Cancel(false);
            return false;
        }

        // Must run before GetOrEquipPickaxe so the weapon held before the swap is recorded. It
        // also resets the equip and checkout flags that GetOrEquipPickaxe then sets.
        MinePickingSystem.CaptureOriginalEquipment(player);

        var pickaxe = MinePickingSystem.GetOrEquipPickaxe(player);

        if (pickaxe == null)
        {
            // Capturing with null clears the captured state, so no later restore acts on this
            // failed attempt.
            MinePickingSystem.CaptureOriginalEquipment(null);

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "You need a usable pickaxe to start mining");
            }

            return false;
        }

        if (!MinePickingSystem.IsColliderNearby(player, collider))
        {
            // No session will start, so the pickaxe just equipped is put back as a stop would.
            MinePickingSystem.RestoreOriginalEquipment(player, pickaxe);

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    "Move closer to start mining");
            }

            return false;
        }

        // The result is ignored. When the camera ray misses, point stays at the collider's bounds
        // centre, and Begin stores that as the aim point.
        MinePickingSystem.TryGetCrosshairPoint(player, collider, out var point);

        MinePickingSystem.Begin(
            this,
            collider,
            point,
            player,
            pickaxe);

        return false;
    }
}

/// <summary>
/// Sits on each collider of a mineable prefab and forwards hover and use to Target together with
/// its own collider, so reach and aim are measured against that exact collider.
/// </summary>
public sealed class MinePickingInteractionPoint : MonoBehaviour, Hoverable, Interactable
{
    public MinePickingInteraction Target;

    private Collider _collider;

    /// <summary>
    /// Falls back to GetComponent when the cached value is null, for example when Awake has not run
    /// yet.
    /// </summary>
    private Collider PointCollider
    {
        get
        {
            if (_collider == null)
                _collider = GetComponent<Collider>();

            return _collider;
        }
    }

    private void Awake()
    {
        _collider = GetComponent<Collider>();
    }

    public string GetHoverName()
    {
        if (Target == null)
            return string.Empty;

        return Target.GetHoverName(PointCollider);
    }

    public string GetHoverText()
    {
        if (Target == null)
            return string.Empty;

        return Target.GetHoverText(PointCollider);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // A point that Install never linked to a Target refuses interaction.
        return Target != null && Target.Interact(user, hold, alt, PointCollider);
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    /// <summary>
    /// Using an item on the node is not handled.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}

internal static class MinePickingInstaller
{
    /// <summary>
    /// Installs the mining interaction on the prefab root and an interaction point on each child collider.
    /// </summary>
    public static void Install(GameObject root)
    {
        if (root == null)
            return;

        MinePickingInteraction interaction = null;

        try
        {
            // Reuses an existing component, so running Install twice on the same prefab adds no
            // duplicates.
            interaction = root.GetComponent<MinePickingInteraction>();

            if (interaction == null)
                interaction = root.AddComponent<MinePickingInteraction>();
        }
        catch (Exception ex)
        {
            BeastRunesPlugin.BeastRunesLogger.LogWarning(
                $"[MinePicking] Could not attach MinePickingInteraction to '{root.name}': {ex.Message}");
            return;
        }

        // AddComponent can yield null instead of throwing. In that case nothing is attached to the
        // colliders.
        if (interaction == null)
        {
            BeastRunesPlugin.BeastRunesLogger.LogWarning(
                $"[MinePicking] Unity refused to create MinePickingInteraction on '{root.name}'.");
            return;
        }

        var colliders = Array.Empty<Collider>();

        try
        {
            // Passing true includes inactive children. The root's own collider is also returned,
            // so it gets a point too.
            colliders = root.GetComponentsInChildren<Collider>(true);
        }
        catch (Exception ex)
        {
            BeastRunesPlugin.BeastRunesLogger.LogWarning(
                $"[MinePicking] Could not enumerate colliders for '{root.name}': {ex.Message}");
            return;
        }

        if (colliders == null || colliders.Length == 0)
            return;

        foreach (var collider in colliders)
        {
            if (collider == null)
                continue;

            var go = collider.gameObject;

            if (go == null)
                continue;

            try
            {
                var point = go.GetComponent<MinePickingInteractionPoint>();

                if (point == null)
                    point = go.AddComponent<MinePickingInteractionPoint>();

                if (point == null)
                {
                    BeastRunesPlugin.BeastRunesLogger.LogWarning(
                        $"[MinePicking] Unity refused to create MinePickingInteractionPoint on '{go.name}'.");
                    continue;
                }

                // Set on every run, so each point ends up linked to this root's interaction even
                // if it already existed.
                point.Target = interaction;
            }
            catch (Exception ex)
            {
                // A failure on one collider is logged and the loop continues with the rest.
                BeastRunesPlugin.BeastRunesLogger.LogWarning(
                    $"[MinePicking] Could not attach interaction point to '{go.name}' on '{root.name}': {ex.Message}");
            }
        }
    }
}

/// <summary>
/// Priority.Last makes this postfix run after the other postfixes on ZNetScene.Awake, so any
/// changes they make to m_prefabs are already in place when it scans.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
[HarmonyPriority(Priority.Last)]
internal static class BeastRunes_ZNetScene_Awake_MinePickingPatch
{
    private static void Postfix(ZNetScene __instance)
    {
        if (__instance == null || __instance.m_prefabs == null)
            return;

        int installed = 0;

        foreach (var prefab in __instance.m_prefabs)
        {
            if (prefab == null)
                continue;

            if (!IsMineablePrefab(prefab))
                continue;

            MinePickingInstaller.Install(prefab);
            // Counts every prefab handed to Install, including those where Install stopped early
            // with a warning.
            installed++;
        }

        BeastRunesPlugin.BeastRunesLogger.LogInfo(
            $"MinePicking installed on {installed} mineable prefab(s).");
    }

    private static bool IsMineablePrefab(GameObject prefab)
    {
        if (prefab == null)
            return false;

        if (prefab.GetComponent<MineRock>() != null ||
            prefab.GetComponent<MineRock5>() != null)
        {
            return true;
        }

        var destructible = prefab.GetComponent<Destructible>();

        if (destructible == null)
            return false;

        // Lowercasing makes every keyword test case-insensitive. A null name becomes empty and
        // fails all of them.
        string name = prefab.name != null
            ? prefab.name.ToLowerInvariant()
            : string.Empty;

        // Example: a Destructible named "Rock_4" becomes "rock_4", which starts with "rock", so it
        // qualifies.
        if (name.StartsWith("rock") ||
            name.StartsWith("minerock"))
        {
            return true;
        }

        // These are substring tests, so the keyword may appear anywhere in the name; "xcopper_2"
        // matches "copper".
        if (name.Contains("copper") ||
            name.Contains("tin") ||
            name.Contains("obsidian") ||
            name.Contains("silvervein") ||
            name.Contains("silver_vein") ||
            name.Contains("flametal") ||
            name.Contains("marble"))
        {
            return true;
        }

        if (name.StartsWith("mudpile") ||
            name.Contains("scrap_pile") ||
            name.Contains("scrappile"))
        {
            return true;
        }

        if (name.Contains("oredeposit") ||
            name.Contains("ore_deposit") ||
            name.Contains("mineraldeposit") ||
            name.Contains("mineral_deposit"))
        {
            return true;
        }

        return false;
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class BeastRunes_Player_Update_MinePickingPatch
{
    private static void Postfix(Player __instance)
    {
        // The session is shared static state, so only the local player's Update drives it; Update
        // on other players does nothing here.
        if (__instance == null || __instance != Player.m_localPlayer)
            return;

        MinePickingSystem.Tick();
    }
}

[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class BeastRunes_Player_Destroy_MinePickingPatch
{
    private static void Prefix(Player __instance)
    {
        // Cancel restores the player's equipment and clears the session before the player object
        // is torn down. It does nothing when no session is running.
        if (__instance == Player.m_localPlayer)
            MinePickingSystem.Cancel(false);
    }
}
