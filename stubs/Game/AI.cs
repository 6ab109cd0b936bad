// Stand-in for the game: creature AI (enemies by faction and tameness, targets, following, moving, attacking in range).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_idleSoundInterval = 5f, m_idleSoundChance = 0.5f;
    public bool m_avoidWater = true;
    public EffectList m_alertedEffects = new(), m_idleSound = new();
    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    // The AI runs every physics step on the owner.
    private void FixedUpdate()
    {
        if (!m_character || m_character.IsDead() || m_nview && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        float dt = Time.deltaTime;
        UpdateRegeneration(dt);
        UpdateAI(dt);
    }

    protected virtual bool UpdateAI(float dt) => true;

    // The stand-in has no natural regeneration; the method is where the game keeps it.
    private void UpdateRegeneration(float dt) { }

    // Heads for the point at walk or run speed (the character steps along its move direction); true once within dist.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, 0.1f)) { StopMoving(); return true; }
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
        return false;
    }

    protected bool Flee(float dt, Vector3 from)
    {
        var away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f) away = transform.forward;
        m_character.SetRun(true);
        m_character.SetMoveDir(away.normalized);
        return true;
    }

    public void StopMoving() { if (m_character) m_character.SetMoveDir(Vector3.zero); }
    protected void LookAt(Vector3 point) => m_character.SetLookDir(point - m_character.GetEyePoint());
    public virtual Character GetTargetCreature() => null;
    public bool IsAlerted() => m_alerted;

    public void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, Quaternion.identity);
        m_alerted = alert;
    }

    // Players and tame creatures are one side; wild creatures fight the other side, and each other across factions.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        bool friendA = a.IsPlayer() || a.IsTamed(), friendB = b.IsPlayer() || b.IsTamed();
        if (friendA || friendB) return friendA != friendB;
        return a.m_faction != b.m_faction;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_afraidOfFire, m_attackPlayerObjects = true, m_avoidLand, m_fleeIfNotAlerted, m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeIfLowHealth, m_circleTargetInterval, m_circleTargetDuration = 5f, m_circleTargetDistance = 10f;
    public EffectList m_sleepEffects = new(), m_wakeupEffects = new();
    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_updateTargetTimer, m_nextAttack;

    public override Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    // Chase the target and attack with the current weapon in range; otherwise follow, otherwise stand.
    protected override bool UpdateAI(float dt)
    {
        var humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt);
        if (m_targetCreature)
        {
            SetAlerted(true);
            var weapon = humanoid ? humanoid.GetCurrentWeapon() : null;
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            var at = m_targetCreature.transform.position;
            if (Vector3.Distance(transform.position, at) - m_targetCreature.GetRadius() > range)
                MoveTo(dt, at, range + m_targetCreature.GetRadius(), true);
            else
            {
                StopMoving();
                LookAt(m_targetCreature.GetCenterPoint());
                if (weapon != null && Time.time >= m_nextAttack && humanoid.StartAttack(m_targetCreature, false))
                    m_nextAttack = Time.time + weapon.m_shared.m_aiAttackInterval;
            }
        }
        else if (m_follow)
        {
            float d = Vector3.Distance(transform.position, m_follow.transform.position);
            if (d > 3f) MoveTo(dt, m_follow.transform.position, 3f, d > 10f);
            else StopMoving();
        }
        else StopMoving();
        return true;
    }

    // Drops a dead, lost or friendly target; every second picks the closest enemy in view range.
    private void UpdateTarget(Humanoid humanoid, float dt)
    {
        if (m_targetCreature && (m_targetCreature.IsDead() || m_targetCreature.m_aiSkipTarget || !IsEnemy(m_character, m_targetCreature)
            || Vector3.Distance(transform.position, m_targetCreature.transform.position) > m_viewRange * 1.5f))
            m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = 1f;
        Character best = null;
        float bestDist = m_viewRange;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDist) { best = c; bestDist = d; }
        }
        if (best) m_targetCreature = best;
    }
}
