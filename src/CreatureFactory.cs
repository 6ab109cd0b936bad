/*
 * Turns each SpeciesDef into a registered creature prefab once Jotunn reports vanilla creatures
 * available: Register subscribes Build, and Build unsubscribes and runs Add per species, each in
 * its own try. Add clones the named body, strips taming, breeding, drops and body hitboxes, and
 * tunes the MonsterAI. It then needs Models.Apply to succeed, or the species is cut and its prefab
 * destroyed. Species that pass get type-chart resistances, a voice, the mod's creature components
 * and, for water species, swimming, before being added to CreatureManager. PrefabName and
 * SpeciesOf map between species ids and prefab or instance names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    // Builds a wild creature from a body prefab, the moveset, and the Pokédex. Nothing here is
    // hand-tuned per species.
    internal static class CreatureFactory
    {
        /// <summary>
        /// Every built prefab is named Prefix plus the species id.
        /// </summary>
        public const string Prefix = "PH_";

        public static string PrefabName(SpeciesDef def)
        {
            return Prefix + def.id;
        }

        public static string SpeciesOf(GameObject go)
        {
            // Expects a name made by PrefabName: Unity's (Clone) suffix is removed and the first
            // Prefix.Length characters are cut unchecked, so PH_abc(Clone) gives abc.
            return go.name.Replace("(Clone)", "").Trim().Substring(Prefix.Length);
        }

        public static void Register()
        {
            // Has to be called before the event fires. Build runs once after that.
            CreatureManager.OnVanillaCreaturesAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribing first means a later firing of the event does not build every species
            // again.
            CreatureManager.OnVanillaCreaturesAvailable -= Build;
            foreach (SpeciesDef def in GameData.Species.Values)
            {
                // A species that throws is logged and skipped, and the rest still build.
                try { Add(def); }
                catch (Exception e) { Jotunn.Logger.LogError($"[Pokeheim] could not build {def.id} from '{def.body}': {e}"); }
            }
        }

        private static void Add(SpeciesDef def)
        {
            BiomeDef band = GameData.BandFor(def);
            var config = new CreatureConfig { Name = def.name };
            var custom = new CustomCreature(PrefabName(def), def.body, config);
            GameObject prefab = custom.Prefab;

            // Multiplies the body's own scale, so a scale of 0.5 halves it.
            prefab.transform.localScale *= def.scale;
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Tameable>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Procreation>());

            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop) drop.m_drops.Clear();

            // Searches inactive children too. The list is logged before the components are
            // destroyed.
            List<Component> bodyAttacks = prefab.GetComponentsInChildren<Aoe>(true).Cast<Component>()
                .Concat(prefab.GetComponentsInChildren<ImpactEffect>(true)).ToList();
            if (bodyAttacks.Count > 0) Jotunn.Logger.LogInfo(
                $"[Pokeheim] {def.id}: removed body hitboxes from {def.body}: "
                + string.Join(", ", bodyAttacks.Select(c => c.GetType().Name + " on " + c.name)));
            foreach (Component c in bodyAttacks) UnityEngine.Object.DestroyImmediate(c);

            // The body's MonsterAI must not go for objects or flee: only our AI decides.
            if (prefab.GetComponent<BaseAI>() is MonsterAI ai)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_circleTargetInterval = 6f;
                ai.m_circleTargetDuration = 2.5f;
                ai.m_circleTargetDistance = 6f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_afraidOfFire = false;
            }

            // Models.Apply decides whether the species exists. BossTest.StandIn later skips a cut
            // species too, because wild is cleared and no prefab is registered.
            if (!Models.Apply(prefab, def))
            {
                // No model for this species in any bundle, so it cannot exist in this game:
                // no prefab, no wild spawn, no sighting.
                def.included = false;
                def.wild = false;
                def.sighting = null;
                UnityEngine.Object.DestroyImmediate(prefab);
                Jotunn.Logger.LogWarning($"[Pokeheim] {def.id}: no model in any bundle, not built and cut (it never spawns)");
                return;
            }
            ApplyResistances(prefab, def);
            Voice.Apply(prefab, def);
            prefab.AddComponent<PokeCreature>();
            prefab.AddComponent<MoveRunner>();
            if (Regions.IsWaterSpecies(def)) MakeSwimmer(prefab, def);
            // Only reached when the model applied, so every registered species has a model.
            CreatureManager.Instance.AddCreature(custom);
            Jotunn.Logger.LogInfo($"[Pokeheim] built {PrefabName(def)} (body {def.body}, BST {def.Bst}, spawns in {band.biome})");
        }

        // Resistances come off the species' type chart, on the body and on its weak spots.
        private static void ApplyResistances(GameObject prefab, SpeciesDef def)
        {
            var character = prefab.GetComponent<Character>();
            if (!character) return;
            // The modifiers are read into a local, set by Set, then stored back. The weak spots
            // get the very same chart.
            HitData.DamageModifiers m = character.m_damageModifiers;
            Set(ref m, def);
            character.m_damageModifiers = m;
            foreach (var weakSpot in prefab.GetComponentsInChildren<WeakSpot>(true))
            {
                HitData.DamageModifiers w = weakSpot.m_damageModifiers;
                Set(ref w, def);
                weakSpot.m_damageModifiers = w;
            }
            // The log reads the stored chart.
            HitData.DamageModifiers chart = character.m_damageModifiers;
            Jotunn.Logger.LogInfo($"[Pokeheim] resist {def.id} ({string.Join("/", def.types)}): slash x{Mult(chart.m_slash)} pierce x{Mult(chart.m_pierce)} blunt x{Mult(chart.m_blunt)} fire x{Mult(chart.m_fire)} frost x{Mult(chart.m_frost)} lightning x{Mult(chart.m_lightning)} poison x{Mult(chart.m_poison)} spirit x{Mult(chart.m_spirit)}");
        }

        private static void Set(ref HitData.DamageModifiers m, SpeciesDef def)
        {
            // Every listed damage type is replaced from the species' types, so the body's own
            // values for these eight are not kept.
            m.m_blunt = Step(GameData.ResistMult("blunt", def.types));
            m.m_slash = Step(GameData.ResistMult("slash", def.types));
            m.m_pierce = Step(GameData.ResistMult("pierce", def.types));
            m.m_fire = Step(GameData.ResistMult("fire", def.types));
            m.m_frost = Step(GameData.ResistMult("frost", def.types));
            m.m_lightning = Step(GameData.ResistMult("lightning", def.types));
            m.m_poison = Step(GameData.ResistMult("poison", def.types));
            m.m_spirit = Step(GameData.ResistMult("spirit", def.types));
        }

        private static HitData.DamageModifier Step(float x)
        {
            // Rounds up to the next bucket: 0.3 becomes Resistant (0.5), 1.1 becomes SlightlyWeak
            // (1.25), and anything above 1.5, such as 4, becomes VeryWeak.
            if (x <= 0f) return HitData.DamageModifier.Immune;
            if (x <= 0.25f) return HitData.DamageModifier.VeryResistant;
            if (x <= 0.5f) return HitData.DamageModifier.Resistant;
            if (x <= 0.75f) return HitData.DamageModifier.SlightlyResistant;
            if (x <= 1f) return HitData.DamageModifier.Normal;
            if (x <= 1.25f) return HitData.DamageModifier.SlightlyWeak;
            if (x <= 1.5f) return HitData.DamageModifier.Weak;
            return HitData.DamageModifier.VeryWeak;
        }

        private static string Mult(HitData.DamageModifier d)
        {
            // Reverses Step for the log only. VeryWeak prints 2, and Normal or any value not
            // listed prints 1.
            switch (d)
            {
                case HitData.DamageModifier.Immune: return "0";
                case HitData.DamageModifier.VeryResistant: return "0.25";
                case HitData.DamageModifier.Resistant: return "0.5";
                case HitData.DamageModifier.SlightlyResistant: return "0.75";
                case HitData.DamageModifier.SlightlyWeak: return "1.25";
                case HitData.DamageModifier.Weak: return "1.5";
                case HitData.DamageModifier.VeryWeak: return "2";
                default: return "1";
            }
        }

        // Water-born species swim, with 40% of their hitbox height below the surface.
        private static void MakeSwimmer(GameObject prefab, SpeciesDef def)
        {
            if (prefab.GetComponent<Character>() is Character character)
            {
                character.m_canSwim = true;
                // Just the lower part under, so the swim pose lands at the surface
                // instead of standing on the floor.
                var capsule = prefab.GetComponent<CapsuleCollider>();
                float scale = prefab.transform.lossyScale.y;
                // Gives the hitbox bottom and top in metres, scaled by the prefab's world height
                // scale. Without a capsule the bottom is 0 and the top comes from
                // Models.DisplayHeight.
                float bottom = capsule ? (capsule.center.y - capsule.height * 0.5f) * scale : 0f;
                float top = capsule ? (capsule.center.y + capsule.height * 0.5f) * scale : Models.DisplayHeight(def.height);
                // Example: capsule centre 1, height 2 and scale 1.5 give bottom 0, top 3 and depth
                // 1.2. The clamp keeps the depth between 0.2 and 1.5 m.
                character.m_swimDepth = Mathf.Clamp(bottom + (top - bottom) * 0.4f, 0.2f, 1.5f);
                Jotunn.Logger.LogInfo($"[Pokeheim] {def.id} swims with its feet {character.m_swimDepth:0.00} m under water, hitbox {bottom:0.00}-{top:0.00} m ({top - character.m_swimDepth:0.00} m above the surface)");
            }
            // Water avoidance is turned off for any BaseAI, and land avoidance is turned on only
            // for a MonsterAI.
            if (prefab.GetComponent<BaseAI>() is BaseAI ai)
                ai.m_avoidWater = false;
            if (prefab.GetComponent<BaseAI>() is MonsterAI monsterAI)
                monsterAI.m_avoidLand = true; // beached shark: flop back in
        }
    }
}
