using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    /// <summary>
    /// Identity and lifecycle of a Pokémon creature, wild or captured. The Pokémon and its owner live
    /// on the ZDO, so they survive unloads and reconnects. Wild Mons are rolled by the owner when the
    /// creature first starts without data.
    /// </summary>
    public class PokeCreature : MonoBehaviour
    {
        public const string ZdoMon = "ph_mon";
        public const string ZdoOwner = "ph_owner";
        public string speciesId;   // from CreatureFactory at Awake

        [System.NonSerialized] public Mon Mon;          // the creature. Null = not decoded yet, or unknown
        [System.NonSerialized] public Character Character;
        private ZNetView _nview;

        /// <summary>How long a wild Pokémon stays hostile after a hit from a player or a tame one.</summary>
        public const float ProvokedSeconds = 60f;
        [System.NonSerialized] public float ProvokedUntil;
        [System.NonSerialized] public bool Fainting;
        [System.NonSerialized] public bool DisplayOnly;   // preview model: not counted as seen

        public const string ZdoCatching = "ph_catching";
        public const string ZdoBoss = "ph_boss";
        public const string ZdoBossHp = "ph_bosshp";
        /// <summary>True while a capture is in flight; shared with everyone through the ZDO.</summary>
        private bool _catching;
        public bool Catching
        {
            // The local flag answers at once on this client; the ZDO flag lets every peer see a
            // capture started elsewhere.
            get => _catching || _nview && _nview.IsValid() && _nview.GetZDO().GetBool(ZdoCatching);
            set
            {
                _catching = value;
                // Only true is written: clearing the local flag leaves the shared one set, so a
                // capture once started stays visible to others.
                if (value && _nview && _nview.IsValid()) _nview.GetZDO().Set(ZdoCatching, true);
            }
        }

        public bool Provoked => Time.time < ProvokedUntil;
        /// <summary>Friendly until hit: passive species, species of a passive band, and mythicals.
        /// A shrine boss never is.</summary>
        public bool Passive
        {
            get
            {
                if (IsShrineBoss) return false;
                var d = Mon?.Def;
                // A mythical counts as passive through its sighting, so it only fights once
                // provoked.
                return d != null && (d.behavior == "passive" || GameData.BandFor(d).passive || d.sighting != null);
            }
        }

        /// <summary>A wild mythical: glowing light, 3x health, 1.5x damage dealt.</summary>
        public bool WildMythical => IsWild && Mon?.Def?.sighting != null;

        public void MirrorHealth()     // the battle keeps the real stats
        {
            // Dead bodies are skipped so a fainted companion keeps its last HP instead of being
            // written down to zero.
            if (Mon != null && IsCompanion && !Character.IsDead())
                Mon.hp = Mathf.Clamp(Character.GetHealth() / Pokeheim.HpScale.Value, 0f, Mon.MaxHp);
        }

        /// <summary>Chance a ball thrown now catches this Pokémon: HP, rarity, tier, level. 1 for
        /// a master ball.</summary>
        public float CatchChance(RuneDef rune)
        {
            if (rune.master) return 1f;
            BiomeDef b = GameData.BandFor(Mon.Def);
            return Stats.CatchChance(Character.GetHealth(), Character.GetMaxHealth(), Mon.Def.catchRate,
                GameData.Tier(rune.biome), GameData.Tier(b.biome), Mon.level, b.minLevel, b.maxLevel,
                Pokeheim.CatchScale.Value);
        }

        // Extra model scale for bosses.
        public float BossScale = 1f;
        private static readonly HashSet<string> Logged = new();
        private int _sizeTries;

        /// <summary>
        /// Any nonzero owner id makes it a companion; a missing owner reads as 0, which means wild.
        /// </summary>
        public bool IsCompanion => _nview.IsValid() && _nview.GetZDO().GetLong(ZdoOwner, 0L) != 0L;
        public bool IsWild => !IsCompanion;
        public bool IsShrineBoss => _nview && _nview.IsValid() && _nview.GetZDO().GetBool(ZdoBoss);   // see Legendary

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            speciesId = CreatureFactory.SpeciesOf(gameObject);
        }

        private void Start()
        {
            Invoke("FitHitbox", 1f);
            if (!_nview.IsValid()) return;

            // A Mon set before Start, such as one assigned to a preview model, is kept and not
            // read again from the ZDO.
            if (Mon == null) Mon = Mon.FromJson(_nview.GetZDO().GetString(ZdoMon));
            // Values rolled while reading are written back by the owner only, so every peer then
            // reads the same Mon.
            if (Mon != null && Mon.RolledOnRead && _nview.IsOwner()) _nview.GetZDO().Set(ZdoMon, Mon.ToJson());

            if (Mon == null)
            {
                // Only the owner rolls a wild Mon; other peers wait until the owner's ZDO data
                // reaches them.
                if (!_nview.IsOwner() || !GameData.Species.TryGetValue(speciesId, out SpeciesDef def)) return;
                // The band of the biome it stands in wins; the species' home band covers biomes
                // that have none.
                BiomeDef band = GameData.BandForBiome(WorldGenerator.instance.GetBiome(transform.position))
                             ?? GameData.BandFor(def);
                // Random.Range with ints excludes the upper bound, so the +1 lets maxLevel be
                // rolled, e.g. band 5..8 gives 5, 6, 7 or 8.
                Mon = Mon.Roll(def, Random.Range(band.minLevel, band.maxLevel + 1));
                Save();
                Logger.LogInfo($"[Pokeheim] wild {Mon.Summary()} appeared");
            }

            // A stored species missing from the data leaves the creature as a plain mob with no
            // Mon.
            if (Mon.Def == null)
            {
                Logger.LogWarning($"[Pokeheim] {name}: unknown species '{Mon.species}'");
                Mon = null;
                return;
            }

            // in the dex!
            if (!IsCompanion && !DisplayOnly && Player.m_localPlayer
                && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 60f)
                Pokedex.Seen(Mon.species);

            // One that can swim keeps swimming.
            if (IsCompanion && Regions.IsWaterSpecies(Mon.Def)
                && Character.GetBaseAI() is { } ai)
            {
                ai.m_avoidWater = true;
                if (ai is MonsterAI mw) mw.m_avoidLand = false;
            }

            if (IsShrineBoss) Legendary.Setup(this);
            ApplyFromMon();
            if (WildMythical) Sightings.AddGlow(this);
            // The size is checked once per species per session, for the first one to start.
            if (Logged.Add(speciesId)) Invoke("CheckSize", 2f);
        }

        /// <summary>Fits the collider to the species' model.</summary>
        private void FitHitbox() => Models.FitHitbox(Character, speciesId);

        /// <summary>Resizes the model so its posed height matches the target height: the sized
        /// height where one is known, else the dex height, for models measured by height.
        /// Implausible ratios are logged but not applied. The result is logged once per species.</summary>
        private void CheckSize()
        {
            SpeciesDef def = Mon?.Def;
            if (def == null) return;
            if (!Models.PosedSize(gameObject, true, out float posed, out float length)) return;
            bool sized = Models.SizedHeight.TryGetValue(def.id, out float sizedPosed);
            float target = sized
                ? sizedPosed * def.scale
                : Models.DisplayHeight(def.height) * Pokeheim.SizeScale.Value * def.modelScale * def.scale;
            target *= BossScale;
            string player = Player.m_localPlayer && Models.PosedSize(Player.m_localPlayer.gameObject, false, out float p, out _)
                ? $"{p:0.00}" : "?";
            // Only species measured by height with a known model height are resized;
            // length-measured ones keep a ratio of 1.
            float ratio = (sized || def.modelHeight > 0f && def.sizeBy != "length")
                          && posed > 0.01f
                ? target / posed : 1f;

            string note = "";
            // For example a 1.2 m target on a 0.4 m pose gives x3.0, which is rejected and left at
            // x1.
            if (ratio < 0.5f || ratio > 2f)
            {
                // Outside that range the measure is not trusted.
                note = $", x{ratio:0.00} looks wrong: not applied";
                ratio = 1f;
                // Retries at most twice, four seconds apart, and only when the pose measured under
                // 0.1 m.
                if (posed < 0.1f && _sizeTries++ < 2) Invoke("CheckSize", 4f);   // measured before an animation pose applied
            }
            else if (Mathf.Abs(ratio - 1f) >= 0.08f)   // below that, the drift is no size
            {
                note = $", resized x{ratio:0.000}";
                transform.localScale *= ratio;
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def)) : null;
                // Scaling the prefab too makes later spawns of the species load at the new size on
                // every client.
                if (prefab) prefab.transform.localScale *= ratio;   // everyone who sees it loads the prefab
            }
            Logger.LogInfo($"[Pokeheim] size {def.id}: posed {posed:0.00} m tall, {length:0.00} m long; target {target:0.00} m " +
                           $"{(def.sizeBy == "length" ? "long" : "tall")} (dex {def.height} m); player {player} m{note}");
        }

        public void Save() => _nview.GetZDO().Set(ZdoMon, Mon.ToJson());

        /// <summary>Max HP and a companion's current HP from the stats, so the health bar reads right.
        /// Shrine bosses keep the max HP stored on their ZDO.</summary>
        public void ApplyFromMon()
        {
            // Health is set by the owner alone, since health changes from other peers would not
            // stick.
            if (!_nview.IsOwner() || Mon == null) return;
            float max = IsShrineBoss
                ? _nview.GetZDO().GetFloat(ZdoBossHp, Mon.MaxHp * HealthScale)
                : Mon.MaxHp * HealthScale;
            // A creature at full health is taken as new, so it is filled to the new max; a hurt
            // wild one keeps its current health.
            bool first = Character.GetHealth() >= Character.GetMaxHealth();
            Character.SetMaxHealth(max);
            // A companion shows at least 1 HP so its stored HP can't spawn it dead.
            if (IsCompanion) Character.SetHealth(Mathf.Clamp(Mon.hp, 1f, Mon.MaxHp) * Pokeheim.HpScale.Value);
            else if (first) Character.SetHealth(max);
        }

        /// <summary>Value scaling, applied only at the creature's body: the HP knob, the wild
        /// health knob for wild ones, and 3x for a wild mythical. Battle math uses unscaled Mon values.</summary>
        public float HealthScale => Pokeheim.HpScale.Value
            * (IsCompanion ? 1f : Pokeheim.WildHealth.Value)
            * (WildMythical ? 3f : 1f);
        public void DropSpirit()
        {
            // One spirit of the species' home biome, scaled by the world's drop rate.
            BiomeDef home = GameData.BandFor(Mon.Def);
            GameObject prefab = ZNetScene.instance.GetPrefab(GameData.SpiritId(home.biome));
            if (!prefab) return;
            ItemDrop drop = Object.Instantiate(prefab, transform.position + Vector3.up,
                Quaternion.identity).GetComponent<ItemDrop>();
            // ScaleDrops applies the world's drop-rate setting to a base stack of one.
            drop.SetStack(Game.instance.ScaleDrops(prefab, 1));
            Logger.LogInfo($"[Pokeheim] wild {Mon.Def.id} L{Mon.level} dropped {drop.m_itemData.m_stack} {prefab.name}");
        }

        /// <summary>The types of any character: a Pokémon through its species, anything else
        /// through types.json, trying the prefab name shortened at each '_'. Unknown creatures
        /// count as Normal and warn once.</summary>
        private static readonly string[] NormalType = { "Normal" };
        private static readonly HashSet<string> Untyped = new();

        public static string[] TypesOf(Character c)
        {
            PokeCreature pc = Of(c);
            if (pc?.Mon?.Def != null) return pc.Mon.Def.types;
            if (!c || c.IsPlayer()) return null;
            string prefab = Utils.GetPrefabName(c.gameObject);
            // A PH_ prefab whose Mon is not decoded yet still takes its types from the species.
            if (pc && prefab.StartsWith("PH_")
                && GameData.Species.TryGetValue(prefab.Substring("PH_".Length), out SpeciesDef def))
                return def.types;
            // Trims from the last underscore on each pass: "A_B_C" tries "A_B_C", then "A_B", then
            // "A".
            for (string key = prefab; ; key = key.Substring(0, key.LastIndexOf('_')))
            {
                if (GameData.MobTypes.TryGetValue(key, out string[] types)) return types;
                // Stops before a key that starts with '_' or has none, so Substring never gets -1.
                if (key.LastIndexOf('_') <= 0) break;
            }
            // Warns once per prefab name per session.
            if (Untyped.Add(prefab))
                Logger.LogWarning($"[Pokeheim] no type for creature '{prefab}' in types.json: counts as Normal");
            return NormalType;
        }

        public static PokeCreature Of(Character c) => c ? c.GetComponent<PokeCreature>() : null;
    }
}
