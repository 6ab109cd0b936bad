// Stand-in for the game: build pieces, breakables, terrain modifiers, boss bowls, traders (talk printed), petting,
// visual equipment, hover/interact interfaces and the marker components world prefabs carry.
using System;
using System.Collections.Generic;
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

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

// Health and a new/worn/broken look; at zero it is destroyed.
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_new, m_worn, m_broken;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new(), m_hitEffect = new();
    private float m_curHealth = -1f;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>
    /// Health lives in this field, not in the ZDO as in the game, so it is not shared and does not
    /// survive a rebuild of the object. The sender is ignored, and there is no owner check.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_curHealth < 0f) m_curHealth = m_health;
        hit.ApplyResistance(m_damages, out _);
        m_curHealth -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (m_new) m_new.SetActive(m_curHealth > m_health * 0.75f);
        if (m_worn) m_worn.SetActive(m_curHealth <= m_health * 0.75f && m_curHealth > m_health * 0.25f);
        if (m_broken) m_broken.SetActive(m_curHealth <= m_health * 0.25f);
        if (m_curHealth <= 0f) Destroy(hit, false);
    }

    /// <summary>
    /// Both arguments are ignored here, so nothing drops. The game drops the piece's resources
    /// unless blockDrop is set.
    /// </summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        var nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour { public float m_health = 10f; }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new(); }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class StaticPhysics : MonoBehaviour { }
public class RandomSpawn : MonoBehaviour { public float m_chanceToSpawn = 50f; }
public class SpawnAbility : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Talker : MonoBehaviour { }
public class Floating : MonoBehaviour { }
public class WeakSpot : MonoBehaviour { public HitData.DamageModifiers m_damageModifiers; }
public class ItemStand : MonoBehaviour { public string m_name = ""; }

public class SnapToGround : MonoBehaviour
{
    public float m_offset;
    private void Start() => Snap();
    public void Snap() { var p = transform.position; p.y = Character.GroundHeight(p) + m_offset; transform.position = p; }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    public int m_sortOrder;
    public bool m_square = true, m_level, m_smooth, m_paintCleared = true;
    public float m_levelRadius = 2f, m_levelOffset, m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f;
    public PaintType m_paintType;
}

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public EffectList m_spawnBossStartEffects = new(), m_spawnBossDoneffects = new();
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
}

public class Tameable : MonoBehaviour
{
    public EffectList m_petEffect = new(), m_tamedEffect = new();
}

public class Petable : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public EffectList m_petEffect = new();
    public List<string> m_randomPetTexts = new();

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_randomPetTexts.Count > 0 && user is Player p)
            p.Message(MessageHud.MessageType.Center, m_name + " " + m_randomPetTexts[UnityEngine.Random.Range(0, m_randomPetTexts.Count)]);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Greets and says goodbye as players come and go, talks now and then, and prints what it says.
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Trader";
    public float m_standRange = 15f, m_greetRange = 5f, m_byeRange = 5f, m_hideDialogDelay = 5f, m_randomTalkInterval = 30f, m_dialogHeight = 1.5f;
    public List<string> m_randomTalk = new(), m_randomGreets = new(), m_randomGoodbye = new(), m_randomStartTrade = new(),
        m_randomBuy = new(), m_randomSell = new(), m_randomGiveItemNo = new();
    private bool m_didGreet, m_didGoodbye;

    private void Start() => InvokeRepeating(nameof(RandomTalk), m_randomTalkInterval, m_randomTalkInterval);

    private void Update()
    {
        var player = Player.GetClosestPlayer(transform.position, Mathf.Max(m_greetRange, m_byeRange) + 1f);
        float d = player ? Vector3.Distance(player.transform.position, transform.position) : float.MaxValue;
        if (d < m_greetRange && !m_didGreet) { m_didGreet = true; m_didGoodbye = false; Say(m_randomGreets, "Greet"); }
        if (d > m_byeRange && m_didGreet && !m_didGoodbye) { m_didGoodbye = true; m_didGreet = false; Say(m_randomGoodbye, "Goodbye"); }
    }

    private void RandomTalk()
    {
        if (Player.IsPlayerInRange(transform.position, m_greetRange)) Say(m_randomTalk, "Talk");
    }

    private void Say(List<string> texts, string trigger)
    {
        if (texts.Count > 0) Say(trigger, texts[UnityEngine.Random.Range(0, texts.Count)]);
    }

    /// <summary>
    /// The topic is ignored, and the line goes to the console. The game shows it as dialog text
    /// above the trader.
    /// </summary>
    private void Say(string topic, string text) => System.Console.WriteLine($"{m_name}: {text}");

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    /// <summary>
    /// No store opens here. In the game, interacting with a trader opens its trade window.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Say(m_randomStartTrade, "Trade");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Keeps what a character wears by slot; attaching copies the item prefab's "attach" child onto the body.
public class VisEquipment : MonoBehaviour
{
    private readonly Dictionary<string, (int hash, List<GameObject> objects)> m_slots = new();
    private int m_modelIndex;
    private Vector3 m_hairColor;

    /// <summary>
    /// This and SetHairColor only store the value. The game swaps the body model and sets the hair
    /// colour on it.
    /// </summary>
    public void SetModel(int index) => m_modelIndex = index;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetChestItem(int hash) => Set("chest", hash, true);
    public void SetLegItem(int hash) => Set("legs", hash, true);
    public void SetShoulderItem(int hash) => Set("shoulder", hash, true);
    public void SetHelmetItem(int hash) => Set("helmet", hash, false);
    public void SetHairItem(int hash) => Set("hair", hash, false);
    public void SetBeardItem(int hash) => Set("beard", hash, false);

    internal void SetItem(ItemDrop.ItemData.ItemType type, string prefabName)
    {
        int hash = string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Chest: SetChestItem(hash); break;
            case ItemDrop.ItemData.ItemType.Legs: SetLegItem(hash); break;
            case ItemDrop.ItemData.ItemType.Shoulder: SetShoulderItem(hash); break;
            case ItemDrop.ItemData.ItemType.Helmet: SetHelmetItem(hash); break;
            case ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: Set("left", hash, false); break;
            case ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Ammo: Set(type.ToString(), hash, false); break;
            default: Set("right", hash, false); break;
        }
    }

    private void Set(string slot, int hash, bool armor)
    {
        if (m_slots.TryGetValue(slot, out var have))
        {
            if (have.hash == hash) return;
            foreach (var go in have.objects) if (go) Destroy(go);
        }
        var objects = hash == 0 ? new List<GameObject>() : armor ? AttachArmor(hash) : new List<GameObject> { AttachItem(hash, 0, transform) };
        objects.RemoveAll(go => !go);
        m_slots[slot] = (hash, objects);
    }

    /// <summary>
    /// The variant, enableEquipEffects and backAttach arguments are ignored. The copy goes under
    /// the given joint unchanged, whereas the game applies the variant's style and the item's equip
    /// effects.
    /// </summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        var attach = prefab ? prefab.transform.Find("attach") : null;
        return attach ? Instantiate(attach.gameObject, joint, false) : null;
    }

    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        var list = new List<GameObject>();
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (!prefab) return list;
        foreach (Transform child in prefab.transform)
            if (child.name.StartsWith("attach_skin")) list.Add(Instantiate(child.gameObject, transform, false));
        return list;
    }
}
