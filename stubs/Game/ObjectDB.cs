// Stand-in for the game: the item, recipe and status-effect database (ObjectDB), looked up by name or stable hash; recipes
// and the crafting stations that make them, found near a point.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake() => instance = this;

    // Registers an item prefab; the prefab table and Jotunn call it.
    internal void Add(GameObject item)
    {
        if (!item || m_items.Contains(item)) return;
        m_items.Add(item);
        m_itemByHash[item.name.GetStableHashCode()] = item;
    }
    internal void Add(StatusEffect se) { if (se && !m_StatusEffects.Contains(se)) m_StatusEffects.Add(se); }
    internal void Add(Recipe recipe) { if (recipe && !m_recipes.Contains(recipe)) m_recipes.Add(recipe); }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        // Items put straight into m_items are indexed on the first miss.
        if (m_itemByHash.Count != m_items.Count)
            foreach (var go in m_items) if (go) m_itemByHash[go.name.GetStableHashCode()] = go;
        return m_itemByHash.TryGetValue(hash, out var item) && item ? item : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new();
    public string m_name = "";
    public float m_useDistance = 2f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    // The station whose body is within its use distance of the point, if any.
    public static CraftingStation GetCraftingStation(Vector3 point) => s_allStations.Find(s => s && s.InUseDistance(point));

    private bool InUseDistance(Vector3 point)
    {
        var body = GetComponent<Collider>();
        return Vector3.Distance(body ? body.ClosestPoint(point) : transform.position, point) < m_useDistance;
    }
}
