// Stand-in for the game: the vanilla prefabs the plug-in and its data name (effects, projectiles, status effects,
// items, creatures and bosses, the player, pieces, a boat, locations), built at boot from one table under an inactive root.
using System;
using System.Collections.Generic;
using UnityEngine;
using SoftReferenceableAssets;

internal static class VanillaPrefabs
{
    // kind, name, a number (health, damage, stack, food, ttl, quantity), extra (drop, effect, projectile, boss, biome, ...).
    // Order matters: a row may name prefabs of the rows above it.
    private static readonly (string kind, string name, float n, string extra)[] Table =
    {
        ("vfx", "vfx_HitSparks", 0, ""), ("vfx", "vfx_bush_leaf_puff", 0, ""), ("vfx", "vfx_HealthUpgrade", 0, ""),
        ("vfx", "vfx_FireballHit", 0, ""), ("vfx", "vfx_RockDestroyed_large", 0, ""), ("vfx", "vfx_prespawn", 0, ""), ("vfx", "vfx_spawn", 0, ""),
        ("fx", "fx_creature_tamed", 0, ""), ("fx", "fx_GP_Activation", 0, ""), ("fx", "fx_StaffShield_Hit", 0, ""),
        ("fx", "fx_iceshard_launch", 0, ""), ("fx", "fx_iceshard_hit", 0, ""), ("fx", "fx_fireball_staff_explosion", 0, ""),
        ("fx", "fx_eikthyr_stomp", 0, ""), ("fx", "fx_eikthyr_forwardshockwave", 0, ""), ("fx", "fx_lightning", 0, ""),
        ("fx", "fx_chainlightning_hit", 0, ""), ("fx", "fx_goblinking_groundpunch", 0, ""),
        ("sfx", "sfx_Potion_health_Start", 0, ""), ("sfx", "sfx_Potion_health_minor", 0, ""), ("sfx", "sfx_prespawn", 0, ""),
        ("sfx", "sfx_spawn", 0, ""), ("sfx", "sfx_build_hammer_stone", 0, "UI_Build_Stone_01"), ("sfx", "sfx_coins_pile_destroyed", 0, "Pickup_MagicBells03"),
        ("proj", "staff_iceshard_projectile", 0, "fx_iceshard_hit"), ("proj", "Imp_fireball_projectile", 0, "vfx_FireballHit"),
        ("proj", "spear_projectile", 0, "vfx_HitSparks"), ("proj", "bow_projectile", 0, "vfx_HitSparks"),
        ("se", "Wet", 120, "Lightning"), ("se", "Cold", 60, ""), ("se", "Freezing", 60, ""), ("se", "Poison", 10, ""),
        ("se", "Burning", 5, ""), ("se", "Smoked", 10, ""), ("se", "Potion_poisonresist", 600, "Poison Resistant"),
        ("rested", "Rested", 480, ""), ("shield", "Staff_shield", 120, "fx_StaffShield_Hit"),
        ("Material", "Amber", 20, ""), ("Material", "Ruby", 20, ""), ("Material", "Flint", 50, ""), ("Material", "Wood", 50, ""),
        ("Material", "Stone", 50, ""), ("Material", "Resin", 50, ""), ("Material", "LeatherScraps", 50, ""), ("Material", "DeerHide", 50, ""),
        ("Material", "Dandelion", 50, ""), ("Material", "Coins", 999, ""), ("Misc", "SilverNecklace", 30, ""),
        ("food", "Blueberries", 8, ""), ("food", "Raspberry", 7, ""), ("food", "Honey", 8, ""), ("food", "MushroomMagecap", 8, "eitr"),
        ("Consumable", "MeadHealthMedium", 10, ""), ("Consumable", "MeadPoisonResist", 10, "Potion_poisonresist"),
        ("OneHandedWeapon", "SwordIron", 55, ""), ("OneHandedWeapon", "SwordSilver", 75, ""), ("OneHandedWeapon", "SwordBlackmetal", 95, ""),
        ("OneHandedWeapon", "SpearFlint", 20, "spear_projectile"), ("Bow", "Bow", 22, "bow_projectile"),
        ("TwoHandedWeapon", "StaffIceShards", 12, "staff_iceshard_projectile"),
        ("Shield", "ShieldBanded", 1, ""), ("Shield", "ShieldSilver", 1, ""), ("Shield", "ShieldBlackmetal", 1, ""),
        ("Utility", "BeltStrength", 1, ""), ("Chest", "ArmorPaddedCuirass", 1, ""), ("Legs", "ArmorPaddedGreaves", 1, ""),
        ("Shoulder", "CapeLox", 1, ""), ("Helmet", "HelmetPadded", 1, ""), ("Customization", "Hair3", 1, ""), ("Customization", "Beard5", 1, ""),
        ("creature", "Boar", 10, "LeatherScraps"), ("creature", "Deathsquito", 10, ""), ("creature", "Ghost", 60, ""),
        ("creature", "Greydwarf", 40, "Resin"), ("creature", "Greyling", 20, "Resin"), ("creature", "Hatchling", 100, ""),
        ("creature", "Lox", 1000, "LeatherScraps"), ("creature", "Neck", 5, ""), ("creature", "Serpent", 800, ""),
        ("creature", "Troll", 600, ""), ("creature", "Wolf", 80, ""),
        ("boss", "Eikthyr", 500, "eikthyr"), ("boss", "gd_king", 2500, "gdking"), ("boss", "Bonemass", 5000, "bonemass"),
        ("boss", "Dragon", 7500, "dragon"), ("boss", "GoblinKing", 10000, "goblinking"), ("boss", "SeekerQueen", 12500, "queen"),
        ("boss", "Fader", 15000, "fader"),
        ("player", "Player", 25, ""),
        ("station", "piece_workbench", 0, ""), ("station", "forge", 0, ""), ("station", "piece_cauldron", 0, ""),
        ("piece", "fire_pit_haldor", 0, ""), ("wall", "stone_wall_2x1", 0, ""), ("wall", "stone_pillar", 0, ""),
        ("wall", "stone_wall_1x1", 0, ""), ("wall", "stone_floor_2x2", 0, ""), ("rock", "RockDolmen_1", 0, ""),
        ("chest", "TreasureChest_meadows_buried", 0, "Coins"), ("ship", "Karve", 0, ""),
        ("location", "StartTemple", 1, "Meadows"), ("location", "Runestone_Meadows", 3, "Meadows"),
        ("location", "Vendor_BlackForest", 1, "BlackForest"), ("altar", "Eikthyrnir", 1, "Eikthyr"), ("altar", "GDKing", 1, "gd_king"),
        ("altar", "Bonemass", 1, "Bonemass"), ("altar", "Dragonqueen", 3, "Dragon"), ("altar", "GoblinKing", 1, "GoblinKing"),
    };

