// Stand-in for the game's world objects and registries (global namespace): pickables that pick for
// real, rocks, trees and logs, networked views with their synced data, the item database and the
// prefab scene.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    public string GetHoverName() =>
        Localization.instance.Localize(m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    /// <summary>Gives the item to the character and leaves the pickable picked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat || m_itemPrefab == null) return false;
        ItemDrop.ItemData item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = m_amount;
        item.m_dropPrefab = m_itemPrefab;
        // The item goes straight into the inventory and m_picked is set at once; in the game
        // picking goes through the object's ZNetView and drops the item beside the pickable.
        character.GetInventory().AddItem(item);
        m_picked = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class MineRock : MonoBehaviour
{
}

public class MineRock5 : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

/// <summary>An object's link to the network; invalid once its object is destroyed through ZNetScene.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items.Where(i => i != null && i.GetComponent<ItemDrop>() != null))
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
    }

    /// <summary>
    /// The list is searched on every call, so a prefab added after Awake is found; the game looks
    /// names up in a table built from m_items when it wakes.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    /// <summary>Removes a networked object from the world: its view goes invalid, then the object.</summary>
    public void Destroy(GameObject go)
    {
        go.GetComponent<ZNetView>()?.ResetZDO();
        Object.Destroy(go);
    }
}
