/*
 * Holds one creature's saved record and looks up its species data on each access from
 * GameData.Species by id, so Def, Stat and MaxHp see whatever catalog is loaded. Roll makes a
 * fresh record at full HP with random IVs, gender and nature; JSON goes through Newtonsoft, and
 * FillMissing repairs records as they are read.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    [Serializable]
    public class Mon
    {
        public string uid;
        public string species;
        public int level;
        public int xp;
        public float hp;
        public bool fainted;
        public float reviveIn;
        public string rune;
        public string ot;
        /// <summary>
        /// Six entries in baseStats order, with 0 as HP since MaxHp is Stat(0).
        /// </summary>
        public int[] ivs = new int[6];
        public int[] evs = new int[6];
        public string gender;
        public string nature;
        public string stone;
        public string baseSpecies;

        public static bool GenderSymbols = true;

        [Newtonsoft.Json.JsonIgnore]
        public string GenderMark { get { return gender == "M" ? "<color=#58A6FF>" + (GenderSymbols ? "\u2642" : "M") + "</color>" : gender == "F" ? "<color=#FF7BAC>" + (GenderSymbols ? "\u2640" : "F") + "</color>" : ""; } }

        // genderRate is the chance of female in eighths; below zero is genderless.
        public static string RollGender(SpeciesDef def)
        {
            // Range(0, 8) yields 0 to 7, so a rate of 1 gives F one time in eight, 8 always gives
            // F and 0 always M.
            return def == null || def.genderRate < 0 ? "" : UnityEngine.Random.Range(0, 8) < def.genderRate ? "F" : "M";
        }
        public static string RollNature() { return Stats.Natures[UnityEngine.Random.Range(0, Stats.Natures.Length)]; }

        // Older saves may lack sex and nature: they are rolled once when read.
        [Newtonsoft.Json.JsonIgnore]
        public bool RolledOnRead;

        [System.Runtime.Serialization.OnDeserialized]
        void FillMissing(System.Runtime.Serialization.StreamingContext _)
        {
            // A species that no longer loads falls back to baseSpecies when that one does.
            if (Def == null && !string.IsNullOrEmpty(baseSpecies) && GameData.Species.ContainsKey(baseSpecies))
            {
                species = baseSpecies; baseSpecies = null; RolledOnRead = true;
            }
            if (nature == null) { nature = RollNature(); RolledOnRead = true; }
            // With no species data the gender stays null, so a later read after the species loads
            // can still roll it.
            if (gender != null || Def == null) return;
            gender = RollGender(Def); RolledOnRead = true;
        }

        [Newtonsoft.Json.JsonIgnore]
        public SpeciesDef Def
        {
            get { SpeciesDef d; return GameData.Species.TryGetValue(species, out d) ? d : null; }
        }

        public int Stat(int stat)
        {
            // Needs Def to be non-null.
            return Stats.Calc(stat, Def.baseStats[stat], ivs[stat], evs[stat], level, Stats.NatureEffect(nature, stat));
        }

        [Newtonsoft.Json.JsonIgnore]
        public int MaxHp { get { return Stat(0); } }

        public static Mon Roll(SpeciesDef def, int level)
        {
            var mon = new Mon { uid = Guid.NewGuid().ToString("N"), species = def.id, level = Mathf.Clamp(level, 1, Stats.MaxLevel), gender = RollGender(def), nature = RollNature() };
            // The int Range excludes its top, so each IV is 0 to 31.
            for (int i = 0; i < 6; i++) mon.ivs[i] = UnityEngine.Random.Range(0, 32);
            // XP starts at the exact floor of the level, so the first gain counts from there.
            mon.xp = Stats.XpForLevel(def.growthRate, mon.level);
            mon.hp = mon.MaxHp;
            return mon;
        }

        public string ToJson() { return Newtonsoft.Json.JsonConvert.SerializeObject(this); }
        public static Mon FromJson(string json)
        {
            return string.IsNullOrEmpty(json) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<Mon>(json);
        }

        public string Summary()
        {
            // A species that isn't loaded has no max HP to show.
            return string.Format("{0} {1} {2} Lv{3} HP {4}/{5} IVs {6} EVs {7}",
                Def?.name ?? species, gender, nature, level, Mathf.CeilToInt(hp), Def != null ? (object)MaxHp : "?",
                string.Join("/", ivs), string.Join("/", evs));
        }
    }
}