    private static readonly string[] Flying = { "Deathsquito", "Hatchling", "Dragon" };
    private static readonly Dictionary<string, GameObject> s_built = new();
    private static readonly Dictionary<string, StatusEffect> s_effects = new();
    private static Transform s_root;
    private static Material s_material;

    internal static void Build()
    {
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        s_root = root.transform;
        s_material = new Material(Shader.Find("Standard")) { name = "vanilla" };
        foreach (var (kind, name, n, extra) in Table)
        {
            switch (kind)
            {
                case "vfx": case "sfx": case "fx": Effect(name, kind, extra); break;
                case "proj": Projectile(name, extra); break;
                case "se": case "rested": case "shield": Status(name, kind, n, extra); break;
                case "food": case "Consumable": case "Material": case "Misc": case "OneHandedWeapon": case "Bow": case "TwoHandedWeapon":
                case "Shield": case "Utility": case "Chest": case "Legs": case "Shoulder": case "Helmet": case "Customization": Item(name, kind, n, extra); break;
                case "creature": case "boss": case "player": Creature(name, kind, n, extra); break;
                case "ship": Ship(name); break;
                case "location": case "altar": Location(name, kind, (int)n, extra); break;
                default: Piece(name, kind, extra); break;
            }
        }
    }

    private static GameObject Get(string name) => s_built.TryGetValue(name, out var go) ? go : null;

    // A prefab root under the inactive holder (so nothing on it wakes), optionally networked; registered later by kind.
    private static GameObject New(string name, bool net, bool named = true, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_root, false);
        if (net) go.AddComponent<ZNetView>();
        if (named) s_built[name] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static AnimationClip Clip(string name, float length, bool loop, params AnimationEvent[] events) =>
        new() { name = name, length = length, isLooping = loop, events = events };

