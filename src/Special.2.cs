using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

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
        // Item1 is the time the roar ends and Item2 the point to flee from; the entry is dropped
        // once the time has passed.
        if (Time.time > roar.Item1)
        {
            Special.Roared.Remove(character);
            return true;
        }
        Flee(__instance, dt, roar.Item2);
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
