// Stand-in for the game: items (shared data, stacks, drops on the ground), inventories as real grids saved to a
// package, containers with default loot, creature drop tables.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_toolTier;
            public float m_weight = 1f, m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime = 1800f;
            public float m_attackForce = 30f, m_aiAttackRange = 2f, m_aiAttackInterval = 2f;
            public bool m_teleportable = true, m_useDurability;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect, m_attackStatusEffect;
            public Attack m_attack = new(), m_secondaryAttack = new();
        }

        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs
            or ItemType.Shoulder or ItemType.Utility or ItemType.Ammo or ItemType.Tool;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showQuality = false)
        {
            var s = item.m_shared;
            // Only the description, the stack's weight, quality when above 1 and total damage go
            // into this text, whereas the game's item tooltip lists many more stats.
            string text = s.m_description + $"\n$item_weight: <color=orange>{s.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack):0.0}</color>";
            if (s.m_maxQuality > 1) text += $"\nQuality: {qualityLevel}";
            if (s.m_damages.GetTotalDamage() > 0f) text += $"\nDamage: {s.m_damages.GetTotalDamage():0}";
            return text;
        }
    }

    internal static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    private float m_spawnTime;

    // A dropped copy points its item back at the registered prefab of the same name.
    private void Awake()
    {
        s_instances.Add(this);
        m_spawnTime = Time.time;
        m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData);
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool CanPickup() => Time.time - m_spawnTime > 0.5f;
    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null || !item.m_dropPrefab) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        var prefab = drop.m_itemData.m_dropPrefab;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab ? prefab : item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? $" x{m_itemData.m_stack}" : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public bool ItemCheated(string name) => m_inventory.Any(i => i.m_shared.m_name == name && i.m_cheated);
    public ItemDrop.ItemData GetAmmoItem(string ammoName) => m_inventory.Find(i => i.m_shared.m_ammoType == ammoName && i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable);
    public void Changed() => m_onChanged?.Invoke();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    private int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int n = stack < 0 ? item.m_stack : stack;
        return HaveEmptySlot() || Room(item) >= n;
    }

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    // Fills existing stacks of the same item first; the rest (the item itself) takes the first free cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        foreach (var have in m_inventory.Where(i => Stacks(i, item)).ToList())
        {
            int n = Math.Min(item.m_stack, have.m_shared.m_maxStackSize - have.m_stack);
            if (n <= 0) continue;
            have.m_stack += n;
            item.m_stack -= n;
            if (item.m_stack <= 0) break;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = EmptySlot().Value;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        for (int left = amount; left > 0; left -= max)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, max);
            if (!AddItem(item)) return false;
        }
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool cheated = false, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
        item.m_cheated = cheated; item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    // A loaded item: takes its shared data from the registered prefab, at its saved cell when free; unknown prefabs are dropped.
    public bool AddItem(int prefabHash, ItemDrop.ItemData itemData, bool keepPosition)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return false;
        itemData.m_shared = drop.m_itemData.m_shared;
        itemData.m_dropPrefab = prefab;
        var at = itemData.m_gridPos;
        if (keepPosition && at.x >= 0 && at.x < m_width && at.y >= 0 && at.y < m_height && GetItemAt(at.x, at.y) == null)
        {
            m_inventory.Add(itemData);
            Changed();
            return true;
        }
        return AddItem(itemData);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves (or splits off) an amount to a cell: into an empty cell, or onto a stack of the same item.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == item) return true;
        int n = Math.Min(amount, item.m_stack);
        if (at != null)
        {
            if (!Stacks(at, item)) return false;
            n = Math.Min(n, at.m_shared.m_maxStackSize - at.m_stack);
            if (n <= 0) return false;
            at.m_stack += n;
        }
        else if (n == item.m_stack)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            n = 0;
        }
        else
        {
            var split = item.Clone();
            split.m_stack = n;
            split.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(split);
        }
        if (n > 0)
        {
            item.m_stack -= n;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        if (fromInventory != this) Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        // The item count is the first value written, with no version number ahead of it, whereas
        // the game's Inventory.Save writes a version first, so this package layout is not the
        // game's.
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped ? 1 : 0); pkg.Write(i.m_quality); pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID.ToString()); pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            var item = new ItemDrop.ItemData { m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle() };
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadInt() == 1;
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt();
            item.m_crafterID = long.Parse(pkg.ReadString()); item.m_crafterName = pkg.ReadString();
            for (int c = pkg.ReadInt(); c > 0; c--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            AddItem(name.GetStableHashCode(), item, true);
        }
        Changed();
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Rolls the chance, then picks drops by weight; stacks are scaled by the world's resource rate unless told not to.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        var pool = new List<DropData>(m_drops.Where(d => d.m_item));
        if (pool.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        for (int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); n > 0 && pool.Count > 0; n--)
        {
            float roll = UnityEngine.Random.Range(0f, pool.Sum(d => d.m_weight));
            var pick = pool.Last();
            foreach (var d in pool) { if (roll <= d.m_weight) { pick = d; break; } roll -= d.m_weight; }
            if (m_oneOfEach) pool.Remove(pick);
            var drop = pick.m_item.GetComponent<ItemDrop>();
            if (!drop) continue;
            int stack = UnityEngine.Random.Range(Math.Max(1, pick.m_stackMin), Math.Max(1, pick.m_stackMax) + 1);
            if (!pick.m_dontScale && Game.instance) stack = Game.instance.ScaleDrops(pick.m_item, stack);
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = stack;
            result.Add(item);
        }
        return result;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading, m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
    }

    private void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    // The ZDO holds the contents: the owner fills a new chest once, and a changed revision is loaded.
    public void CheckForChanges()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool("addedDefaultItems"))
        {
            zdo.Set("addedDefaultItems", true);
            AddDefaultItems();
        }
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string data = zdo.GetString("items");
        if (string.IsNullOrEmpty(data)) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void AddDefaultItems()
    {
        foreach (var item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.Set("items", pkg.GetBase64());
        m_lastRevision = zdo.DataRevision;
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && !m_inUse && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // The inventory screen opens here straight away for any player, whereas the game's
        // Container.Interact first checks access and asks the container's owner over RPC before it
        // opens.
        if (hold || !(character is Player) || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public List<Drop> m_drops = new();

    private void Start() { if (GetComponent<Character>() is Character c) c.m_onDeath += OnDeath; }

    private void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
        {
            if (!d.m_prefab || UnityEngine.Random.value > d.m_chance) continue;
            // The amount here is only the random range, scaled by the world's drop rate unless
            // m_dontScale is set. This stub reads neither m_levelMultiplier nor m_onePerPlayer,
            // whereas the game multiplies by the creature's level or gives one per player when
            // those are set.
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (!d.m_dontScale && Game.instance) amount = Game.instance.ScaleDrops(d.m_prefab, amount);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops)
        {
            var drop = kv.Key.GetComponent<ItemDrop>();
            int max = drop ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = kv.Value; left > 0; left -= drop ? max : 1)
            {
                var c = UnityEngine.Random.insideUnitCircle * dropArea;
                var go = UnityEngine.Object.Instantiate(kv.Key, centerPos + new Vector3(c.x, 0f, c.y), Quaternion.identity);
                if (go.GetComponent<ItemDrop>() is ItemDrop d) d.SetStack(Math.Min(left, max));
            }
        }
    }
}
