using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;
using Random = UnityEngine.Random;

namespace Pokeheim;

/// <summary>
/// Legendary specials. The party's legendary Runemon, while out, uses its special move on a key, with its own two-minute
/// recharge kept in the Box and its own HUD box next to the ordinary power one. Surge, Shield and Ward are status effects,
/// the rest are built from moves.
/// </summary>
internal static class Special
{
    public const float Cooldown = 120f;
    public static ConfigEntry<KeyboardShortcut> Key;

    private static Player Me => Player.m_localPlayer;

    /// <summary>The special status effects by name, updated when <see cref="GameData"/> reloads.</summary>
    private static readonly Dictionary<string, StatusEffect> Effects = new();

    /// <summary>For each ward effect's hash, the hashes of the statuses it blocks.</summary>
    internal static readonly Dictionary<int, HashSet<int>> Wards = new();

    public static string EffectName(MoveDef m) => "PH_SP_" + m.id;

    #region Effects

    /// <summary>Registers the surge, shield and ward moves as status effects.</summary>
    public static void Register()
    {
        foreach (MoveDef m in GameData.Moves.Values)
        {
            StatusEffect se = m.kind switch
            {
                "surge" => ScriptableObject.CreateInstance<SE_Surge>(),
                "shield" => ScriptableObject.CreateInstance<SE_Shield>(),
                "ward" => ScriptableObject.CreateInstance<SE_Ward>(),
                _ => null
            };
            // Moves of other kinds get no status effect and are played out in Fire.
            if (!se) continue;
            se.name = EffectName(m);
            se.m_icon = ItemIcons.TypeIcon(m.type);
            Effects[se.name] = se;
            Update(se, m);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }
    }

    public static void Reload()
    {
        foreach (MoveDef m in GameData.Moves.Values)
            if (Effects.TryGetValue(EffectName(m), out StatusEffect se)) Update(se, m);
    }

    private static void Update(StatusEffect se, MoveDef m)
    {
        se.m_name = m.name;
        se.m_tooltip = Tip(m, false);
        se.m_ttl = m.seconds;
        switch (se)
        {
            case SE_Surge s:
                s.Bar = m.bar; s.Share = m.heal;
                // The move's amount is a fraction on top of normal regen. For example, 0.5 gives a
                // multiplier of 1.5. A bar other than stamina or eitr boosts health regen.
                float mult = 1 + m.amount;
                if (m.bar == "stamina") s.m_staminaRegenMultiplier = mult;
                else if (m.bar == "eitr") s.m_eitrRegenMultiplier = mult;
                else s.m_healthRegenMultiplier = mult;
                break;
            case SE_Shield sh:
                sh.m_absorbDamage = m.absorb;
                // The world-level bonus is zeroed, so the bubble soaks exactly the move's absorb
                // value.
                sh.m_absorbDamageWorldLevel = 0f;
                break;
            case SE_Ward w:
                // The ward keeps stable hashes of the status names it blocks, using the default
                // list when the move names none. Wards holds the same set under the ward's own
                // hash, so it can be found from the effect's hash.
                w.Blocks = new HashSet<int>((m.blocks ?? WardDefault).Select(n => n.GetStableHashCode()));
                Wards[se.name.GetStableHashCode()] = w.Blocks;
                break;
        }
    }

    /// <summary>Shield effects borrow the vanilla Staff_shield's effects for their bubble, once, as soon as ObjectDB is there.</summary>
    private static bool _shieldLook;

    private static void ShieldLook()
    {
        // Runs once. A missing vanilla shield also sets the flag, so the warning is logged only
        // one time.
        if (_shieldLook || !ObjectDB.instance) return;
        if (ObjectDB.instance.GetStatusEffect("Staff_shield".GetStableHashCode()) is not SE_Shield v)
        {
            Logger.LogWarning("[Pokeheim] no vanilla Staff_shield: special shields have no bubble");
            _shieldLook = true;
            return;
        }
        foreach (SE_Shield sh in Effects.Values.OfType<SE_Shield>())
        {
            sh.m_startEffects = v.m_startEffects;
            sh.m_stopEffects = v.m_stopEffects;
            sh.m_breakEffects = v.m_breakEffects;
            sh.m_hitEffects = v.m_hitEffects;
        }
        _shieldLook = true;
    }
    #endregion

    #region Key

    private static float _saveIn;