    private static void Mesh(GameObject go, Vector3 size, bool skinned = false)
    {
        // The mesh holds only bounds, raised by half the height so its base sits at the origin,
        // and no vertices or triangles, unlike the game's modelled prefabs.
        var mesh = new Mesh { name = go.name, bounds = new Bounds(Vector3.up * (size.y / 2f), size) };
        if (skinned) { var r = go.AddComponent<SkinnedMeshRenderer>(); r.sharedMesh = mesh; r.sharedMaterial = s_material; return; }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = s_material;
    }

    private static EffectList Effects(params string[] names)
    {
        var list = new List<EffectList.EffectData>();
        foreach (var n in names) if (Get(n) is GameObject go) list.Add(new EffectList.EffectData { m_prefab = go });
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    private static void Register(GameObject go)
    {
        ZNetScene.instance.Add(go);
        if (go.GetComponent<ItemDrop>()) ObjectDB.instance.Add(go);
    }

    // Particles (with a material), a sound emitter, or both; each removes itself after a moment.
    private static void Effect(string name, string kind, string clip)
    {
        var go = New(name, false);
        if (kind != "sfx")
        {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = s_material;
        }
        if (kind != "vfx")
        {
            go.AddComponent<AudioSource>();
            // Each sound is a generated clip of 4410 samples at 44100 Hz, a tenth of a second of
            // silence, not the game's recorded audio.
            go.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(string.IsNullOrEmpty(clip) ? name : clip, 4410, 1, 44100, false, null) };
        }
        go.AddComponent<TimedDestruction>().m_timeout = 2f;
        Register(go);
    }

    private static void Projectile(string name, string hitEffect)
    {
        var go = New(name, true);
        Mesh(Child(go, "attach"), new Vector3(0.1f, 0.1f, 1f));
        var p = go.AddComponent<global::Projectile>();
        p.m_hitEffects = Effects(hitEffect);
        p.m_respawnItemOnHit = name == "spear_projectile";
        Register(go);
    }

