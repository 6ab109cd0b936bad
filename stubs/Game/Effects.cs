// Stand-in for the game: effect lists (instantiating effect prefabs), effect areas, sound emitters (nothing plays),
// footsteps, timed destruction and the other effect components creature and effect prefabs carry.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach;
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerId = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || !e.m_prefab || variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new();
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    private Collider m_collider;
    private readonly List<Character> m_collidedWithCharacter = new();

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_allAreas)
        {
            if (!a || (a.m_type & type) == 0 || !a.m_collider) continue;
            var b = a.m_collider.bounds;
            Vector3 min = b.min, max = b.max;
            if (p.x >= min.x - radius && p.x <= max.x + radius && p.y >= min.y - radius && p.y <= max.y + radius
                && p.z >= min.z - radius && p.z <= max.z + radius) return a;
        }
        return null;
    }

    private void OnTriggerEnter(Collider other)
    {
        var c = other ? other.GetComponentInParent<Character>() : null;
        if (c && !m_collidedWithCharacter.Contains(c)) m_collidedWithCharacter.Add(c);
    }

    private void OnTriggerExit(Collider other)
    {
        var c = other ? other.GetComponentInParent<Character>() : null;
        if (c) m_collidedWithCharacter.Remove(c);
    }

    private void Update()
    {
        if (string.IsNullOrEmpty(m_statusEffect)) return;
        foreach (var c in m_collidedWithCharacter) if (c) c.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true);
    }
}

// Only sets its source's clip and volume and starts it (nothing is heard), so the plug-in can find, scale and mute sounds.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public int m_maxConcurrentSources;
    public bool m_playOnAwake = true;
    private AudioSource m_audioSource;
    private float m_volumeModifier = 1f;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake) Play();
    }

    public void Play()
    {
        if (!m_audioSource) return;
        // Every play takes the first clip and leaves the pitch as it is, whereas the game's ZSFX
        // picks a random clip and a random pitch between m_minPitch and m_maxPitch.
        if (m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[0];
        m_audioSource.volume = UnityEngine.Random.Range(m_minVol, m_maxVol) * m_volumeModifier;
        m_audioSource.Play();
    }

    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}

public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new();
    public Transform[] m_feet = new Transform[0];
    public bool m_footlessFootsteps;

    /// <summary>
    /// Spawns every prefab of every step effect at this object's own position and ignores m_feet,
    /// whereas the game picks the step effect for the ground under the foot and places it at that
    /// foot.
    /// </summary>
    public void OnFoot()
    {
        foreach (var e in m_effects)
            foreach (var p in e.m_effectPrefabs)
                if (p) Instantiate(p, transform.position, Quaternion.identity);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    private void DestroyNow()
    {
        var nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private void Awake() => m_animator = GetComponent<Animator>();
    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);
    public void CustomFixedUpdate(float dt) { }
}

public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new();
    public HitData.DamageTypes m_damages;

    private void OnCollisionEnter(Collision info)
    {
        if (!info.collider) return;
        var c = Projectile.FindHitObject(info.collider)?.GetComponent<Character>();
        m_hitEffect.Create(info.collider.transform.position, Quaternion.identity);
        if (c && m_damages.GetTotalDamage() > 0f) c.Damage(new HitData { m_damage = m_damages, m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.Impact });
    }
}

public class Ragdoll : MonoBehaviour { public float m_ttl = 8f; }
public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