    public static void Tick()
    {
        BoxData box = Box.Data;
        if (box == null || !Me)
        {
            ShowHud(null, null);
            return;
        }
        if (box.specialLeft > 0)
        {
            box.specialLeft = Mathf.Max(0, box.specialLeft - Time.deltaTime);
            // Saves at most every ten seconds while the recharge runs, and once more when it
            // reaches zero so a finished recharge is never lost on reload. _saveIn starts at zero,
            // so the first tick after a cast saves straight away.
            if ((_saveIn -= Time.deltaTime) <= 0 || box.specialLeft == 0)
            {
                Box.Save();                                       // every ten seconds, so a crash loses seconds rather than the whole
                _saveIn = 10;                                     // two minutes on a key we don't control the saving of
            }
        }
        Mon mon = SpecialMon();
        // Looks up the special by the party legendary's move id. A creature with no special id
        // looks up the empty string, and a move found but not marked special counts as none, so
        // the HUD box hides.
        MoveDef move = GameData.Moves.TryGetValue(mon?.Def.special ?? "", out MoveDef x) ? x : null;
        if (move is { IsSpecial: false }) move = null;
        ShowHud(mon, move);

        bool held = KeyPressed();
        // The special goes off only on a fresh press with the whole shortcut held, and never while
        // chat, the console, the menu, the inventory or a text box has the keyboard.
        if (!held || Chat.instance && Chat.instance.HasFocus() || Console.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || TextInput.IsVisible()) return;
        Try(mon, move);
    }

    /// <summary>The main key pressed this frame with all of its modifiers held.</summary>
    internal static bool KeyPressed() =>
        Input.GetKeyDown(Key.Value.MainKey) && Key.Value.Modifiers.All(Input.GetKey);

    /// <summary>The party's legendary, wherever it stands, so sitting at home never costs the move.</summary>
    private static Mon SpecialMon() => Box.Data?.party.Select(Box.Find)
        .FirstOrDefault(m => m?.Def?.rank == "legendary" && !m.Def.IsMega);