    private static void Status(string name, string kind, float ttl, string extra)
    {
        StatusEffect se = kind switch
        {
            "rested" => ScriptableObject.CreateInstance<SE_Rested>(),
            "shield" => ScriptableObject.CreateInstance<SE_Shield>(),
            _ => ScriptableObject.CreateInstance<SE_Stats>(),
        };
        se.name = name;
        se.m_name = name;
        se.m_ttl = ttl;
        // A stats effect's extra is a damage type it makes the wearer weak to, or "Type Modifier".
        var mod = extra.Split(' ');
        if (se is SE_Shield shield) shield.m_hitEffects = shield.m_breakEffects = se.m_startEffects = Effects(extra);
        else if (se is SE_Stats stats && Enum.TryParse(mod[0], out HitData.DamageType type))
            stats.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = mod.Length > 1 ? Enum.Parse<HitData.DamageModifier>(mod[1]) : HitData.DamageModifier.Weak });
        s_effects[name] = se;
        ObjectDB.instance.Add(se);
    }

    // An item on the ground: a body, a mesh under "attach", and its shared data; n is the stack, damage or food value;
    // extra is a weapon's projectile, a consumable's status effect, or "eitr" for a food that gives eitr.
    private static void Item(string name, string kind, float n, string extra)
    {
        var go = New(name, true, true, "item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Mesh(Child(go, "attach"), new Vector3(0.3f, 0.3f, 0.3f));
        var drop = go.AddComponent<ItemDrop>();
        var item = drop.m_itemData;
        var s = item.m_shared;
        // Icons are plain 4×4 textures named after the item, not the game's artwork.
        var icon = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        s.m_name = name;
        s.m_description = name;
        s.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)) };
        s.m_itemType = kind == "food" ? ItemDrop.ItemData.ItemType.Consumable : Enum.Parse<ItemDrop.ItemData.ItemType>(kind);
        s.m_maxStackSize = kind is "Material" or "Misc" or "food" or "Consumable" ? (int)n : 1;
        s.m_weight = kind == "Material" ? 0.5f : 1f;
        s.m_value = kind == "Misc" ? (int)n : 0;
        item.m_dropPrefab = go;
        // Every food stat comes from the row's one number: Blueberries with 8 get 16 health, 24
        // stamina, regen 1 and a stack of 50 in place of 8, and MushroomMagecap also gets 24 eitr;
        // the game sets each stat per food.
        if (kind == "food") { s.m_maxStackSize = 50; s.m_food = n * 2f; s.m_foodStamina = n * 3f; s.m_foodRegen = 1f; if (extra == "eitr") s.m_foodEitr = n * 3f; }
        // MeadHealthMedium names no effect in its row, so its m_consumeStatusEffect stays unset,
        // whereas the game's mead applies a healing effect when drunk.
        if (kind == "Consumable" && s_effects.TryGetValue(extra, out var drink)) s.m_consumeStatusEffect = drink;
        if (kind == "OneHandedWeapon")
        {
            bool spear = !string.IsNullOrEmpty(extra);
            s.m_skillType = spear ? Skills.SkillType.Spears : Skills.SkillType.Swords;
            if (spear) s.m_damages.m_pierce = n; else s.m_damages.m_slash = n;
            s.m_useDurability = true;
            s.m_maxQuality = 4;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = spear ? "spear_poke" : "swing_longsword", m_attackRange = 2f, m_hitEffect = Effects("vfx_HitSparks") };
            s.m_secondaryAttack = spear
                ? new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_attackProjectile = Get(extra), m_projectileVel = 30f, m_consumeItem = true, m_attackStamina = 15f }
                : new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "sword_secondary", m_attackRange = 2.5f, m_damageMultiplier = 3f, m_attackStamina = 20f };
        }
        // The bow shoots its arrow; the staff casts its shards for eitr. Neither has a secondary attack.
        if (kind is "Bow" or "TwoHandedWeapon")
        {
            bool bow = kind == "Bow";
            s.m_skillType = bow ? Skills.SkillType.Bows : Skills.SkillType.ElementalMagic;
            if (bow) s.m_damages.m_pierce = n; else s.m_damages.m_frost = n;
            s.m_useDurability = true;
            s.m_maxQuality = 4;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = bow ? "bow_fire" : "staff_iceshard",
                m_attackProjectile = Get(extra), m_projectileVel = bow ? 60f : 40f, m_attackStamina = bow ? 10f : 0f, m_attackEitr = bow ? 0f : 5f };
            s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
        }
        Register(go);
    }

    // A creature body: collider, rigid body, a Humanoid with a bite, its AI and drops, and a "Visual" child
    // with an animator and a skinned mesh. Bosses set their defeat key; the player prefab is a Player.
    private static void Creature(string name, string kind, float health, string extra)
    {
        var go = New(name, true, true, "character");
        // Sizes come from health, not from a model: a Troll at 600 gives log10(610) ≈ 2.79, times
        // 0.8 is about 2.23 tall with radius 0.67, and a boss doubles, so Eikthyr at 500 is about
        // 4.33 tall.
        float height = Mathf.Clamp(MathF.Log10(health + 10f), 1f, 4f) * (kind == "boss" ? 2f : 1f) * 0.8f;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = height;
        capsule.radius = height * 0.3f;
        capsule.center = Vector3.up * (height / 2f);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<FootStep>().m_effects.Add(new FootStep.StepEffect { m_name = "step", m_effectPrefabs = new[] { Get("vfx_HitSparks") } });
        var visual = Child(go, "Visual");
        // Its controller holds the body's clips; the attack's event marks where the hit lands.
        visual.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = name,
            animationClips = new[] { Clip("idle", 2f, true), Clip("walk", 1f, true), Clip("run", 0.6f, true),
                Clip("attack", 1f, false, new AnimationEvent { functionName = "OnAttackTrigger", time = 0.5f }) },
        };
        visual.AddComponent<CharacterAnimEvent>();
        Mesh(Child(visual, "body"), new Vector3(capsule.radius * 2f, height, capsule.radius * 2f), true);
        // Bodies are drawn by the creature shader, which shifts their colour by hue, saturation and value.
        var skin = new Material(Shader.Find("Creature")) { name = name };
        foreach (var p in new[] { "_Hue", "_Saturation", "_Value" }) skin.SetFloat(p, 0f);
        visual.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial = skin;
        var hit = New("sfx_" + name + "_hit", false);
        hit.AddComponent<AudioSource>();
        hit.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(name + "_hit", 4410, 1, 44100, false, null) };
        hit.AddComponent<TimedDestruction>().m_timeout = 2f;
        Register(hit);
        var ragdoll = New(name + "_ragdoll", false);
        ragdoll.AddComponent<Ragdoll>();
        ragdoll.AddComponent<TimedDestruction>().m_timeout = 3f;
        Register(ragdoll);

        Humanoid h;
        if (kind == "player")
        {
            var p = go.AddComponent<Player>();
            go.AddComponent<PlayerController>();
            go.AddComponent<Skills>();
            go.AddComponent<Talker>();
            go.AddComponent<VisEquipment>();
            p.m_baseHP = health;
            p.m_equipEffects = Effects("vfx_HealthUpgrade");
            h = p;
        }
        else
        {
            h = go.AddComponent<Humanoid>();
            var ai = go.AddComponent<MonsterAI>();
            ai.m_alertedEffects = ai.m_idleSound = Effects("sfx_" + name + "_hit");
            var weapon = New(name + "_attack", false);
            var w = weapon.AddComponent<ItemDrop>().m_itemData;
            w.m_dropPrefab = weapon;
            w.m_shared.m_name = name + " attack";
            w.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // Every creature fights with one generated blunt weapon of 5 + health / 20 damage, 35
            // for a Troll, rather than the game's own attack items for each creature.
            w.m_shared.m_damages.m_blunt = 5f + health / 20f;
            w.m_shared.m_aiAttackRange = capsule.radius + 1.5f;
            w.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "attack", m_attackRange = capsule.radius + 1.5f, m_attackStamina = 0f, m_hitEffect = Effects("vfx_HitSparks") };
            h.m_defaultItems = new[] { weapon };
            var drops = go.AddComponent<CharacterDrop>();
            if (Get(extra) is GameObject drop && drop.GetComponent<ItemDrop>()) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = drop, m_amountMin = 1, m_amountMax = 2 });
        }
        h.m_name = kind == "player" ? "Player" : name;
        h.m_health = health;
        // Every creature that is neither the player nor a boss is put in ForestMonsters here,
        // while the game gives boars, serpents and others factions of their own.
        h.m_faction = kind == "player" ? Character.Faction.Players : kind == "boss" ? Character.Faction.Boss : Character.Faction.ForestMonsters;
        h.m_flying = Array.IndexOf(Flying, name) >= 0;
        h.m_staggerDamageFactor = 0.3f;
        h.m_hitEffects = Effects("vfx_HitSparks", "sfx_" + name + "_hit");
        h.m_critHitEffects = h.m_backstabHitEffects = Effects("vfx_HitSparks");
        h.m_deathEffects = Effects(name + "_ragdoll", "sfx_" + name + "_hit");
        if (kind == "boss") { h.m_boss = true; h.m_defeatSetGlobalKey = "defeated_" + extra; }
        Register(go);
    }

    // Build pieces (a fire), crafting stations, breakable walls, a rock and a buried chest.
    private static void Piece(string name, string kind, string loot)
    {
        var go = New(name, true, true, kind == "rock" ? "static_solid" : "piece");
        go.AddComponent<BoxCollider>().size = Vector3.one * 2f;
        Mesh(Child(go, "model"), Vector3.one * 2f);
        switch (kind)
        {
            case "station": go.AddComponent<global::Piece>().m_name = name; go.AddComponent<CraftingStation>().m_name = name; break;
            case "piece":
                go.AddComponent<global::Piece>().m_name = name;
                go.AddComponent<EffectArea>().m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
                // The flames in its middle burn what stands in them.
                var flames = Child(go, "FireArea");
                var burn = flames.AddComponent<BoxCollider>();
                burn.isTrigger = true;
                burn.center = Vector3.up * 0.5f;
                var burning = flames.AddComponent<EffectArea>();
                burning.m_type = EffectArea.Type.Burning;
                burning.m_statusEffect = "Burning";
                break;
            case "wall":
                go.AddComponent<global::Piece>().m_name = name;
                var wear = go.AddComponent<WearNTear>();
                wear.m_new = Child(go, "new"); wear.m_worn = Child(go, "worn"); wear.m_broken = Child(go, "broken");
                wear.m_worn.SetActive(false); wear.m_broken.SetActive(false);
                break;
            case "rock":
                go.AddComponent<Destructible>();
                go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Get("Stone"), m_stackMin = 1, m_stackMax = 3, m_weight = 1f });
                go.AddComponent<StaticPhysics>();
                break;
            case "chest":
                var c = go.AddComponent<Container>();
                c.m_name = "Buried chest";
                c.m_width = 4; c.m_height = 2;
                c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = Get(loot), m_stackMin = 5, m_stackMax = 20, m_weight = 1f });
                go.AddComponent<RandomSpawn>();
                break;
        }
        Register(go);
    }

    // A boat: a hull on the vehicle layer whose top is its deck, and the helm at its stern to take.
    private static void Ship(string name)
    {
        var go = New(name, true, true, "vehicle");
        go.AddComponent<Rigidbody>();
        var hull = go.AddComponent<BoxCollider>();
        hull.size = new Vector3(2.5f, 1f, 8f);
        var model = Child(go, "hull");
        model.transform.localPosition = Vector3.down * 0.5f;
        Mesh(model, hull.size);
        go.AddComponent<global::Ship>();
        var helm = Child(go, "rudder");
        helm.transform.localPosition = new Vector3(0f, 0.5f, -3.5f);
        helm.AddComponent<ShipControlls>().m_attachPoint = helm.transform;
        Register(go);
    }

    // A location asset with a Location root; the trader camp and the boss altars carry what the plug-in reads.
    private static void Location(string name, string kind, int quantity, string extra)
    {
        var go = New(name, false, false);
        var loc = go.AddComponent<global::Location>();
        loc.m_exteriorRadius = 12f;
        var biome = kind == "altar" ? AltarBiome(extra) : Enum.Parse<Heightmap.Biome>(extra);
        if (name == "Runestone_Meadows") { var stone = Child(go, "RuneStone"); stone.AddComponent<RuneStone>(); Mesh(stone, new Vector3(1f, 2f, 0.3f)); }
        if (name == "StartTemple") Child(go, "Vegvisir").AddComponent<Vegvisir>();
        if (name == "Vendor_BlackForest")
        {
            Mesh(Child(go, "trader_wagon"), new Vector3(2f, 2f, 4f));
            // The trader gets lines to speak but no wares, unlike the game's Haldor, who sells
            // items.
            var trader = Child(go, "Haldor").AddComponent<Trader>();
            trader.m_name = "Haldor";
            trader.m_randomGreets.Add("Welcome, traveller."); trader.m_randomGoodbye.Add("Come back soon.");
            trader.m_randomTalk.Add("Fine wares here."); trader.m_randomStartTrade.Add("What do you need?");
            var pet = Child(go, "Halstein").AddComponent<Petable>();
            pet.m_name = "Halstein"; pet.m_randomPetTexts.Add("purrs"); pet.m_petEffect = Effects("vfx_HitSparks");
            Child(go, "fire_pit_haldor").AddComponent<EffectArea>().m_type = EffectArea.Type.Fire;
            Child(go, "Music_Haldor2").AddComponent<AudioSource>();
            var level = Child(go, "leveler").AddComponent<TerrainModifier>();
            level.m_level = true; level.m_levelRadius = 8f;
        }
        if (kind == "altar")
        {
            var bowl = Child(go, "offeraltar").AddComponent<OfferingBowl>();
            bowl.m_name = "$piece_offerbowl";
            bowl.m_bossPrefab = Get(extra);
            bowl.m_spawnBossStartEffects = Effects("vfx_prespawn", "sfx_prespawn");
            bowl.m_spawnBossDoneffects = Effects("vfx_spawn", "sfx_spawn");
            Child(go, "itemstand").AddComponent<ItemStand>();
            var flat = Child(go, "flatten").AddComponent<TerrainModifier>();
            flat.m_level = true; flat.m_levelRadius = 10f;
        }
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name, m_prefab = new SoftReference<GameObject>(go), m_biome = biome, m_quantity = quantity,
            m_prioritized = kind == "altar" || name == "StartTemple", m_centerFirst = name == "StartTemple",
            m_maxDistance = name == "StartTemple" ? 200f : 0f, m_minDistanceFromSimilar = 300f, m_exteriorRadius = 12f,
            m_clearArea = true, m_iconPlaced = kind == "altar" || name == "Vendor_BlackForest",
        });
    }

    private static Heightmap.Biome AltarBiome(string boss) => boss switch
    {
        "Eikthyr" => Heightmap.Biome.Meadows, "gd_king" => Heightmap.Biome.BlackForest, "Bonemass" => Heightmap.Biome.Swamp,
        "Dragon" => Heightmap.Biome.Mountain, _ => Heightmap.Biome.Plains,
    };
}
