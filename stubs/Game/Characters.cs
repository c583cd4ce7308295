// Stand-in for the game's characters and items (global namespace): a local player who carries an
// inventory, equips one weapon, swings it in attack chains, crouches and turns. No animation or
// damage; a swing needs the stamina its attack costs, but none is spent.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Axes,
        Pickaxes
    }
}

public static class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
    }
}

public class PieceTable : MonoBehaviour
{
}

public class Attack
{
    /// <summary>How long a swing lasts, and how soon after it the chain's next attack may follow.</summary>
    public const float Duration = 0.5f;
    public const float ChainWindow = 1.0f;

    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public int m_attackChainLevels = 1;

    /// <summary>Set on the copy a swing uses: its place in the chain, its weapon and its start.</summary>
    public int m_currentAttackChainLevel;
    public ItemDrop.ItemData m_weapon;
    public float m_startTime;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);

        public enum ItemType
        {
            None,
            Material,
            Tool
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        item.m_equipped = false;
        return m_inventory.Remove(item);
    }
}

public class Character : MonoBehaviour
{
    /// <summary>The movement input of this frame; the game's controls write it.</summary>
    protected Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = new Vector3(0f, 0f, 1f);
    public float m_stamina = 100f;
    public bool m_dead, m_inDodge, m_staggering, m_knockedBack;

    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetCenterPoint() => transform.position;
    public bool IsDead() => m_dead;
    public bool InDodge() => m_inDodge;
    public bool IsStaggering() => m_staggering;
    public bool IsKnockedBack() => m_knockedBack;

    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        m_lookDir = dir.normalized;
        transform.forward = m_lookDir;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public Attack GetCurrentAttack() => m_currentAttack;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_rightItem == item && item.m_equipped;
    public bool InAttack() => m_currentAttack != null && Time.time < m_currentAttack.m_startTime + Attack.Duration;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item) return;
        item.m_equipped = false;
        m_rightItem = null;
    }

    /// <summary>
    /// Swings the held weapon when no swing is under way and stamina allows. A swing within the
    /// chain window of the previous one with the same weapon takes the chain's next attack.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation) || m_stamina < template.m_attackStamina) return false;

        Attack attack = template.Clone();
        attack.m_weapon = weapon;
        attack.m_startTime = Time.time;
        bool chained = m_previousAttack != null && m_previousAttack.m_weapon == weapon &&
                       Time.time - m_previousAttack.m_startTime <= Attack.ChainWindow;
        attack.m_currentAttackChainLevel = chained ? (m_previousAttack.m_currentAttackChainLevel + 1) % System.Math.Max(1, template.m_attackChainLevels) : 0;
        m_currentAttack = m_previousAttack = attack;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>What the crosshair is on; the Use button interacts with it.</summary>
    public GameObject m_hovering;
    private bool m_crouch;

    public bool IsCrouching() => m_crouch;

    private void SetCrouch(bool crouch) => m_crouch = crouch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer || m_hovering == null) return;
        if (ZInput.GetButtonDown("Use"))
            m_hovering.GetComponent<Interactable>()?.Interact(this, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}