    private static void Try(Mon mon, MoveDef move)
    {
        BoxData box = Box.Data;
        PokeCreature pc = mon == null ? null : Party.Instance(mon);
        // The checks run in this order so the message names the first thing the player can act on.
        // The recharge is only reported once the creature could otherwise use the move.
        string why = mon == null ? "No legendary Runemon in your party."
            : move == null ? $"{mon.Def.name} has no special move yet."
            : mon.fainted ? $"{mon.Def.name} has fainted."
            : pc == null || pc.Character.IsDead() ? $"{mon.Def.name} must be out to use {move.name}."
            : box.specialLeft > 0 ? $"{move.name} is ready in {StatusEffect.GetTimeString(box.specialLeft, false, false)}."
            : null;
        if (why == null && Fire(pc, move, out why))
        {
            // The recharge starts only after Fire has answered true. A refusal inside Fire, such
            // as a missing MoveRunner or nobody fainted for a revive, costs nothing and shows its
            // reason instead.
            box.specialLeft = Cooldown;
            Box.Save();
            return;
        }
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, why, 0, null, false, true);
    }
    #endregion

    #region HUD

    private static RectTransform _root;
    private static Image _icon;
    private static TMP_Text _name, _time;
    private static string _lastRects;

    /// <summary>Its own little box next to the power one, built once with its pieces shaped like the vanilla ones (size, position,
    /// font and font size). Nothing of the vanilla box is touched. Its position follows the vanilla box every frame, since that
    /// box's scale can change after the build.</summary>
    private static void ShowHud(Mon mon, MoveDef move)
    {
        Hud hud = Hud.instance;
        if (!hud || !hud.m_gpRoot) return;                        // added while the hud exists, like the other modules' widgets
        if (!_root) Build(hud);
        bool show = move != null;
        if (_root!.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        if (!show) return;
        RectTransform gp = hud.m_gpRoot;
        _root.anchorMin = gp.anchorMin;
        _root.anchorMax = gp.anchorMax;
        _root.pivot = gp.pivot;
        // To the right of the vanilla box, past its scaled width.
        _root.anchoredPosition = gp.anchoredPosition +
            new Vector2(gp.rect.width * gp.localScale.x + 40f, 0f);
        LogRects(gp);
        float left = Box.Data.specialLeft;
        _icon.sprite = ItemIcons.TypeIcon(move.type);
        // While recharging, the icon's alpha is zero, so the box shows only the name and the time
        // left.
        _icon.color = left <= 0 ? Color.white : new Color(1, 0, 1, 0);
        _name.text = move.name;
        _time.text = left > 0 ? StatusEffect.GetTimeString(left, false, false) : Localization.instance.Localize("$hud_ready");
    }

    private static void Build(Hud hud)
    {
        RectTransform gp = hud.m_gpRoot;
        _root = BuildBox(hud, "PH_SpecialRoot", out _icon, out _name, out _time);
        Logger.LogInfo($"[Pokeheim] special HUD built from scratch next to the power root (vanilla icon {hud.m_gpIcon.rectTransform.rect.size}, font {hud.m_gpName.font?.name} {hud.m_gpName.fontSize}); vanilla children: {string.Join(", ", ChildNames(gp))}");
    }

    /// <summary>The empty box, so the special_move widget builds the same one under a name of its own.</summary>
    internal static RectTransform BuildBox(Hud hud, string name, out Image icon, out TMP_Text label, out TMP_Text time)
    {
        RectTransform gp = hud.m_gpRoot;
        RectTransform root = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // The box is a sibling of the power root, with its scale, anchors, pivot and size, so both
        // boxes share one layout space.
        root.SetParent(gp.parent, false);
        root.localScale = gp.localScale;
        root.anchorMin = gp.anchorMin;
        root.anchorMax = gp.anchorMax;
        root.pivot = gp.pivot;
        root.sizeDelta = gp.sizeDelta;
        icon = Part<Image>(root, "Icon", gp, hud.m_gpIcon.rectTransform);
        icon.sprite = hud.m_gpIcon.sprite;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        label = Text(root, "Name", gp, hud.m_gpName);
        time = Text(root, "Time", gp, hud.m_gpCooldown);
        return root;
    }

    /// <summary>A child of the new root shaped like the vanilla one: its size (scaled if the vanilla parent's scale differs),
    /// its position relative to the vanilla parent (scale differences included), and its anchors.</summary>
    private static T Part<T>(RectTransform parent, string name, RectTransform gp, RectTransform vanilla) where T : Component
    {
        GameObject go = new(name, typeof(RectTransform), typeof(T));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        // Converts the vanilla part's size into the new root's units. For example, a part at lossy
        // scale 0.5 under a root at 1 is drawn at half its rect size. A root at zero scale falls
        // back to 1, so it never divides by zero.
        float scale = gp.lossyScale.x > 0 ? vanilla.lossyScale.x / gp.lossyScale.x : 1;
        rt.sizeDelta = vanilla.rect.size * scale;
        // Takes the vanilla part's centre into the power root's local space and stores it relative
        // to the root's rect centre. With the anchors and pivot at the middle, that offset is the
        // anchored position.
        Vector3 pos = gp.InverseTransformPoint(vanilla.TransformPoint(vanilla.rect.center));
        rt.anchoredPosition = (Vector2)pos - gp.rect.center;
        return go.GetComponent<T>();
    }

    private static TMP_Text Text(RectTransform parent, string name, RectTransform gp, TMP_Text vanilla)
    {
        TextMeshProUGUI label = Part<TextMeshProUGUI>(parent, name, gp, vanilla.rectTransform);
        label.font = vanilla.font;
        label.fontSharedMaterial = vanilla.fontSharedMaterial;
        label.fontSize = vanilla.fontSize;
        label.fontStyle = vanilla.fontStyle;
        label.color = vanilla.color;
        label.alignment = vanilla.alignment;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        return label;
    }

    private static IEnumerable<string> ChildNames(Transform t)
    {
        foreach (Transform c in t) yield return c.name;
    }

    /// <summary>The placement of the power box and of ours, logged when it changes, so a misplaced box is read off a log line
    /// instead of guessed at.</summary>
    private static void LogRects(RectTransform power)
    {
        string now = $"power {Corners(power)} (active {power.gameObject.activeSelf}), special {Corners(_root)}";
        if (now == _lastRects) return;
        _lastRects = now;
        Logger.LogInfo("[Pokeheim] HUD icons: " + now);
    }

    internal static string Corners(RectTransform r)
    {
        Vector3[] c = new Vector3[4];
        r.GetWorldCorners(c);
        return $"({c[0].x:0},{c[0].y:0})-({c[2].x:0},{c[2].y:0})";
    }
    #endregion

    #region Casting

    /// <summary>A creature's special fired at the given target, if its special is a known special move. Answers whether it fired.</summary>
    public static bool FireWild(PokeCreature pc, Character target)
    {
        if (!GameData.Moves.TryGetValue(pc.Mon.Def.special ?? "", out MoveDef move) || !move.IsSpecial) return false;
        return Fire(pc, move, out _, target);
    }

    /// <summary>Fires a special: the creature turns toward its aim, the cast plays and the move's kind does its work. Delayed strikes
    /// run in the MoveRunner's coroutines, so a creature despawned mid-flight never runs them half done.
    /// A null target means the aim is worked out here.</summary>
    public static bool Fire(PokeCreature pc, MoveDef move, out string why, Character forced = null)
    {
        why = null;
        MoveRunner runner = pc.GetComponent<MoveRunner>();
        if (!runner) { why = $"{pc.Mon.Def.name} can't use moves right now."; return false; }
        if (move.kind == "revive" && !Box.Data.party.Select(Box.Find).Any(m => m?.Def != null && m.fainted))
        { why = "Nobody in your party has fainted."; return false; }
        // A forced target is aimed at as it stands, with no range check. Otherwise Aim may answer
        // null and give only a ground point.
        Character target = forced ? Aim(forced, out Vector3 at) : Aim(pc, move, out at);
        // Turn toward the aim point on the ground
        Vector3 lookDir = at - pc.transform.position;
        lookDir.y = 0;
        // Below 0.1 m of horizontal offset the direction is unreliable, so the creature keeps its
        // facing.
        if (lookDir.sqrMagnitude > 0.01f) pc.Character.SetLookDir(lookDir.normalized, 0.15f);
        pc.GetComponentInChildren<PokeRig>()?.Lunge();
        Fx.Play(move.castFx, pc.Character.GetCenterPoint(), pc.IsShrineBoss ? null : pc.Mon.Def, MoveLooks.TintOf(move));
        Logger.LogInfo($"[Pokeheim] {pc.Mon.Def.name} used special {move.name} ({move.kind}) " +
            (target ? "on " + target.GetHoverName() : $"at {at:F0}"));
        if (Pokeheim.ShowMoveMessages.Value)
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, $"{pc.Mon.Def.name} used {move.name}!", 0, null, false, true);
        // One set per cast, shared by every strike, shot and tick of the move, so its status lands
        // at most once per foe.
        HashSet<Character> hit = new();
        switch (move.kind)
        {
            case "beam":
                runner.StartCoroutine(Beam(runner, move, at, hit));
                break;
            case "quake":
                Area(runner, move, pc.transform.position, move.radius, 60, 3, hit);
                MoveLooks.Play(move, pc.transform.position, pc.transform.position, pc.transform);
                break;
            case "storm":
                runner.StartCoroutine(Storm(runner, move, at, hit));
                break;
            case "dash":
                runner.StartCoroutine(Dash(runner, move, at, hit));
                break;
            case "volley":
                runner.StartCoroutine(Volley(runner, move, at, hit));
                break;
            case "chain":
                runner.StartCoroutine(Chain(runner, move, target, at, hit));
                break;
            case "vortex":
                Area(runner, move, at, move.radius, -80, 1, hit);
                MoveLooks.Play(move, at, at);
                break;
            case "field":
                runner.StartCoroutine(Field(runner, move, at, hit));
                break;
            case "surge":
            case "shield":
            case "ward":
                ShieldLook();
                foreach (Character member in Team(pc, move))
                {
                    member.GetSEMan().AddStatusEffect(EffectName(move).GetStableHashCode(), true);
                    MoveLooks.Play(move, runner.Mouth(), member.transform.position, member.transform);
                    Fx.Play(move.hitFx, member.GetCenterPoint(), pc.IsShrineBoss ? null : pc.Mon.Def, MoveLooks.TintOf(move));
                }
                break;
            case "revive":
                Revive(move);
                break;
            case "roar":
                Roar(pc, move);
                break;
        }
        return true;
    }

    /// <summary>A forced target is aimed at as it is. Otherwise: the creature's own target when it lives and is within the move's
    /// range, else the foe in range closest to the view direction (within 30 degrees); none, it aims at the move's range ahead
    /// on the ground.</summary>
    private static Character Aim(Character forced, out Vector3 at)
    {
        at = forced.transform.position;
        return forced;
    }

    private static Character Aim(PokeCreature pc, MoveDef move, out Vector3 at)
    {
        Vector3 me = pc.transform.position;
        Character target = pc.Character.GetBaseAI()?.GetTargetCreature();
        // The creature's own target is kept only when it is alive and within the move's range.
        // Otherwise the foe nearest the view direction is picked, under 30 degrees.
        if (!target || target.IsDead() || Vector3.Distance(me, target.transform.position) > move.range)
        {
            target = null;
            Transform view = GameCamera.instance ? GameCamera.instance.transform : Me.transform;
            float best = 30;
            foreach (Character c in Enemies(pc.Character, me, move.range))
            {
                float a = Vector3.Angle(view.forward, c.GetCenterPoint() - view.position);
                if (a < best) { best = a; target = c; }
            }
            if (!target)
            {
                // Nothing to aim at: the move still goes somewhere, a point ahead at its own range
                Vector3 ahead = view.forward;
                ahead.y = 0;
                // Zeroing y before normalising keeps the full range on flat ground when the camera
                // looks up or down.
                at = me + ahead.normalized * move.range;
                at.y = ZoneSystem.instance.GetSolidHeight(at);
                return null;
            }
        }
        at = target.transform.position;
        return target;
    }

    /// <summary>Living characters of the other faction within <paramref name="radius"/> of <paramref name="center"/>.</summary>
    public static IEnumerable<Character> Enemies(Character user, Vector3 center, float radius) =>
        Character.GetAllCharacters()
            .Where(c => c && c != user && !c.IsDead() && BaseAI.IsEnemy(user, c) && Vector3.Distance(center, c.transform.position) <= radius)
            .ToList();

    /// <summary>One foe: the move's damage and push, and its status once per strike no matter how its parts overlap.</summary>
    private static void Hit(MoveRunner runner, MoveDef move, Character c, Vector3 from, float push, float stagger, HashSet<Character> statused)
    {
        if (!c || c.IsDead()) return;
        runner.Damage(move, c, from, push, stagger);
        if (!string.IsNullOrEmpty(move.status) && statused.Add(c))
            runner.Inflict(c, move.status, runner.Amount(move, move.statusPower, c, GameData.Effectiveness(move.type, PokeCreature.TypesOf(c))));
    }

    /// <summary>Everyone of the other faction within range of a point: earthquake, vortex and fields.</summary>
    private static void Area(MoveRunner runner, MoveDef move, Vector3 center, float radius, float push, float stagger, HashSet<Character> hit)
    {
        foreach (Character c in Enemies(runner.GetComponent<Character>(), center, radius)) Hit(runner, move, c, center, push, stagger, hit);
        Fx.Play(move.hitFx, center, null, MoveLooks.TintOf(move));
    }

    /// <summary>A special played as a burst of the given radius around a point, with no cooldown and no message.</summary>
    public static void Burst(PokeCreature pc, MoveDef move, Vector3 center, float radius)
    {
        MoveRunner runner = pc.GetComponent<MoveRunner>();
        if (!runner) return;
        Fx.Play(move.castFx, pc.Character.GetCenterPoint(), null, MoveLooks.TintOf(move));
        Logger.LogInfo($"[Pokeheim] {pc.Mon.Def.name} used {move.name} as a burst ({radius:0} m)");
        Area(runner, move, center, radius, 30, 2, new HashSet<Character>());
    }

    /// <summary>Horizontal distance from a point to a segment (to its start when the segment is a single point).</summary>
    private static float ToLine(Vector3 p, Vector3 a, Vector3 b)
    {
        b.y = a.y = p.y = 0;
        Vector3 d = b - a;
        // t is clamped to the segment, so foes behind the start or past the end are measured to
        // that end. A zero-length segment measures to a.
        float t = d.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0;
        return Vector3.Distance(p, a + d * t);
    }

    /// <summary>Everyone of the other faction within <paramref name="width"/> of the line a..b: one rule for the beam and the dash.</summary>
    private static IEnumerable<Character> OnLine(Character user, Vector3 a, Vector3 b, float width) =>
        Enemies(user, a, Vector3.Distance(a, b) + width).Where(c => ToLine(c.transform.position, a, b) <= width);

    /// <summary>A line from the mouth toward the aim, at the move's range; it hits once its look arrives.</summary>
    private static IEnumerator Beam(MoveRunner runner, MoveDef move, Vector3 at, HashSet<Character> hit)
    {
        // Aims one unit above the target point, so the beam does not run into the ground.
        Vector3 from = runner.Mouth(), dir = at + Vector3.up - from;
        Vector3 end = from + dir.normalized * move.range;
        float flight = MoveLooks.Play(move, from, end);
        if (flight > 0) yield return new WaitForSeconds(flight);               // the shell has to arrive before it acts
        if (!runner) yield break;
        foreach (Character c in OnLine(runner.GetComponent<Character>(), from, end, move.radius)) Hit(runner, move, c, from, 20, 1, hit);
    }

    /// <summary>Strikes fall over the move's seconds, none striking the same foe twice. Each one lands on a foe inside the
    /// radius half the time, otherwise somewhere round the aimed point.</summary>
    private static IEnumerator Storm(MoveRunner runner, MoveDef move, Vector3 at, HashSet<Character> hit)
    {
        HashSet<Character> struck = new();
        // At least one strike, and the strikes are spread evenly. For example, 5 strikes over 10 s
        // come 2 s apart.
        int count = Mathf.Max(1, move.count);
        for (int i = 0; i < count && runner; i++)
        {
            Character user = runner.GetComponent<Character>();
            List<Character> foes = Enemies(user, at, move.radius).ToList();
            Vector3 p;
            if (foes.Count > 0 && Random.value < 0.5f) p = foes[Random.Range(0, foes.Count)].transform.position;
            else
            {
                Vector2 r = Random.insideUnitCircle * move.radius;
                p = at + new Vector3(r.x, 0, r.y);
                p.y = ZoneSystem.instance.GetSolidHeight(p);
            }
            float flight = MoveLooks.Play(move, p + Vector3.up * 20, p);
            runner.StartCoroutine(StrikeAfter(runner, move, p, flight, hit, struck));
            yield return new WaitForSeconds(move.seconds / count);
        }
    }

    private const float StrikeRadius = 3f;

    /// <summary>One falling strike: lands after its look, on every foe within the strike radius of the point, once per foe even
    /// where two strikes overlap.</summary>
    private static IEnumerator StrikeAfter(MoveRunner runner, MoveDef move, Vector3 p, float delay, HashSet<Character> hit, HashSet<Character> struck)
    {
        if (delay > 0) yield return new WaitForSeconds(delay);                 // the fall has to land before it hurts
        if (!runner) yield break;
        foreach (Character c in Enemies(runner.GetComponent<Character>(), p, StrikeRadius))
            if (struck.Add(c)) Hit(runner, move, c, p, 10, 1, hit);
        Fx.Play(move.hitFx, p);
    }

    /// <summary>Charge: the creature itself runs toward the aim, a little past it, stopping short of a wall, and hits everyone
    /// along its path when it arrives.</summary>
    private static IEnumerator Dash(MoveRunner runner, MoveDef move, Vector3 at, HashSet<Character> hit)
    {
        Rigidbody body = runner.GetComponent<Rigidbody>();
        Vector3 start = runner.transform.position;
        Vector3 dir = at - start;
        dir.y = 0;
        // The charge runs 2 m past the aim point but never beyond the move's range.
        Vector3 end = start + dir.normalized * Mathf.Min(dir.magnitude + 2, move.range); // into the target, past it even
        if (Physics.Linecast(start + Vector3.up, end + Vector3.up, out RaycastHit wall,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")))
            end = wall.point - dir.normalized - Vector3.up;                          // a wall stops the charge in front of it
        end.y = ZoneSystem.instance.GetSolidHeight(end);                             // the ground at the end
        MoveLooks.Play(move, start + Vector3.up, end + Vector3.up, runner.transform);
        const float flight = 0.30f;                                      // the charge is quick
        // The charge covers the path in about 0.3 s whatever the frame rate. It may stop before t
        // reaches 1, so end is never set exactly.
        for (float t = 0; t < 1 && runner; t += Time.deltaTime / flight)
        {
            Vector3 p = Vector3.Lerp(start, end, t);
            if (body) body.position = p; else runner.transform.position = p;
            yield return null;
        }
        if (!runner) yield break;
        foreach (Character c in OnLine(runner.GetComponent<Character>(), start, end, Mathf.Max(1.5f, move.radius))) Hit(runner, move, c, start, 40, 2, hit);
    }

    /// <summary>Shots from the current mouth every 0.15 s, spread over the foes nearest the aimed point, each hitting when it
    /// arrives; no foe: the shots go on toward the aim.</summary>
    private static IEnumerator Volley(MoveRunner runner, MoveDef move, Vector3 at, HashSet<Character> hit)
    {
        Character user = runner.GetComponent<Character>();
        List<Character> foes = Enemies(user, at, Mathf.Max(move.radius, 4f)).OrderBy(c => Vector3.Distance(c.transform.position, at)).ToList();
        int count = Mathf.Max(1, move.count);
        for (int i = 0; i < count && runner; i++)
        {
            // Shots go round the foes, nearest first. For example, 5 shots over 2 foes hit them 3
            // and 2 times. A foe that has died is skipped without waiting.
            Character c = foes.Count > 0 ? foes[i % foes.Count] : null;
            if (c && c.IsDead()) continue;
            float delay = MoveLooks.Play(move, runner.Mouth(), c ? c.GetCenterPoint() : at + Vector3.up);
            if (c) runner.StartCoroutine(HitAfter(runner, move, c, delay, hit));
            yield return new WaitForSeconds(0.15f);
        }
    }

    private static IEnumerator HitAfter(MoveRunner runner, MoveDef move, Character c, float delay, HashSet<Character> hit)
    {
        if (delay > 0) yield return new WaitForSeconds(delay);  // the shot has to arrive before it hurts
        if (runner) Hit(runner, move, c, runner.transform.position, 0, 1, hit);
    }

    /// <summary>Lightning that jumps from body to the nearest one not yet struck, up to count bodies in all.</summary>
    private static IEnumerator Chain(MoveRunner runner, MoveDef move, Character first, Vector3 at, HashSet<Character> hit)
    {
        Character user = runner.GetComponent<Character>();
        Character c = first ? first : Enemies(user, at, Mathf.Max(move.radius, 4f)).OrderBy(e => Vector3.Distance(e.transform.position, at)).FirstOrDefault();
        Vector3 from = runner.Mouth();
        if (!c) { MoveLooks.Play(move, from, at + Vector3.up); yield break; }
        HashSet<Character> done = new();
        // Each jump only goes to a foe not yet struck within radius of the last one. The chain
        // ends early when none is left.
        for (int i = 0; i < Mathf.Max(1, move.count) && c && runner; i++)
        {
            done.Add(c);
            MoveLooks.Play(move, from, c.GetCenterPoint());
            yield return new WaitForSeconds(0.12f);  // the jump leaves visibly
            if (!runner) yield break;
            Hit(runner, move, c, from, 0, 1, hit);
            Fx.Play(move.hitFx, c.GetCenterPoint(), null, MoveLooks.TintOf(move));
            from = c.GetCenterPoint();
            Vector3 here = c.transform.position;
            c = Enemies(user, here, move.radius).Where(e => !done.Contains(e)).OrderBy(e => Vector3.Distance(e.transform.position, here)).FirstOrDefault();
        }
    }

    /// <summary>A zone at the aimed point that hits once a second for the move's seconds.</summary>
    private static IEnumerator Field(MoveRunner runner, MoveDef move, Vector3 at, HashSet<Character> hit)
    {
        // One tick per second, rounded. For example, 4.6 s gives 5 ticks and anything under 0.5 s
        // still gives one.
        int ticks = Mathf.Max(1, Mathf.RoundToInt(move.seconds));
        for (int i = 0; i < ticks && runner; i++)
        {
            MoveLooks.Play(move, at, at);
            Area(runner, move, at, move.radius, 0, 1, hit);
            yield return new WaitForSeconds(1);
        }
    }

    /// <summary>Who a blessing reaches: the player, the party members that are out, and other living players within the move's
    /// radius of the player.</summary>
    private static List<Character> Team(PokeCreature pc, MoveDef move)
    {
        // A wild caster's side is itself, or the standing members of its fight.
        if (pc.IsWild) return BossFight.Of(pc.Character) is { } fight ? fight.Members.Where(fight.Standing).Select(m => m.Character).ToList() : new() { pc.Character };
        // The list can repeat someone; AddStatusEffect is called once for each entry.
        List<Character> team = new() { Me };
        team.AddRange(Party.OutNow().Select(p => p.Character));
        List<Player> near = new();
        // A radius under 1 m is raised to 1 for finding nearby players.
        Player.GetPlayersInRange(Me.transform.position, Mathf.Max(move.radius, 1), near);
        team.AddRange(near.Where(p => p != Me && !p.IsDead()));
        return team;
    }

    /// <summary>Every fainted party member back at once with a share of their health.</summary>
    private static void Revive(MoveDef move)
    {
        foreach (Mon mon in Box.Data.party.Select(Box.Find).Where(m => m?.Def != null && m.fainted))
        {
            mon.fainted = false;
            mon.reviveIn = 0;
            // At least 1 hp, so a small heal share never leaves a revived member at zero.
            mon.hp = Mathf.Max(1, mon.MaxHp * move.heal);
            Logger.LogInfo($"[Pokeheim] {move.name} revived {mon.Summary()}");
        }
        Box.Save();
        Fx.Play(move.hitFx, Me.GetCenterPoint(), null, MoveLooks.TintOf(move));
    }

    /// <summary>Enemies within the move's radius flee from the roar for its seconds; bosses stand their ground.</summary>
    private static void Roar(PokeCreature pc, MoveDef move)
    {
        Vector3 from = pc.transform.position;
        MoveLooks.Play(move, from, from, pc.transform);
        Fx.Play(move.hitFx, from, null, MoveLooks.TintOf(move));
        int scared = 0;
        foreach (Character c in Enemies(pc.Character, from, move.radius))
        {
            if (c.IsBoss()) continue;
            // Overwrites any earlier roar on the same foe, so the latest one sets both the end
            // time and the point to flee from.
            Roared[c] = (Time.time + move.seconds, from);
            scared++;
        }
        Logger.LogInfo($"[Pokeheim] {move.name}: {scared} enemies flee for {move.seconds:0} s");
    }

    /// <summary>What a special says about itself: its own text, or one made from its kind and numbers.</summary>
    public static string Tip(MoveDef m, bool withKey = true)
    {
        if (!string.IsNullOrEmpty(m.text)) return m.text + (withKey ? KeyLine() : "");
        string p = $" ({m.type}, power {m.power:0}{(string.IsNullOrEmpty(m.status) ? "" : ", " + m.status)})";
        string effect = m.kind switch
        {
            "beam" => $"Fires a {m.range:0} m beam that hits everything in its way" + p,
            "quake" => $"Shakes the ground {m.radius:0} m around it: hits, staggers and knocks back every enemy" + p,
            "storm" => $"{m.count} strikes rain down over {m.seconds:0} s on a {m.radius:0} m area" + p,
            "dash" => $"Charges up to {m.range:0} m, hitting each enemy in its path" + p,
            "volley" => $"Fires {m.count} homing shots, spread over the enemies where it aims" + p,
            "chain" => $"Lightning that jumps between up to {m.count} enemies" + p,
            "vortex" => $"Pulls every enemy within {m.radius:0} m together and hits them all" + p,
            "field" => $"Leaves a {m.radius:0} m zone for {m.seconds:0} s that hurts enemies in it every second" + p,
            "surge" => $"Refills {m.heal:P0} of the {(m.bar == "stamina" ? "stamina" : m.bar == "eitr" ? "eitr" : "health")} of you, " +
                       $"your party and players near you, then it regenerates {m.amount:P0} faster for {m.seconds:0} s",
            "shield" => $"A bubble on you, your party and players near you that soaks up {m.absorb:0} damage (lasts {m.seconds:0} s)",
            "ward" => $"Clears {string.Join(", ", m.blocks ?? WardDefault)} from you, your party and players near you and keeps them off for {m.seconds:0} s",
            "revive" => $"Fainted party members come back at once with {m.heal:P0} health",
            "roar" => $"Enemies within {m.radius:0} m run away for {m.seconds:0} s (not bosses)",
            _ => m.kind
        };
        return effect + "." + (withKey ? KeyLine() : "");
    }

    /// <summary>
    /// For example, a Cooldown of 120 shows 2 min. The whole minutes are cut down, so 90 s would
    /// show 1.
    /// </summary>
    private static string KeyLine() => $"\nSpecial move: {Key.Value}, recharges in {(int)(Cooldown / 60)} min (your legendary's own timer).";

    private static readonly string[] WardDefault = { "Wet", "Cold", "Freezing", "Poison", "Burning", "Smoked" };
    #endregion

    /// <summary>The kinds of special move handled here.</summary>
    public static readonly string[] Kinds =
        { "beam", "quake", "storm", "dash", "volley", "chain", "vortex", "field", "surge", "shield", "ward", "revive", "roar" };

    /// <summary>Enemies a roar scared off: until when they flee, and the point they flee from.</summary>
    internal static readonly Dictionary<Character, (float until, Vector3 from)> Roared = new();
}

/// <summary>On start, refills a share of one bar: stamina, eitr, or health for anything else.</summary>
public class SE_Surge : SE_Stats
{
    /// <summary>
    /// Compared as written: any value other than "stamina" or "eitr", null included, falls through
    /// to healing.
    /// </summary>
    public string? Bar;
    /// <summary>
    /// A fraction of the bar's maximum; for example 0.25 on a 200-point stamina bar adds 50.
    /// </summary>
    public float Share;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (Bar == "stamina")
        {
            // Stamina and eitr exist only on players, so on any other character these bars do
            // nothing.
            if (character is Player player) player.AddStamina(Share * player.GetMaxStamina());
        }
        else if (Bar == "eitr")
        {
            if (character is Player player) player.AddEitr(Share * player.GetMaxEitr());
        }
        else character.Heal(Share * character.GetMaxHealth(), true);
    }
}

