/*
 * Declares the data shapes that Newtonsoft deserializes from the mod's JSON: species, moves and
 * their looks, biomes, type charts, items, altars and boss tuning. The classes named ...File are
 * the top-level objects, each wrapping lists or dictionaries of the public definitions. Field
 * initializers give the value used when a key is absent from the JSON. Members marked JsonIgnore
 * are never read from or written to JSON and hold derived or runtime-only state. MoveDef is the
 * only class here not marked Serializable, and it provides a shallow Clone.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pokeheim;

[Serializable]
public class SpeciesDef
{
    public int dex;
    public string id;
    public string name;
    /// <summary>One or two element keys.</summary>
    public string[] types;
    /// <summary>Hp, Atk, Def, SpAtk, SpDef, Speed.</summary>
    public int[] baseStats;
    public int baseExp;
    public int catchRate;
    public float height;
    public string shape;
    public float hover;
    public string growthRate;

    // For each stat in that order: Hp, Atk, Def, SpAtk, SpDef, Spd. What killing the species gives back.
    public int[] evYield = new int[6];

    /// <summary>
    /// Stays -1 when the JSON gives no genderRate.
    /// </summary>
    public int genderRate = -1;

    public List<EvolutionDef> evolutions = new();
    public float scale = 1f;
    public float modelScale = 1f;

    public bool wild = true;
    public bool included = true;
    public string body;
    public float hue;
    public float saturation;
    public float value;
    public string model;
    /// <summary>Height of the model, meters.</summary>
    public float modelHeight;
    public float modelLength;
    public float modelFeet;
    public bool inGround;
    /// <summary>height width length, anchor choice.</summary>
    public string sizeBy;
    public string[] hideMeshes;
    public string behavior;
    public string habitat;
    public string[] moves;
    /// <summary>
    /// The JSON key is "class", which can't be a C# field name, so it is mapped onto rank.
    /// </summary>
    [JsonProperty("class")]
    public string rank;
    public string special;
    public string airSpecial;
    public string megaOf;
    /// <summary>
    /// Any species with megaOf set counts as a mega, whatever megaOf holds.
    /// </summary>
    [JsonIgnore] public bool IsMega => megaOf != null;
    public string stone;
    public string tier;
    /// <summary>
    /// Megas are never in the dex, even with included true; a non-mega appears only while included
    /// is true.
    /// </summary>
    [JsonIgnore] public bool InDex => megaOf == null && included;
    /// <summary>
    /// dex is 1-based into GameData.DexNames, so dex 1 checks DexNames[0]. A species is a form when
    /// that slot names a different id, as when two ids share one dex number. A dex of 0, or one
    /// past the list's count, gives false instead of an index error.
    /// </summary>
    [JsonIgnore] public bool IsForm => dex >= 1 && dex <= GameData.DexNames.Count && GameData.DexNames[dex - 1] != id;
    /// <summary>
    /// Sums the six base stats, e.g. 45, 49, 49, 65, 65, 45 gives 318. baseStats has no
    /// initializer, so a species without it throws here.
    /// </summary>
    [JsonIgnore] public int Bst { get { int n = 0; foreach (int s in baseStats) n += s; return n; } }
    /// <summary>
    /// fossil and inGame are never taken from the JSON, so they start false on every loaded
    /// species.
    /// </summary>
    [JsonIgnore] public bool fossil;
    public SightingDef sighting;
    [JsonIgnore] public bool inGame;
}

[Serializable]
public class SightingDef
{
    public string biome;
    public string boss;
    /// <summary>Day or night; any other value sets no time limit.</summary>
    public string time;
    public string[] weather;
    public string[] near;
    public float radius;
    public bool afterOthers;
    public float chance;
    public string message;
    public string hint;
}

[Serializable]
public class EvolutionDef
{
    public string to;
    public int level;
    public string item;
    public bool trade;
    public string time;
    public string biome;
    /// <summary>
    /// Nullable, so a missing value stays distinguishable from an explicit 0.
    /// </summary>
    public int? physical;
    public string other;
}

[Serializable]
public class MoveTier
{
    public int minBst;
    public string name;
    public string effect;
    /// <summary>Damage, heal or shield.</summary>
    public float scale;
    /// <summary>One rider only.</summary>
    public string also;
    public float alsoScale;
    public float statusPower;
}

public class MoveDef
{
    public string id;
    public string name;
    public string type;
    /// <summary>Damage, support, stance or a special key.</summary>
    public string kind;
    public bool physical;
    public float power;
    public float cooldown;
    public float range;
    public float drain;
    public bool area;
    public string stat;
    public float amount;
    public float duration;
    public string status;
    public float statusPower;
    public float heal;
    public string style;
    public string trigger;
    public string effect;
    public int charges;
    public float cost;
    public string time;
    public string[] castFx;
    public string[] hitFx;
    public string[] playerFx;
    public string projectile;
    public VfxDef vfx;
    public string look;
    /// <summary>
    /// Only the look key string comes from the JSON; this object stays null until something assigns
    /// it.
    /// </summary>
    [JsonIgnore] public LookDef Look;
    public float radius;
    public int count;
    public float seconds;
    public string bar;
    public float absorb;
    public string[] blocks;
    public string text;
    public MoveTier[] tiers;
    /// <summary>
    /// Defaults to 1 when the move gives no scale.
    /// </summary>
    public float scale = 1f;
    /// <summary>Flight speed, long shots land late.</summary>
    public float projectileSpeed = 25f;
    /// <summary>
    /// Named like MoveTier's also and alsoScale, but never read from the JSON, so they start null
    /// and 0.
    /// </summary>
    [JsonIgnore] public string also;
    [JsonIgnore] public float alsoScale;

    /// <summary>
    /// MemberwiseClone copies fields one level deep. Arrays such as tiers and castFx, plus vfx and
    /// Look, stay shared with the source, so editing them through the copy changes both.
    /// Reassigning a field on the copy affects only the copy.
    /// </summary>
    public MoveDef Clone() => (MoveDef)MemberwiseClone();

    /// <summary>
    /// "damage" maps to "Attacking", "support" to Support.StyleName(style) and "stance" to
    /// "Stance". Any other kind listed in Special.Kinds maps to "Special", and anything else
    /// returns the raw kind string.
    /// </summary>
    [JsonIgnore] public string Category => kind == "damage" ? "Attacking" :
        kind == "support" ? Support.StyleName(style) :
        kind == "stance" ? "Stance" : IsSpecial ? "Special" : kind;
    /// <summary>
    /// Array.IndexOf uses exact, case-sensitive equality against Special.Kinds.
    /// </summary>
    [JsonIgnore] public bool IsSpecial => Array.IndexOf(Special.Kinds, kind) >= 0;
}

[Serializable]
public class VfxDef
{
    public string style;
    /// <summary>
    /// A vfx block that omits fields gets white, size 1, 8 particles and speed 20.
    /// </summary>
    public string color = "#ffffff";
    public float size = 1f;
    public int count = 8;
    public float speed = 20f;
    public string color2;
    public string texture;
}

[Serializable]
public class LookDef
{
    public string id;
    public string kind;
    public string projectile;
    public float speed;
    public bool sky;
    public string[] castFx;
    public string[] travelFx;
    public string[] hitFx;
    public string[] playerFx;
    public string tint;
    public float delay;
    public string note;
}

[Serializable]
public class BiomeDef
{
    public string biome;
    public int minLevel;
    public int maxLevel;
    public float spawnChance;
    public int maxSpawned;
    public float mobHit;
    public float mobHealth;
    public bool passive;
}

[Serializable]
public class TypeDef
{
    public string name;
    public string damage;
    /// <summary>
    /// Empty-array defaults let a type omit super, weak or immune without leaving null; an explicit
    /// JSON null still sets the field to null.
    /// </summary>
    public string[] super = Array.Empty<string>();
    public string[] weak = Array.Empty<string>();
    public string[] immune = Array.Empty<string>();
}


[Serializable]
public class MobTypes
{
    public string prefab;
    public string[] types;
}

[Serializable]
public class Cost
{
    public string item;
    public int amount;
}

[Serializable]
public class SpiritDef
{
    public string biome;
    public string name;
    public string basePrefab;
    public string color;
}

[Serializable]
public class RuneDef
{
    public string biome;
    public bool master;
    public string name;
    public string station;
    /// <summary>
    /// A recipe without amount yields 1.
    /// </summary>
    public int amount = 1;
    public List<Cost> cost = new();
}

[Serializable]
public class BeltDef
{
    public string name;
    public string basePrefab;
    public string station;
    public int amount = 1;
    public List<Cost> cost = new();
}

[Serializable]
public class TrainerRuneDef
{
    public int tier;
    public string name;
    /// <summary>Player must have killed this boss first.</summary>
    public string boss;
    public int cap;
}

[Serializable]
public class TrainerRunes
{
    /// <summary>
    /// Used as the cap when the JSON omits baseCap.
    /// </summary>
    public int baseCap = 12;
    public List<TrainerRuneDef> runes = new();
}

[Serializable]
public class EvoItemDef
{
    public string id;
    public string name;
    public string description;
    public int price;
    public string unlock;
    /// <summary>
    /// Items that don't name a basePrefab use "Amber"; mega stones below use "Ruby" the same way.
    /// </summary>
    public string basePrefab = "Amber";
}

[Serializable]
public class MegaStoneDef
{
    public string id;
    public string name;
    public string description;
    public int price;
    public string unlock;
    public string basePrefab = "Ruby";
}

[Serializable]
public class TraderPalDef
{
    public string trader;
    public string species;
    public float[] pos;
    public float yaw;
    public bool hover;
    public float size = 1f;
}

[Serializable]
public class LegendaryTierDef
{
    public string id;
    public string key;
    public string boss;
    public int level;
    public float health;
    public string biome;
    /// <summary>
    /// A tier without offering uses 50. Because phases starts as a new PhasesDef, a tier that omits
    /// phases gets every PhasesDef default below.
    /// </summary>
    public int offering = 50;
    public PhasesDef phases = new();
}

[Serializable]
public class PhasesDef
{
    public bool enabled = true;
    public float groundSeconds = 20f;
    public float airSeconds = 15f;
    public float staggerSeconds = 4f;
    public float staggerOffset = 8f;
    public float altitude = 7f;
    public float radius = 8f;
    public float speed = 6f;
    public float enrageAt = 0.5f;
    public float enrageFactor = 0.6f;
    public float airSpecialSeconds = 6f;
    public float diveSpeed = 20f;
    public float diveRadius = 2.5f;
    public float attackGap = 2.2f;
    public float windUp = 1f;
    public float diveWarn = 1.5f;
    public float diveStaggerChance = 1f;
    public float partyTargetChance;
}

[Serializable]
public class AltarMemberDef
{
    public string species;
    public float share;
    public string color;
    /// <summary>
    /// Empty rather than null, so a missing role compares as an empty string.
    /// </summary>
    public string role = "";
    public string[] after = Array.Empty<string>();
    public float slamShare;
    /// <summary>
    /// Slam radius, duration and wind-up fall back to 6, 12 and 2.5 when unset; slamShare alone
    /// defaults to 0.
    /// </summary>
    public float slamRadius = 6f;
    public float slamSeconds = 12f;
    public float slamWindUp = 2.5f;
    public List<AttackDef> attacks = new();
    public float bossScale = 2f;
    public float staggerFactor = 0.1f;
    public string[] chargeFx = Array.Empty<string>();
    public string[] slamFx = Array.Empty<string>();
}

/// <summary>One attack of a member's moveset, drawn by weight above the HP floor.</summary>
[Serializable]
public class AttackDef
{
    public string id;
    public string kind;
    public bool air;
    /// <summary>
    /// Unset weight is 1, so attacks that give no weight are equally likely against each other.
    /// </summary>
    public float weight = 1f;
    public float cooldown = 8f;
    public float minHp;
    /// <summary>
    /// With minHp 0 and maxHp 1 as defaults, an attack that sets neither has the widest window
    /// these two fields allow.
    /// </summary>
    public float maxHp = 1f;
    public float windUp = 1.5f;
    public float recover = 1f;
    public float share = 0.3f;
    public float radius = 3f;
    public float speed;
    public float range = 40f;
    public float angle = 60f;
    public float duration = 5f;
    public float tick;
    public float height = 6f;
    public int count = 1;
    public string telegraph = "ring";
    public string motion = "";
    public string clip = "";
    public string status = "";
    public string projectile = "";
    public string[] chargeFx = Array.Empty<string>();
    public string[] launchFx = Array.Empty<string>();
    public string[] hitFx = Array.Empty<string>();
}

[Serializable]
public class LoopDef
{
    public float gap = 3.5f;
    public float enrageAt = 0.3f;
    public float enrageGap = 2.5f;
    public float punishTaken = 1.25f;
    public float staggerSeconds = 2f;
    public int maxConcurrent = 1;
}

[Serializable]
public class AltarDef
{
    public string id;
    public string title;
    public string tier;
    public string biome = "Mountain";
    public int perWorld = 3;
    public bool enabled = true;
    public float maxDistance = 9500f;
    public string color = "#FFFFFF";
    public string[] after = Array.Empty<string>();
    /// <summary>
    /// Unlike members, weather and parameters, loop has no initializer and is null when the altar
    /// omits it.
    /// </summary>
    public LoopDef loop;
    public List<AltarMemberDef> members = new();
    public string mechanic = "";
    public string[] weather = Array.Empty<string>();
    /// <summary>
    /// Read from the JSON key "params"; defaults to an empty dictionary.
    /// </summary>
    [JsonProperty("params")]
    public Dictionary<string, float> parameters = new();
}

/// <summary>Boss fight tuning.</summary>
[Serializable]
public class BossFightDef
{
    public float graceSeconds = 5f;
    public float graceRadius = 60f;
    public float playerTargetChance = 0.7f;
    public float targetHoldSeconds = 4f;
    public float targetReach = 40f;
}

[Serializable]
public class FossilDef
{
    public string id;
    public string name;
    public string description;
    public string biome;
    /// <summary>
    /// Fossils default to the "Flint" prefab and an empty species list.
    /// </summary>
    public string basePrefab = "Flint";
    public string[] species = Array.Empty<string>();
}

[Serializable]
public class MasterDef
{
    public string name = "The Master";
    public string shoulder;
    public string side;
    public string wagon;
    public string[] circling;
    /// <summary>
    /// baseLevel and levelPerBoss default to 5 each; bossKeys defaults to an empty array.
    /// </summary>
    public int baseLevel = 5;
    public int levelPerBoss = 5;
    public string[] bossKeys = Array.Empty<string>();
    public float circleRadius = 2f;
    public int monumentsPerBiome = 10;
    public int fossilsMin = 2;
    public int fossilsMax = 2;
    public float fossilRadius = 30f;
    public string monumentName = "Carved stone";
    /// <summary>
    /// Every dialogue list starts empty, so an omitted list holds no lines rather than being null.
    /// </summary>
    public List<string> greets = new();
    public List<string> goodbyes = new();
    public List<string> randomTalk = new();
    public List<string> startTrade = new();
    public List<string> buy = new();
    public List<string> giveFossil = new();
    public List<string> giveNo = new();
}

[Serializable]
public class FoodDef
{
    public string id;
    public string name;
    public string effect;
    public string basePrefab;
    public string station;
    public int amount = 1;
    public List<Cost> cost = new();
}

[Serializable]
internal class SpeciesFile
{
    public List<SpeciesDef> species = new();
}

[Serializable]
internal class MegaFile
{
    public List<SpeciesDef> megas = new();
}

[Serializable]
internal class ModelSizeFile
{
    /// <summary>
    /// Entries are keyed by string, one ModelSize each.
    /// </summary>
    public Dictionary<string, ModelSize> sizes = new();
}

[Serializable]
public class ModelSize
{
    public float height;
    public float width;
    public float length;
    /// <summary>height width length.</summary>
    public string by = "height";
}

/// <summary>A species and whose cry it speaks with.</summary>
[Serializable]
internal class CryFile
{
    /// <summary>
    /// Each CryBorrow pairs an id with the id whose cry it uses.
    /// </summary>
    public List<CryBorrow> borrow = new();
}

[Serializable]
public class CryBorrow
{
    public string id;
    public string from;
}

[Serializable]
internal class MoveFile
{
    public List<MoveDef> moves = new();
}

[Serializable]
internal class LookFile
{
    public List<LookDef> looks = new();
}

[Serializable]
internal class BiomeFile
{
    public List<BiomeDef> biomes = new();
}

[Serializable]
internal class TypeFile
{
    public List<TypeDef> types = new();
    public List<MobTypes> mobs = new();
    /// <summary>
    /// elemental maps one string to another, and resist maps a string to per-key float values; both
    /// start empty.
    /// </summary>
    public Dictionary<string, string> elemental = new();
    public Dictionary<string, Dictionary<string, float>> resist = new();
}

[Serializable]
public class ItemFile
{
    /// <summary>
    /// forgePal has no default and stays null when absent. Every other section is initialized, so
    /// an omitted list is empty and an omitted block keeps its class defaults.
    /// </summary>
    public string forgePal;
    public float forgePalYaw;
    public List<SpiritDef> spirits = new();
    public List<RuneDef> runes = new();
    public BeltDef belt = new();
    public BeltDef bag = new();
    public TrainerRunes trainerRunes = new();
    public List<FoodDef> foods = new();
    public List<EvoItemDef> evoItems = new();
    public List<MegaStoneDef> megaStones = new();
    public List<FossilDef> fossils = new();
    public MasterDef master = new();
    public List<TraderPalDef> traderPals = new();
    public List<LegendaryTierDef> legendaryTiers = new();
    public List<AltarDef> altars = new();
    public BossFightDef bossFight = new();
}
