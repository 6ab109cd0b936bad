namespace Pokeheim;

using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stance moves of the party's mythical: timed status effects on the player, started with their own key
/// and kept on a cooldown in the save.
/// </summary>
internal static class Stance
{
	public const string Kind = "stance";
	/// <summary>
	/// The lower bound for every stance cooldown, in seconds.
	/// </summary>
	public const float MinCooldown = 120f;
	public static ConfigEntry<KeyboardShortcut>? Key;
	/// <summary>
	/// Seconds left until the next periodic save while the cooldown counts down.
	/// </summary>
	private static float _saveIn;
	private static RectTransform? _root;
	private static Image? _icon;
	private static TMP_Text? _name;
	private static TMP_Text? _time;

	static Player? Me => Player.m_localPlayer;

	public static Color[] AuraColors(string effect) => effect switch
	{
		"sky" or "barrage" => new[] { new Color(0.3f, 0.9f, 0.3f), new Color(0.8f, 1f, 0.6f) },
		"redirect" or "diamond" or "lastStand" => new[] { new Color(0.3f, 0.5f, 1f), new Color(0.8f, 0.9f, 1f) },
		"cleave" or "combo" or "boiler" => new[] { new Color(1f, 0.25f, 0.2f), new Color(1f, 0.7f, 0.4f) },
		"phantom" or "blink" or "nightmare" => new[] { new Color(0.65f, 0.3f, 0.9f), new Color(0.9f, 0.7f, 1f) },
		"timewarp" or "wish" or "psycho" => new[] { new Color(0.2f, 0.9f, 0.95f), new Color(0.8f, 1f, 1f) },
		_ => new[] { Color.white, new Color(1f, 0.8f, 0.95f) }
	};

	public static string EffectName(MoveDef m) => "PH_ST_" + m.id;

	/// Wait between two uses: the toml's value, but never less than 2 minutes.
	public static float CooldownOf(MoveDef m) => UnityEngine.Mathf.Max(MinCooldown, m.cooldown);

	/// <summary>
	/// One status effect per stance move, so a stance shows among the status icons like any other timed effect.
	/// </summary>
	public static void Register()
	{
		// Only moves of the stance kind get an effect; Cast looks each one up by the hash of
		// EffectName.
		foreach (var m in GameData.Moves.Values.Where(x => x.kind == Kind))
		{
			var se = ScriptableObject.CreateInstance<SE_Stance>();
			se.name = EffectName(m);
			se.m_name = m.name;
			se.m_tooltip = Tip(m, false);
			// This is only the default duration; Cast sets it again on every use from the move.
			se.m_ttl = m.seconds;
			se.m_icon = ItemIcons.TypeIcon(m.type);
			ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
		}
	}

	/// <summary>Every frame: counts the cooldown down, shows the stance box, and handles the key.</summary>
	public static void Tick()
	{
		var data = Box.Data;
		if (data is null || !Me)
		{
			// Outside a world or without save data, the box is hidden and the key is ignored.
			ShowHud(null, null);
			return;
		}
		if (data.stanceLeft > 0)
		{
			// Clamped at zero, so the equality check below fires exactly once when the countdown
			// ends.
			data.stanceLeft = UnityEngine.Mathf.Max(0, data.stanceLeft - Time.deltaTime);
			if ((_saveIn -= Time.deltaTime) <= 0 || data.stanceLeft == 0)
			{
				// Saved every 10 s while counting down, and once it reaches zero.
				Box.Save();
				_saveIn = 10f;
			}
		}
		var mon = StanceMon();
		GameData.Moves.TryGetValue(mon?.Def.special ?? "", out var move);
		// A mythical whose special move is not a stance shows no box and cannot use the key.
		if (move != null && move.kind != Kind) move = null;
		ShowHud(mon, move);
		// Keys typed into chat, the console, menus, the inventory or a text field must not start a
		// stance.
		if (KeyPressed() && (!Chat.instance || !Chat.instance.HasFocus())
			&& !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible())
			Try(mon, move);
	}

	private static bool KeyPressed()
	{
		// The stance key's own modifiers must all be held as it goes down.
		if (!Input.GetKeyDown(Key!.Value.MainKey) || !Key.Value.Modifiers.All(Input.GetKey)) return false;
		var mods = Special.Key?.Value.Modifiers;
		// If the special key's modifiers are held, the press belongs to the special key. The
		// stance key still counts if it has modifiers of its own.
		return !(mods != null && mods.Any() && mods.All(Input.GetKey)) || Key.Value.Modifiers.Any();
	}