/// <summary>On start, clears the status effects it wards against.</summary>
public class SE_Ward : SE_Stats
{
    /// <summary>
    /// Hashes of the status effects to clear on start; the ward patch keys its blocking on these
    /// same hashes.
    /// </summary>
    public HashSet<int> Blocks = new HashSet<int>();

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Clears what is already on the character. Blocking new copies while the ward lasts is
        // left to WardPatch.
        foreach (var block in Blocks) character.GetSEMan().RemoveStatusEffect(block, true);
    }
}

/// <summary>A warded character does not take the effects its ward blocks.</summary>
[HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
internal static class WardPatch
{
    /// <summary>
    /// Runs on every status effect added to any character, so the empty-ward case has to stay
    /// cheap.
    /// </summary>
    private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect? __result)
    {
        foreach (var ward in Special.Wards)
            if (ward.Value.Contains(nameHash) && __instance.HaveStatusEffect(ward.Key))
            {
                // Returning false skips the original method, and the caller receives null as if
                // the effect had never started.
                __result = null;
                return false;
            }
        return true;
    }
}

/// <summary>A roared-at monster flees from the roar's point until its time is up.</summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class RoarPatch
{
    private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    private static readonly Func<BaseAI, float, Vector3, bool> Flee =
        AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "Flee"));

    /// <summary>
    /// Returning false replaces the whole AI tick with fleeing, so a roared monster neither attacks
    /// nor wanders.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
    {
        // This cheap early exit matters because the patch runs for every monster on every AI
        // update.
        if (Special.Roared.Count == 0) return true;
        var character = CharacterOf(__instance);
        if (!character || !Special.Roared.TryGetValue(character, out var roar)) return true;
        // roar.until is when the roar ends and roar.from the point to flee from; the entry is dropped
        // once the time has passed.
        if (Time.time > roar.until)
        {
            Special.Roared.Remove(character);
            return true;
        }
        Flee(__instance, dt, roar.from);
        // Setting __result to true tells the caller that the tick was handled.
        __result = true;
        return false;
    }
}

/// <summary>While the special key's modifiers are held, the guardian power does not start.</summary>
[HarmonyPatch(typeof(Player), "StartGuardianPower")]
internal static class SpecialKeyPatch
{
    private static bool Prefix(ref bool __result)
    {
        // The guard applies only when the special key has modifiers; a bare key never blocks the
        // guardian power.
        var pass = Special.Key != null && Special.Key.Value.Modifiers.Any()
            ? !Special.Key.Value.Modifiers.All(Input.GetKey)
            : true;
        if (pass) return true;
        __result = false;
        return false;
    }
}
