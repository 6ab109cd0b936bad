/*
 * Applies one named stance, chosen by the Effect string and scaled by V and W, through the
 * status-effect hooks for outgoing hits, stamina, jumping, speed and the per-frame update. Begin
 * must run when the stance starts to clear state from any earlier use and start the aura, and Stop
 * removes the aura, restores animator speed and fires end-of-stance effects. Some stances span two
 * calls: Cleave records struck targets in ModifyAttack and deals the cleave damage on a later
 * frame's update, and Phantom is armed by a dodge in the update and spent by the next attack. The
 * Harmony patches add stance behaviour inside game methods, only for the local player and only
 * while Stance.Active reports that stance. HomingShot, attached by the projectile patch, steers
 * Barrage shots.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Log = Jotunn.Logger;

namespace Pokeheim;

internal class SE_Stance : StatusEffect
{
    /// <summary>
    /// Effect is matched as an exact string in every hook, so a value no hook names leaves those
    /// hooks doing nothing.
    /// </summary>
    public string Effect;
    public float V;   // primary magnitude
    /// <summary>
    /// Second magnitude: Sky uses it for bow and crossbow damage, Psycho for eitr drained per
    /// second.
    /// </summary>
    public float W;
    /// <summary>
    /// Reads Character's private animator so SetAttackSpeed can change attack animation speed.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly int Burning = "Burning".GetStableHashCode();

    /// <summary>
    /// The frame numbers let per-swing logic run once when a single swing hits several targets in
    /// the same frame.
    /// </summary>
    private int _stacks, _comboFrame, _cleaveFrame;
    private float _swingBonus = 1f;
    /// <summary>
    /// _animSet holds the last animator speed this effect set, so SetAttackSpeed can tell its own
    /// change from one made elsewhere.
    /// </summary>
    private float _lastHit, _animSet = 1f;
    private HitData _template;
    private bool _cleavePending;
    /// <summary>
    /// Targets hit directly by the current swing; Cleave skips them so no enemy is hit twice.
    /// </summary>
    private readonly HashSet<Character> _struck = new();
    private ParticleSystem _aura;
    /// <summary>
    /// Set while dodging; the next attack clears it and stores its frame in _rollFrame.
    /// </summary>
    private bool _rollArmed;
    private int _rollFrame = -1;
    internal readonly HashSet<Character> Sleepers = new();
    /// <summary>
    /// Every non-boss enemy Nightmare has handled, so each is put to sleep only once per
    /// activation.
    /// </summary>
    private readonly HashSet<Character> _seen = new();
    private float _sweepAt;

    public void Begin()
    {
        // _lastHit of -99 makes the first combo swing fall outside the 2 s window and start at one
        // stack.
        _stacks = 0; _lastHit = -99; _template = null; _cleavePending = false;
        _struck.Clear(); _rollArmed = false; _rollFrame = -1; _sweepAt = 0f;
        Sleepers.Clear(); _seen.Clear();
        StartAura();
        if (Effect == "blink") Blink();
    }

    private void StartAura()
    {
        // Destroys any earlier aura so a repeated Begin does not leave two swirls running.
        if (_aura) Object.Destroy(_aura.gameObject);
        var c = Stance.AuraColors(Effect);
        MoveVfx.Sparks(m_character.GetCenterPoint(), c[0], c[1], 0.25f, 50, 1f);
        _aura = MoveVfx.Swirl(m_character.transform, 0.8f, 1.8f, c[0], c[1], 0.07f);
        if (_aura) { var em = _aura.emission; em.rateOverTime = 90f; }
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
    {
        switch (Effect)
        {
            case "damage": hit.m_damage.Modify(1f + V); break;
            // The bonus grows as health falls: at 25% health with V = 0.8 the multiplier is 1 +
            // 0.8 × 0.75 = 1.6.
            case "lastStand": hit.m_damage.Modify(1f + V * (1f - Mathf.Clamp01(m_character.GetHealthPercentage()))); break;
            case "boiler": hit.m_damage.Modify(1f + V); hit.m_statusEffectHash = Burning; break;
            case "combo": Combo(ref hit); break;
            case "phantom":
                // The first hit after a dodge spends the arming and records its frame; every hit
                // in that frame gets the bonus, later swings do not.
                if (_rollArmed) { _rollArmed = false; _rollFrame = Time.frameCount; }
                if (_rollFrame == Time.frameCount) hit.m_damage.Modify(1f + V);
                break;
            case "psycho": if (Stance.IsSpell(skill)) hit.m_damage.Modify(1f + V); break;
            case "wish": if (Stance.IsSpell(skill)) Wish(hit); break;
            case "sky": if (skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows) hit.m_damage.Modify(1f + W); break;
            // Only records the hit here; the extra damage is dealt by Cleave on a later frame.
            case "cleave": Strike(hit); break;
        }
    }

    /// <summary>Heals every companion out now for a share of the spell's damage.</summary>
    private void Wish(HitData hit)
    {
        var party = Party.OutNow().ToList();
        // Returning on an empty party also avoids dividing by zero; with 100 damage, V = 0.3 and 3
        // companions, each heals 10.
        if (party.Count == 0) return;
        float share = hit.GetTotalDamage() * V / party.Count;
        foreach (var p in party) p.Character.Heal(share, false);
        Log.LogInfo($"[Pokeheim] Wish: healed {party.Count} Runemon for {share:0.0} each");
    }

    private void Blink()
    {
        var me = m_character;
        var target = Special.Enemies(me, me.transform.position, 20).OrderBy(c =>
            Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault();
        if (!target) { Log.LogInfo("[Pokeheim] Hyperspace Ring: nobody within 20 m to blink to"); return; }
        // Two metres behind the target's facing, lifted to 0.2 m above the ground when a solid
        // height is found.
        var spot = target.transform.position - target.transform.forward * 2f;
        if (ZoneSystem.instance.GetSolidHeight(spot, out float h)) spot.y = h + 0.2f;
        me.transform.position = spot;
        var rb = me.GetComponent<Rigidbody>();
        // Moves the rigidbody too and zeroes its velocity so physics neither pulls the player back
        // nor keeps old momentum.
        if (rb) { rb.position = spot; rb.velocity = Vector3.zero; }
        Vector3 face = target.transform.position - spot; face.y = 0;
        // The facing is flattened to the ground plane and skipped when nearly zero, since a zero
        // direction gives no usable rotation.
        if (face.sqrMagnitude > 0.01f) me.transform.rotation = Quaternion.LookRotation(face);
        Log.LogInfo($"[Pokeheim] Hyperspace Ring: blinked behind {target.GetHoverName()}");
    }

    /// <summary>Puts each nearby enemy to sleep once; bosses are slowed and take a little spirit damage instead.</summary>
    private void Nightmare()
    {
        // Throttles the scan to once per second.
        if (Time.time < _sweepAt) return;
        _sweepAt = Time.time + 1f;
        // Sleep lasts for the stance's remaining time, at least 1 s: with m_ttl 30 and m_time 12
        // that is 18 s.
        float left = Mathf.Max(1f, m_ttl - m_time);
        foreach (var e in Special.Enemies(m_character, m_character.transform.position, 25f).ToList())
        {
            if (e.IsBoss())
            {
                Support.SlowFor(e, 2f, 0.3f);
                var hit = new HitData { m_point = e.GetCenterPoint() };
                // Bosses never enter _seen, so they are slowed and hit every sweep: 0.5% of 5000
                // max health is 25 spirit damage per second.
                hit.m_damage.m_spirit = e.GetMaxHealth() * 0.005f;
                e.Damage(hit);
            }
            else if (_seen.Add(e))
            {
                Support.Sleep(e, left);
                Sleepers.Add(e);
                Log.LogInfo($"[Pokeheim] Nightmare: {e.GetHoverName()} falls asleep");
            }
        }
        // Drops characters whose objects have been destroyed.
        Sleepers.RemoveWhere(c => !c);
    }

    private void Combo(ref HitData hit)
    {
        bool finisher = false;
        if (Time.frameCount != _comboFrame)   // once per swing, not once per chain target
        {
            _comboFrame = Time.frameCount;
            // A swing within 2 s of the last adds a stack up to 5, otherwise stacks reset to 1.
            _stacks = Time.time - _lastHit <= 2f ? Mathf.Min(5, _stacks + 1) : 1;
            _lastHit = Time.time;
            Log.LogInfo($"[Pokeheim] Plasma Fists: combo x{_stacks}");
            finisher = _stacks == 5;
            _swingBonus = 1f + V * _stacks;
        }
        // Each stack adds V to the multiplier, the same for every target of the swing. With V =
        // 0.1 and 3 stacks, damage is ×1.3.
        hit.m_damage.Modify(_swingBonus);
        // Only the first target of the fifth swing triggers the finisher; resetting to 0 makes the
        // next swing start again at 1.
        if (finisher) { Lightning(hit); _stacks = 0; }
    }

    /// <summary>Finisher: lightning arcing through up to 4 more enemies.</summary>
    private void Lightning(HitData hit)
    {
        var first = hit.m_hitCollider ? hit.m_hitCollider.GetComponentInParent<Character>() : null;
        // The first target is excluded from the chain; when no character was hit, the chain starts
        // from the attacker instead.
        var done = new HashSet<Character> { first };
        // Half of the triggering hit's total damage, taken after the combo multiplier was applied.
        float zap = hit.GetTotalDamage() * 0.5f;
        Vector3 from = first ? first.GetCenterPoint() : m_character.GetCenterPoint();
        // Up to four jumps, each to the closest unhit enemy within 8 m of the previous one; the
        // chain stops early when none is left.
        for (int i = 0; i < 4; i++)
        {
            var here = from;
            var next = Special.Enemies(m_character, here, 8f).Where(c => !done.Contains(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, here)).FirstOrDefault();
            if (!next) break;
            done.Add(next);
            var h = new HitData { m_attacker = m_character.GetZDOID(), m_point = next.GetCenterPoint(),
                m_dir = (next.GetCenterPoint() - from).normalized };
            h.m_damage.m_lightning = zap;
            next.Damage(h);
            from = next.GetCenterPoint();
        }
        Log.LogInfo($"[Pokeheim] Plasma Fists: chain lightning hit {done.Count - 1} more enemies for {zap:0.0} each");
    }

    private void Strike(HitData hit)
    {
        if (!hit.m_hitCollider) return;
        var c = hit.m_hitCollider.GetComponentInParent<Character>();
        // Players and companions neither start nor join a cleave.
        if (!c || c.IsPlayer() || PokeCreature.Of(c) is { IsCompanion: true }) return;
        // The first qualifying hit of a swing opens the cleave, clears earlier targets and copies
        // the hit as the cleave's template.
        if (!_cleavePending) { _cleavePending = true; _cleaveFrame = Time.frameCount; _struck.Clear(); _template = Stance.Copy(hit); }
        _struck.Add(c);
    }

    private void Cleave()
    {
        // Runs on a frame after the strike, once all same-frame hits are in _struck.
        _cleavePending = false;
        int hits = 0;
        foreach (var c in Special.Enemies(m_character, m_character.transform.position, 5f))
        {
            var to = c.transform.position - m_character.transform.position; to.y = 0;
            // Only enemies within 5 m and inside an 80° half-angle cone in front of the attacker,
            // not already struck, take a copy of the template.
            if (_struck.Contains(c) || Vector3.Angle(m_character.transform.forward, to) > 80f) continue;
            var h = Stance.Copy(_template);
            h.m_point = c.GetCenterPoint(); h.m_dir = to.normalized;
            c.Damage(h);
            hits++;
        }
        if (hits > 0) Log.LogInfo($"[Pokeheim] Sacred Sword: cleave hit {hits} more enemies");
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (Effect == "nightmare") Nightmare();
        if (Effect == "phantom" && m_character.InDodge()) _rollArmed = true;
        // Drains W eitr per second while Psycho holds.
        if (Effect == "psycho") m_character.UseEitr(W * dt);
        // Time Warp speeds attack animations only while attacking with a weapon whose attack costs
        // eitr.
        if (Effect == "timewarp") SetAttackSpeed(m_character.InAttack() && CastingSpell() ? 1f + V : 1f);
        if (Effect == "cleave" && _cleavePending && Time.frameCount > _cleaveFrame) Cleave();
        if (Effect == "combo")
        {
            // Stacks lapse 2 s after the last hit; attack speed is 1 + V × stacks, so V = 0.1 with
            // 4 stacks gives 1.4.
            if (_stacks > 0 && Time.time - _lastHit > 2f) _stacks = 0;
            SetAttackSpeed(m_character.InAttack() ? 1f + V * _stacks : 1f);
        }
    }

    private bool CastingSpell()
    {
        var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.m_attackEitr > 0f;
    }

    private void SetAttackSpeed(float speed)
    {
        var anim = AnimatorOf(m_character);
        // The animator is left alone unless it is at normal speed or at the value this effect last
        // set, so a speed set elsewhere is not overwritten.
        if (!anim || Mathf.Approximately(anim.speed, speed)) return;
        if (Mathf.Approximately(anim.speed, 1f) || Mathf.Approximately(anim.speed, _animSet))
        { anim.speed = speed; _animSet = speed; }
    }

    public override void Stop()
    {
        base.Stop();
        if (_aura) Object.Destroy(_aura.gameObject);
        // For other characters only the aura is removed; speed restore, logging and the steam
        // burst apply to the local player alone.
        if (!m_character || m_character != Player.m_localPlayer) return;
        if (Effect is "combo" or "timewarp") SetAttackSpeed(1f);
        Log.LogInfo($"[Pokeheim] stance {m_name} ended");
        if (Effect == "boiler" && !m_character.IsDead()) SteamBurst();
    }

    /// <summary>When Boiler lets go: a burst of steam blinds whatever is still in reach.</summary>
    private void SteamBurst()
    {
        var near = Special.Enemies(m_character, m_character.transform.position, 12f).ToList();
        foreach (var c in near) Support.Blind(c, 5f);
        Log.LogInfo($"[Pokeheim] Boiler: steam burst blinded {near.Count} enemies");
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Steam burst!");
    }

    public override void ModifyAttackStaminaUsage(float baseUse, ref float use)
    {
        // With V = 0.25, attacks cost 75% stamina; Sky makes bow attacks free, but not crossbow
        // attacks.
        if (Effect == "attackStamina") use *= 1f - V;
        else if (Effect == "sky" && (m_character as Humanoid)?.GetCurrentWeapon()?.m_shared.m_skillType
                 is Skills.SkillType.Bows) use = 0f;
    }
    public override void ModifyDodgeStaminaUsage(float baseUse, ref float use) { if (Effect == "phantom") use = 0f; }
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { if (Effect == "sky") jump.y *= 1.35f; }
    public override void ModifyBlockStaminaUsage(float baseUse, ref float use)
    {
        if (Effect == "blockStamina") use *= 1f - V;
        else if (Effect == "diamond") use = 0f;
    }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        // Sky takes its speed bonus from V and its ranged damage bonus from W.
        if (Effect is "speed" or "sky") speed *= 1f + V;
    }
}

/// <summary>Last Stand: the local player is held at 1 HP instead of dropping below it.</summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
static class LastStandPatch
{
    static void Postfix(Character __instance)
    {
        // Runs after damage is applied, lifting the local player's health back to 1 whenever it
        // fell below.
        if (__instance != Player.m_localPlayer || __instance.GetHealth() >= 1f) return;
        if (!Stance.Active("lastStand")) return;
        __instance.SetHealth(1f);
        Log.LogInfo("[Pokeheim] Last Stand: held at 1 HP");
    }
}

/// <summary>Diamond: a block raised a little late still counts as a parry.</summary>
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
static class DiamondParryPatch
{
    static void Prefix(Humanoid __instance, ref float ___m_blockTimer)
    {
        if (__instance != Player.m_localPlayer || !Stance.Active("diamond")) return;
        // A block timer in [0.25, 1) is rewound to 0.1 before BlockAttack reads it; older blocks
        // are unchanged.
        if (___m_blockTimer >= 0.25f && ___m_blockTimer < 1f) ___m_blockTimer = 0.1f;
    }
}

/// <summary>
/// Returning false skips OnDodgeMortal for the local player in Phantom; everyone else runs the game
/// method.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDodgeMortal")]
static class PhantomRollPatch
{
    static bool Prefix(Player __instance) =>
        __instance != Player.m_localPlayer || !Stance.Active("phantom");
}

/// <summary>Time Warp: attacks cost no eitr.</summary>
[HarmonyPatch(typeof(Attack), "GetAttackEitr", typeof(Character), typeof(ItemDrop.ItemData))]
static class TimeWarpEitrPatch
{
    static void Postfix(Character character, ref float __result)
    {
        if (character == Player.m_localPlayer && Stance.Active("timewarp")) __result = 0f;
    }
}

/// <summary>Barrage: while the stance holds, the equipped ammo is used without being used up.</summary>
[HarmonyPatch(typeof(Attack), "UseAmmo")]
static class BarrageAmmoPatch
{
    static bool Prefix(ref bool __result, out ItemDrop.ItemData ammoItem,
        ref ItemDrop.ItemData ___m_ammoItem, ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
    {
        // The out parameter must be assigned before any return, including the fall-through to the
        // game method.
        ammoItem = null;
        if (___m_character != Player.m_localPlayer || !Stance.Active("barrage")
            || string.IsNullOrWhiteSpace(___m_weapon.m_shared.m_ammoType)) return true;
        var a = ___m_character.GetAmmoItem();
        if (a == null || !___m_character.GetInventory().ContainsItem(a)
            || a.m_shared.m_ammoType != ___m_weapon.m_shared.m_ammoType) return true;
        // Reports success with the equipped ammo, and skipping the game method leaves that ammo in
        // the inventory.
        ___m_ammoItem = ammoItem = a; __result = true;
        return false;
    }
}

/// <summary>Barrage: wider shots that home on the nearest enemy. Psycho: wider spells.</summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
static class StanceProjectilePatch
{
    static void Postfix(Projectile __instance, Character owner)
    {
        if (owner != Player.m_localPlayer) return;
        if (Stance.Active("barrage") != null)
        {
            // Area of effect becomes at least 4, and a shot gets at most one HomingShot.
            __instance.m_aoe = Mathf.Max(__instance.m_aoe, 4f);
            if (!__instance.GetComponent<HomingShot>()) __instance.gameObject.AddComponent<HomingShot>().Owner = owner;
        }
        else if (Stance.Active("psycho") != null && Stance.IsSpell(__instance.m_skill))
            __instance.m_aoe = Mathf.Max(__instance.m_aoe, 3f);
    }
}

/// <summary>Turns a projectile toward the nearest living enemy.</summary>
internal class HomingShot : MonoBehaviour
{
    public Character Owner;
    private Projectile _p;
    private Character _target;
    private static readonly AccessTools.FieldRef<Projectile, Vector3> Vel =
        AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");

    private void Awake() => _p = GetComponent<Projectile>();

    private void FixedUpdate()
    {
        if (!_p || !Owner) return;
        // Retargets when the target is gone or dead, picking the nearest enemy within 25 m.
        if (!_target || _target.IsDead())
            _target = Special.Enemies(Owner, transform.position, 25f)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (!_target) return;
        ref var vel = ref Vel(_p);
        Vector3 toward = (_target.GetCenterPoint() - transform.position).normalized;
        // Turns the velocity at most 4 radians per second without changing its speed; at a 0.02 s
        // fixed step that is 0.08 radians per step.
        vel = Vector3.RotateTowards(vel, toward * vel.magnitude, 4f * Time.fixedDeltaTime, 0f);
    }
}