	/// <summary>
	/// Only the first mythical in party order counts; unknown entries are passed over as null.
	/// </summary>
	private static Mon? StanceMon() => Box.Data?.party.Select(Box.Find)
		.FirstOrDefault(m => m?.Def?.rank == "mythical");

	private static void Try(Mon? mon, MoveDef? move)
	{
		var data = Box.Data;
		var pc = mon is not null ? Party.Instance(mon) : null;
		// Checks run in order, so only the first reason is shown; the cooldown is checked last.
		var whyNot = mon is null ? "No mythical Runemon in your party."
			: move is null ? mon.Def.name + " has no stance yet."
			: mon.fainted ? mon.Def.name + " has fainted."
			: !pc || pc.Character.IsDead() ? mon.Def.name + " must be out to use " + move.name + "."
			: data is not null && data.stanceLeft > 0 ? move.name + " is ready in " + StatusEffect.GetTimeString(data.stanceLeft) + "."
			: null;
		if (data is not null && whyNot is null && pc is not null && move is not null)
		{
			// The cooldown starts only when the cast succeeds, so an unknown or unregistered
			// effect costs nothing.
			if (Cast(pc.Mon.Def.name, move))
			{
				data.stanceLeft = CooldownOf(move);
				Box.Save();
			}
		}
		else if (whyNot is not null) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, whyNot);
	}

	/// <summary>Console hook: starts the stance the way the key does, without checking the cooldown.</summary>
	public static string Force(MoveDef move)
	{
		if (!Me) return "Not in a world.";
		// The first companion out names the user; with none out, the message says "You".
		var who = Party.OutNow().FirstOrDefault()?.Mon.Def.name ?? "You";
		return Cast(who, move) ? who + " used " + move.name + "." : move.name + " did not start (see the log).";
	}

	/// <summary>Known effect kinds, for the log: a typo or a leftover id in the toml says so instead of silently doing nothing.</summary>
	private static readonly HashSet<string> Known = new()
	{
		"test", "damage", "speed", "attackStamina", "blockStamina",
		"redirect", "diamond", "lastStand", "cleave", "combo", "boiler", "phantom", "blink", "nightmare",
		"timewarp", "wish", "psycho", "sky", "barrage", "genesis"
	};

	/// <summary>
	/// Puts the stance on the player for its seconds, plus its look (<see cref="MoveLooks"/>).
	/// The cooldown is the caller's to keep: the key refuses until it is done, the console hook does not.
	/// </summary>
	private static bool Cast(string who, MoveDef move)
	{
		// A null effect is checked as the empty string, so it is logged as unknown instead of
		// throwing.
		if (!Known.Contains(move.effect ?? ""))
		{
			Jotunn.Logger.LogWarning($"[Pokeheim] stance {move.id}: unknown effect '{move.effect}' (known: {string.Join(", ", Known)}), nothing happens");
			return false;
		}
		var me = Me!;
		var se = me.GetSEMan();
		var hash = EffectName(move).GetStableHashCode();
		se.AddStatusEffect(hash);
		// The effect is added before the check, so a hash whose effect is not an SE_Stance fails
		// only after the attempt.
		if (se.GetStatusEffect(hash) is not SE_Stance fx)
		{
			Jotunn.Logger.LogWarning($"[Pokeheim] stance {move.id}: status effect {EffectName(move)} is not registered");
			return false;
		}
		// Effect, V and W are set before Begin so that Begin sees this move's values.
		fx.Effect = move.effect;
		fx.V = move.power;
		fx.W = move.amount;
		fx.Begin();
		if (move.Look != null) MoveLooks.Play(move, me.GetCenterPoint(), me.GetCenterPoint(), me.transform, 0f, null);

		// The duration and tooltip are set again after adding, so every use carries the move's
		// current values.
		fx.m_ttl = move.seconds;
		fx.m_tooltip = Tip(move, false);
		var msg = who + " used " + move.name + "!";
		Jotunn.Logger.LogInfo($"[Pokeheim] {msg} (stance {move.effect}, {move.seconds:0} s, cooldown {CooldownOf(move):0} s)");
		if (Pokeheim.ShowMoveMessages.Value) MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg);
		if (move.effect == "genesis") Support.Genesis(move.seconds, move.power);
		if (move.effect == "test") MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Stance test: it works.");
		return true;
	}

	/// <summary>The active stance of that kind, or null. Null outside a world, too.</summary>
	internal static SE_Stance? Active(string effect)
	{
		if (!Me) return null;
		foreach (var se in Me!.GetSEMan().GetStatusEffects())
			if (se is SE_Stance st && st.Effect == effect) return st;
		return null;
	}

	internal static HitData Copy(HitData h) => new HitData
	{
		m_damage = h.m_damage, m_attacker = h.m_attacker, m_pushForce = h.m_pushForce,
		m_staggerMultiplier = h.m_staggerMultiplier, m_skill = h.m_skill, m_toolTier = h.m_toolTier,
		m_hitType = h.m_hitType, m_dir = h.m_dir, m_point = h.m_point, m_blockable = h.m_blockable,
		m_dodgeable = h.m_dodgeable, m_statusEffectHash = h.m_statusEffectHash
	};

	/// <summary>
	/// The stance's bite, called from <see cref="Pokeheim.DamagePatch"/> before the hit ticks its
	/// resistances and effects. The target has been chosen by the engine already, wall included.
	/// </summary>
	internal static void OnDamage(Character target, HitData hit)
	{
		var me = Me;
		if (!me || !target) return;

		if (target == me)
		{
			var diamond = Active("diamond");
			// Diamond cuts incoming damage by V: with V at 0.4, a hit of 100 becomes 60.
			if (diamond != null) hit.m_damage.Modify(1f - diamond.V);
			var boiler = Active("boiler");
			// Boiler raises incoming damage by W, paid alongside the stance's other effects.
			if (boiler != null) hit.m_damage.Modify(1f + boiler.W);
			return;
		}

		// Redirect takes hits on companions: a separate hit with the original's damage, straight at you.
		var redirect = Active("redirect");
		// Only companions' hits that carry damage are moved onto the player.
		if (redirect != null && PokeCreature.Of(target)?.IsCompanion == true && hit.GetTotalDamage() > 0f)
		{
			var redirected = Copy(hit);
			redirected.m_point = me!.GetCenterPoint();
			// The copied hit can be neither blocked nor dodged, so the player always takes it.
			redirected.m_blockable = false;
			redirected.m_dodgeable = false;
			redirected.m_damage.Modify(redirect.V);
			// The companion's hit stays in place but now carries zero damage.
			hit.m_damage.Modify(0f);
			Jotunn.Logger.LogInfo($"[Pokeheim] Loyal Bond: {target.GetHoverName()}'s hit redirected to you for {redirected.GetTotalDamage():0.0}");
			me.Damage(redirected);
			return; // backstab and Cleave do not apply to a hit this no longer is
		}

		var blink = Active("blink");
		var nightmare = Active("nightmare");
		// Nightmare takes precedence over blink and counts melee only. Blink counts melee and
		// spells.
		var surprise = nightmare != null ? IsMelee(hit.m_skill)
			: blink != null && (IsMelee(hit.m_skill) || IsSpell(hit.m_skill));
		if (surprise && hit.GetAttacker() == me && hit.m_hitType != HitData.HitType.Backstab)
		{
			// At least triple damage, or the backstab bonus if that is higher, times V if V is
			// above 1. With V at 2, the result is 6x.
			var mult = Mathf.Max(3f, hit.m_backstabBonus) * Mathf.Max(1f, (nightmare ?? blink!).V);
			Jotunn.Logger.LogInfo($"[Pokeheim] {(nightmare != null ? "Nightmare" : "Hyperspace Ring")}: {hit.m_skill} hit on {target.GetHoverName()} x{mult:0.#}");
			// The sleeper bonus applies once per target, because the target is removed from the
			// set here.
			if (nightmare != null && nightmare.Sleepers.Remove(target))
			{
				hit.m_damage.Modify(1f + nightmare.W);
				Jotunn.Logger.LogInfo($"[Pokeheim] Nightmare: first hit on sleeping {target.GetHoverName()}");
			}
			hit.m_damage.Modify(mult);
			// Resetting the bonus keeps the engine from applying the backstab multiplier a second
			// time.
			hit.m_backstabBonus = 1f;
		}

		// Cleave lifts the target's resistances toward normal damage.
		var cleave = Active("cleave");
		// A hit the engine already counts as a backstab is left without the cleave lift.
		if (cleave != null && hit.GetAttacker() == me && hit.m_hitType != HitData.HitType.Backstab)
		{
			var mods = target.GetDamageModifiers();
			ref var d = ref hit.m_damage;
			// Each damage type is lifted by its own resistance, and all of them read the same
			// modifiers.
			d.m_blunt *= Lift(mods.m_blunt, cleave.V);
			d.m_slash *= Lift(mods.m_slash, cleave.V);
			d.m_pierce *= Lift(mods.m_pierce, cleave.V);
			d.m_fire *= Lift(mods.m_fire, cleave.V);
			d.m_frost *= Lift(mods.m_frost, cleave.V);
			d.m_lightning *= Lift(mods.m_lightning, cleave.V);
			d.m_poison *= Lift(mods.m_poison, cleave.V);
			d.m_spirit *= Lift(mods.m_spirit, cleave.V);
		}
	}

	/// <summary>
	/// The factor that raises a resisted share of damage by the given points, up to full damage.
	/// Damage that is not resisted stays as it is.
	/// </summary>
	private static float Lift(HitData.DamageModifier m, float points) => m switch
	{
		HitData.DamageModifier.Resistant => 0.5f,
		HitData.DamageModifier.VeryResistant => 0.25f,
		HitData.DamageModifier.SlightlyResistant => 0.75f,
		_ => 1f
	} switch { >= 1f => 1f, var r => Mathf.Min(1f, r + points) / r };

	internal static bool IsSpell(Skills.SkillType s) => s is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic;
	internal static bool IsMelee(Skills.SkillType s) => s is Skills.SkillType.Swords or Skills.SkillType.Clubs
		or Skills.SkillType.Axes or Skills.SkillType.Polearms or Skills.SkillType.Spears
		or Skills.SkillType.Knives or Skills.SkillType.Unarmed;

	/// <summary>The name, icon and time of the stance, in a box beside the guardian power's.</summary>
	private static void ShowHud(Mon? mon, MoveDef? move)
	{
		var h = Hud.instance;
		if (!h) return;
		var gp = h.m_gpRoot;
		if (!gp) return;
		if (!_root) _root = Special.BuildBox(h, "PH_StanceRoot", out _icon, out _name, out _time);
		var on = move != null;
		// SetActive is called only when the state actually changes.
		if (_root!.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
		if (!on) return;
		_root.anchorMin = gp.anchorMin;
		_root.anchorMax = gp.anchorMax;
		_root.pivot = gp.pivot;
		// Placed two box widths, plus a 40-pixel gap, to the right of the guardian power box, and
		// kept in step with its anchors every frame.
		_root.anchoredPosition = gp.anchoredPosition + new Vector2((gp.rect.width * gp.localScale.x + 40f) * 2, 0);
		// When move is non-null, data was non-null in Tick.
		var left = Box.Data!.stanceLeft;
		if (_icon)
		{
			_icon!.sprite = ItemIcons.TypeIcon(move!.type);
			_icon.color = left <= 0 ? Color.white : new Color(1f, 0f, 1f, 0f);
		}
		if (_name) _name!.text = move!.name;
		if (_time) _time!.text = left > 0 ? StatusEffect.GetTimeString(left) : Localization.instance.Localize("$hud_ready");
	}

	public static string Tip(MoveDef m, bool withKey = true)
	{
		var text = !string.IsNullOrEmpty(m.text) ? m.text : Describe(m);
		var line = $"Stance for {m.seconds:0} s, recharges in {CooldownOf(m):0} s.";
		// Text that already ends with a period gets only a space before the added line.
		return text + (text.EndsWith(".") ? " " : ". ") + line
			+ (withKey ? $"\nStance key: {Key!.Value} (your mythical's own timer)." : "");
	}

	private static string Describe(MoveDef m) => m.effect switch
	{
		"test" => "A test stance: only shows a message",
		"damage" => $"Your hits do {m.power:P0} more",
		"speed" => $"You move {m.power:P0} faster",
		"attackStamina" => $"Attacks cost {m.power:P0} less stamina",
		"blockStamina" => $"Blocking costs {m.power:P0} less stamina",
		_ => m.effect ?? ""
	};
}
