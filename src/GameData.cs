/*
 * Loads the mod's catalog from JSON files in its own data directory and in every data pack
 * directory, merging files of the same name in directory order, and answers lookups over it for
 * the rest of the mod. Load runs in a fixed order: it finds the directories, reads species, then
 * megas, sizes, dex names, cries, moves, looks, types, biomes and items, then sorts species into
 * biome bands and marks which are in the game. Prefab ids are built from fixed prefixes and
 * matched back against item lists by the lookup helpers. ResistMult turns a damage kind and the
 * defender's types into one of seven multipliers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    /// <summary>
    /// Everything here is static and shared. Load clears the readonly dictionaries in place but
    /// replaces Biomes, Items, DexNames and ModelSizes with new objects, so a caller holding one of
    /// those four from before a reload keeps the old data.
    /// </summary>
    public static class GameData
    {
        /// <summary>
        /// Keyed by species id; mega forms are stored here too, under their own ids.
        /// </summary>
        public static readonly Dictionary<string, SpeciesDef> Species = new Dictionary<string, SpeciesDef>();
        public static readonly Dictionary<string, MoveDef> Moves = new Dictionary<string, MoveDef>();
        public static readonly Dictionary<string, LookDef> Looks = new Dictionary<string, LookDef>();
        public static readonly Dictionary<string, TypeDef> Types = new Dictionary<string, TypeDef>();
        public static readonly Dictionary<string, string[]> MobTypes = new Dictionary<string, string[]>();
        /// <summary>
        /// Damage kind name to the attack type whose table entry ResistMult uses for it.
        /// </summary>
        public static readonly Dictionary<string, string> ElementalType = new Dictionary<string, string>();
        /// <summary>
        /// Defender type to damage kind to multiplier, read only for damage kinds that have no
        /// elemental type.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, float>> PhysResist = new Dictionary<string, Dictionary<string, float>>();
        public static List<BiomeDef> Biomes = new List<BiomeDef>();
        public static ItemFile Items = new ItemFile();
        public static List<string> DexNames = new List<string>();
        public static readonly Dictionary<string, List<SpeciesDef>> Megas = new Dictionary<string, List<SpeciesDef>>();
        public static readonly Dictionary<string, string> CryBorrows = new Dictionary<string, string>();
        public static Dictionary<string, ModelSize> ModelSizes = new Dictionary<string, ModelSize>();
        /// <summary>
        /// Species id to an index into Biomes, filled by AssignBiomes.
        /// </summary>
        static readonly Dictionary<string, int> _bandOf = new Dictionary<string, int>();
        /// <summary>
        /// Highest wild total per band, in band order; a band with no wild species keeps 0 and is
        /// skipped by BandIndexForBst.
        /// </summary>
        static int[] _bandMaxBst = new int[0];
        /// <summary>
        /// Ascending, so on a tie the nearest-step search in ResistMult keeps the lower step.
        /// </summary>
        static readonly float[] ResistSteps = { 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f };

        /// <summary>
        /// The lookups below rebuild these ids and compare them with prefab names, so changing a
        /// prefix here changes which prefabs they find.
        /// </summary>
        public static string RuneId(string biome) { return "PH_Rune_" + biome; }
        public static string BoundRuneId(string biome) { return "PH_RuneBound_" + biome; }
        public static string SpiritId(string biome) { return "PH_Spirit_" + biome; }
        public const string BeltId = "PH_Belt";
        public const string MegaBandId = "PH_MegaBand";
        public static string EvoItemId(string item) { return "PH_Evo_" + item; }
        public static string MegaStoneId(string stone) { return "PH_Mega_" + stone; }
        public static string FossilId(string fossil) { return "PH_Fossil_" + fossil; }
        public static FossilDef Fossil(string prefabName)
        {
            return Items.fossils.Find(f => FossilId(f.id) == prefabName);
        }
        public static string TrainerRuneId(int tier) { return "PH_TrainerRune_" + tier; }
        public static TrainerRuneDef TrainerRune(string prefabName)
        {
            return Items.trainerRunes.runes.Find(r => TrainerRuneId(r.tier) == prefabName);
        }
        /// <summary>
        /// A tier without its own rune falls back to baseCap.
        /// </summary>
        public static int LevelCap(int tier)
        {
            var r = Items.trainerRunes.runes.Find(x => x.tier == tier);
            return r != null ? r.cap : Items.trainerRunes.baseCap;
        }

        // The band a species was sorted into; one without a band takes the first band whose highest total reaches its own, the last band if none does.
        public static BiomeDef BandFor(SpeciesDef d)
        {
            int band; return Biomes[_bandOf.TryGetValue(d.id, out band) ? band : BandIndexForBst(d.Bst)];
        }

        static int BandIndexForBst(int bst)
        {
            // With band maxima {300, 450, 600}, a total of 460 fails the first two and returns
            // band 2; 700 passes none and falls through to the last band, also 2.
            for (int i = 0; i < _bandMaxBst.Length && i < Biomes.Count; i++) if (_bandMaxBst[i] > 0 && bst <= _bandMaxBst[i]) return i;
            return Biomes.Count - 1;
        }

        public static BiomeDef BandForBiome(Heightmap.Biome biome)
        {
            // Compares the enum's name with the biome string; null when no band names that biome.
            return Biomes.Find(b => b.biome == biome.ToString());
        }
        public static RuneDef Rune(string prefabName)
        {
            return Items.runes.Find(r => RuneId(r.biome) == prefabName);
        }
        public static RuneDef BoundRune(string prefabName)
        {
            return Items.runes.Find(r => BoundRuneId(r.biome) == prefabName);
        }
        public static int Tier(string biome)
        {
            // An unknown biome gives -1 from FindIndex, clamped to 0, so it counts as the first
            // tier.
            return Math.Max(0, Biomes.FindIndex(b => b.biome == biome));
        }
        public static string BiomeColor(string biome)
        {
            var s = Items.spirits.Find(x => x.biome == biome);
            return s != null ? s.color : null;
        }

        // Seven multipliers from 0.25 to 2: the elementals read the type table, the physicals read the resistances of the defender's types.
        public static float ResistMult(string damage, string[] defenderTypes)
        {
            var mult = 1f;
            // Elemental kinds ignore PhysResist; physical kinds multiply one factor per defender
            // type, and a type or kind missing from the table leaves the product unchanged.
            if (ElementalType.TryGetValue(damage, out var element)) mult = Effectiveness(element, defenderTypes);
            else if (defenderTypes != null) foreach (var mt in defenderTypes)
                    if (PhysResist.TryGetValue(mt, out var frac) && frac.TryGetValue(damage, out var f)) mult *= f;
            // An immunity or a zero factor returns exactly 0 instead of snapping to the lowest
            // step of 0.25.
            if (mult <= 0f) return 0f;
            var best = ResistSteps[0];
            // Nearest step by distance: a physical product of 0.9 becomes 1, a double weakness of
            // 4 becomes 2, and 0.625, halfway between 0.5 and 0.75, stays 0.5 because the
            // comparison is strict.
            foreach (var s in ResistSteps) if (Math.Abs(s - mult) < Math.Abs(best - mult)) best = s;
            return best;
        }

        public static float Effectiveness(string attackType, string[] defenderTypes)
        {
            // A missing attack type, no defender types or a type not in the table all count as
            // neutral.
            if (attackType == null || defenderTypes == null || !Types.TryGetValue(attackType, out var def)) return 1f;
            var mult = 1f;
            foreach (var d in defenderTypes)
            {
                // Immunity is checked first, and once the product is 0 later factors keep it at 0;
                // super against one type and weak against the other gives 2 × 0.5 = 1.
                if (Array.IndexOf(def.immune, d) >= 0) mult = 0f;
                else if (Array.IndexOf(def.super, d) >= 0) mult *= 2f;
                else if (Array.IndexOf(def.weak, d) >= 0) mult *= 0.5f;
            }
            return mult;
        }

        static string _dir;
        // Every data directory to read: this mod's own first, then every data pack found, in case-insensitive order of their paths.
        static List<string> _dirs = new List<string> { };
        public const string PackMarker = "runemons-pack.json";

        public static void Load(string dir)
        {
            // _dirs has to be set before any ReadAll, which walks it.
            _dir = dir;
            _dirs = FindPacks(dir);
            Species.Clear(); Moves.Clear(); Types.Clear(); MobTypes.Clear(); Megas.Clear();
            CryBorrows.Clear();
            var speciesParts = ReadAll("species.json");
            // Runs before Merge, which writes the later files into the first part's token, so
            // these counts are per file.
            Logger.LogInfo("[Pokeheim] data packs: " + string.Join(", ", _dirs.Select(d => string.Format("{0} ({1} species)", d, speciesParts.Where(p => p.dir == d).Sum(p => ((p.json["species"] as JArray)?.Count ?? 0))))));
            // Arrays concatenate across packs, so an id listed in two packs is seen twice and the
            // later valid entry overwrites the earlier; an invalid later entry is skipped and
            // leaves the earlier one.
            foreach (var d in Merge<SpeciesFile>(speciesParts).species)
            {
                // Stat indexes baseStats by stat 0 to 5, so shorter arrays are refused here.
                if (d.baseStats == null || d.baseStats.Length != 6 || d.moves == null || d.moves.Length != 2)
                {
                    Logger.LogWarning("[Pokeheim] species '" + d.id + "' skipped: needs 6 baseStats and 2 moves");
                    continue;
                }
                Species[d.id] = d;
            }
            // Megas are read after the species so that megaOf can find its base species.
            LoadMegas();
            ModelSizes = Read<ModelSizeFile>("model_sizes.json").sizes;
            // Of all the dexnames.json files, the longest list is taken.
            DexNames = ReadAll("dexnames.json").Select(p => p.json.ToObject<List<string>>()).OrderByDescending(l => l.Count).FirstOrDefault() ?? new List<string>();
            // A borrow lands after the whole catalog is there, so a cry names a species in any folder of the merge.
            foreach (var b in Read<CryFile>("cries.json").borrow) if (b.id != null && b.from != null) CryBorrows[b.id] = b.from;
            // With duplicate move ids, the last one read wins.
            foreach (var m in Read<MoveFile>("moves.json").moves) Moves[m.id] = m;
            Looks.Clear(); foreach (var l in Read<LookFile>("looks.json").looks) if (l.id != null) Looks[l.id] = l;
            MoveLooks.Expand();
            var tf = Read<TypeFile>("types.json");
            foreach (var t in tf.types) Types[t.name] = t;
            foreach (var mt in tf.mobs) MobTypes[mt.prefab] = mt.types;
            ElementalType.Clear(); PhysResist.Clear();
            foreach (var kv in tf.elemental) ElementalType[kv.Key] = kv.Value;
            foreach (var kv in tf.resist) PhysResist[kv.Key] = kv.Value;
            Biomes = Read<BiomeFile>("biomes.json").biomes;
            // Keeps Biomes non-empty, which BandFor and BandIndexForBst need to return a band.
            if (Biomes.Count == 0) Biomes.Add(new BiomeDef { biome = "Meadows", minLevel = 1, maxLevel = 12, spawnChance = 30, maxSpawned = 3 });
            Items = Read<ItemFile>("items.json");
            // Comes after Biomes and Items are replaced and megas are in Species, since the bands
            // come from Biomes and cover every loaded species.
            AssignBiomes();
            // A species is in the game if it is caught in the wild, sighted, hatched from a fossil or called at an enabled altar.
            foreach (var d in Species.Values) { d.fossil = false; d.inGame = d.wild || d.sighting != null; }
            foreach (var f in Items.fossils)
                foreach (var mon in f.species) if (Species.TryGetValue(mon, out var d)) d.fossil = d.inGame = true;
            foreach (var a in Items.altars.Where(a => a.enabled)) foreach (var m in a.members) if (Species.TryGetValue(m.species, out var d)) d.inGame = true;
            // The whole evolution line of a species in the game is in the game.
            for (bool changed = true; changed;)
            {
                changed = false;
                // Repeats passes until one marks nothing new, so a chain A to B to C is covered
                // even if C is visited before B; it follows evolutions forward only, and ends
                // because a pass can only switch species from out to in.
                foreach (var f in Species.Values.Where(s => s.inGame)) foreach (var e in f.evolutions) if (Species.TryGetValue(e.to, out var to) && !to.inGame) to.inGame = changed = true;
            }
            foreach (var d in Species.Values) foreach (var m in d.moves) if (!Moves.ContainsKey(m)) Logger.LogWarning("[Pokeheim] species '" + d.id + "' uses unknown move '" + m + "'");
            Logger.LogInfo(string.Format("[Pokeheim] loaded {0} species ({1} of them mega forms), {2} moves, {3} types, ", Species.Count, Megas.Values.Sum(l => l.Count), Moves.Count, Types.Count) + string.Format("{0} mob types, {1} biomes, {2} runes, {3} foods: {4}", MobTypes.Count, Biomes.Count, Items.runes.Count, Items.foods.Count, string.Join(", ", Species.Keys)));
        }

        /// <summary>
        /// Each mega keeps its own stats but takes moves, EV yield, growth, gender and catch rates,
        /// base XP and rank from the base species; it is never wild and has no evolutions, so
        /// AssignBiomes places it by tier or total.
        /// </summary>
        static void LoadMegas()
        {
            foreach (var m in Read<MegaFile>("megas.json").megas)
            {
                if (m.megaOf == null || !Species.TryGetValue(m.megaOf, out var baseSpecies) || m.baseStats == null || m.baseStats.Length != 6)
                {
                    Logger.LogWarning("[Pokeheim] mega '" + m.id + "' skipped: needs a loaded megaOf species and 6 baseStats"); continue;
                }
                m.moves = baseSpecies.moves;
                m.evYield = baseSpecies.evYield;
                m.growthRate = baseSpecies.growthRate;
                m.genderRate = baseSpecies.genderRate; m.catchRate = baseSpecies.catchRate; m.baseExp = baseSpecies.baseExp; m.rank = baseSpecies.rank;
                m.wild = false;
                m.evolutions = new List<EvolutionDef>();
                Species[m.id] = m;
                List<SpeciesDef> list;
                if (!Megas.TryGetValue(baseSpecies.id, out list)) Megas[baseSpecies.id] = list = new List<SpeciesDef>();
                // The same mega id read twice leaves one list entry, the later one.
                list.RemoveAll(x => x.id == m.id);
                list.Add(m);
            }
        }

        // Wild species ordered by total and split evenly across the bands, the same number per band; the others go to their tier, or by their total.
        static void AssignBiomes()
        {
            _bandOf.Clear();
            int bands = Biomes.Count;
            var wild = Species.Values.Where(s => s.wild).ToList();
            // Dex number breaks ties in total, so the order, and with it the bands, is the same on
            // every load.
            wild = wild.OrderBy(s => s.Bst).ThenBy(s => s.dex).ToList();
            var maxBst = new int[bands]; var minBst = new int[bands]; var count = new int[bands];
            for (int i = 0; i < wild.Count; i++)
            {
                // Band is floor(i × bands / count), in long against overflow; 10 wild species over
                // 3 bands split 4, 3 and 3 (i 0 to 3, 4 to 6, 7 to 9).
                int band = (int)((long)i * bands / wild.Count);
                _bandOf[wild[i].id] = band;
                // The list is ascending, so a band's first species sets its minimum and its last
                // one its maximum.
                if (count[band]++ == 0) minBst[band] = wild[i].Bst;
                maxBst[band] = wild[i].Bst;
            }
            _bandMaxBst = maxBst;
            // Must follow the line above because BandIndexForBst reads _bandMaxBst; an explicit
            // tier goes through Tier, so an unknown tier name lands in band 0.
            foreach (var d in Species.Values.Where(s => !s.wild)) _bandOf[d.id] = d.tier != null ? Tier(d.tier) : BandIndexForBst(d.Bst);
            Logger.LogInfo(string.Format("[Pokeheim] biomes by BST ({0} wild, {1} not wild): ", wild.Count, Species.Count - wild.Count) + string.Join(", ", Biomes.Select((b, i) => string.Format("{0} {1} ({2})", b.biome, count[i], count[i] > 0 ? minBst[i] + "-" + maxBst[i] : "empty"))));
        }

        public static void Reload() { Load(_dir); }

        // This mod's own data directory, and every directory under the plugins folder that holds a runemons-pack.json.
        static List<string> FindPacks(string dataDir)
        {
            // The mod's own directory comes first, so every pack merges over it.
            var dirs = new List<string> { dataDir };
            try
            {
                // Recursive search; the sort keeps the merge order the same across file systems.
                foreach (var marker in Directory.GetFiles(Paths.PluginPath, PackMarker, SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    var dir = Path.GetDirectoryName(marker);
                    // Skips a directory already listed, such as the mod's own when it also holds a
                    // marker.
                    if (!dirs.Contains(dir)) dirs.Add(dir);
                }
            }
            catch (Exception e) { Logger.LogError("[Pokeheim] could not look for data packs: " + e.Message); }
            if (dirs.Count == 1) Logger.LogWarning("[Pokeheim] no data pack found (no " + PackMarker + "): no species, nothing to catch");
            return dirs;
        }

        /// <summary>
        /// One parsed token per directory in _dirs order that has the file; a file that fails to
        /// read or parse is logged and left out while the others still load.
        /// </summary>
        static List<(string dir, JToken json)> ReadAll(string file)
        {
            var parts = new List<(string, JToken)>();
            foreach (var dir in _dirs)
            {
                var path = Path.Combine(dir, file);
                if (!File.Exists(path)) continue;
                try
                {
                    // No date parsing: text that looks like a date stays text.
                    var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None };
                    parts.Add((dir, JToken.ReadFrom(reader)));
                }
                catch (Exception e) { Logger.LogError("[Pokeheim] could not read " + path + ": " + e.Message); }
            }
            return parts;
        }

        // Each file is merged over the ones before it; arrays concatenate.
        static T Merge<T>(List<(string dir, JToken json)> parts) where T : new()
        {
            JToken merged = null;
            foreach (var incoming in parts.Select(p => p.json))
            {
                // Objects merge property by property into the first token and arrays append; when
                // either side is not a container, the incoming token replaces everything merged so
                // far.
                if (merged is JContainer m && incoming is JContainer) m.Merge(incoming, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat });
                else merged = incoming;
            }
            try
            {
                // With no parts, or when conversion fails, a default-constructed T is returned, so
                // a missing or broken file leaves that section empty instead of stopping Load.
                T value = merged != null ? merged.ToObject<T>() : default(T);
                return value != null ? value : new T();
            }
            catch (Exception e) { Logger.LogError("[Pokeheim] could not read " + typeof(T).Name + ": " + e.Message); return new T(); }
        }

        static T Read<T>(string file) where T : new()
        {
            return Merge<T>(ReadAll(file));
        }
    }
}
