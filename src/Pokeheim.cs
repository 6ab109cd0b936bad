/*
 * A BepInEx plugin entry point: Awake binds the config entries, loads data and models from folders
 * next to the plugin's DLL, registers the game systems, adds the UI components to the plugin's own
 * GameObject, and applies every Harmony patch in the assembly as its last step. Update runs the
 * per-frame tickers each frame, timed together under "frame", and the slower tickers at most once
 * per second. The static config entries are null until Awake has run.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Pokeheim
{
    /// <summary>
    /// The GUID constant is also the Harmony instance id used when patching.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Pokeheim : BaseUnityPlugin
    {
        public const string PluginGUID = "com.velmeza.pokeheim";
        public const string PluginName = "Valheim Runemons";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// Static so other classes can read the current values directly.
        /// </summary>
        public static ConfigEntry<float> HpScale, WildDamage, WildHealth, WindUp, AreaWindUp,
            StatReference, LevelEffect, VanillaHitTaken, BossNoSpawnRadius, BossHitTaken, BossHitCap,
            DamageScale, MonsterDamage, XpScale, XpPerHealth;
        public static ConfigEntry<bool> ShowMoveMessages;
        public static ConfigEntry<float> PartyVolume, WildVolume;
        public static ConfigEntry<float> CatchScale;
        public static ConfigEntry<float> SizeScale;
        public static ConfigEntry<float> EvoChestChance;
        public static ConfigEntry<float> StackIdleSeconds;

        /// <summary>
        /// Time.time at or after which the next once-per-second batch runs.
        /// </summary>
        private float _nextTick;

        // Everything Pokeheim synchronizes is admin-only: the mod, not the player, owns the knobs. Players see them in the Config Manager but can't change a thing.
        private static readonly ConfigurationManagerAttributes AdminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

        /// <summary>
        /// Only entries bound through this helper get the admin-only attributes; the UI, Audio and
        /// key entries below use Config.Bind directly and don't carry them.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
            => Config.Bind(section, key, value, new ConfigDescription(description, null, AdminOnly));

        private void Awake()
        {
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loaded");

            // Section and key name each entry in the config file; a default applies only when the
            // file has no value yet.
            HpScale = Bind("Balance", "HpScale", 1.5f,
                "Valheim health = the creature's HP stat x this.");
            WildDamage = Bind("Balance", "WildDamage", 1.15f,
                "Wild Runemon's moves do x this damage (to you and your party).");
            WildHealth = Bind("Balance", "WildHealth", 1.95f,
                "Wild Runemon have x this health (your own Runemon don't).");
            WindUp = Bind("Balance", "WindUp", 0.7f,
                "Seconds from a wild Runemon's warning glow to its move hitting (roll in the second half to dodge it).");
            AreaWindUp = Bind("Balance", "AreaWindUp", 1.2f,
                "The same for area moves (red ring on the ground): those can't be rolled through, only blocked or tanked.");
            StatReference = Bind("Balance", "StatReference", 20f,
                "A stat equal to this changes nothing. Damage dealt x (Atk / this); damage taken x (this / Def), elemental uses SpD.");
            LevelEffect = Bind("Balance", "LevelEffect", 0.5f,
                "Vs vanilla monsters, how much a Runemon's level (and stats) above or below the biome's middle level counts: 1 = the games' full effect, 0.5 = its square root. Damage dealt and damage taken both.");
            VanillaHitTaken = Bind("Balance", "VanillaHitTaken", 0.92f,
                "Vanilla monsters' hits on Runemon x this (1 = a Runemon of the biome's middle level takes the full hit).");
            BossNoSpawnRadius = Bind("Balance", "BossNoSpawnRadius", 150f,
                "No wild Runemon spawn within this many meters of a living boss, and the ones already there are removed.");
            BossHitTaken = Bind("Balance", "BossHitTaken", 0.5f,
                "A boss's hits on your party's Runemon x this (fire, poison and frost ticks near a boss too).");
            BossHitCap = Bind("Balance", "BossHitCap", 0.25f,
                "One boss hit never takes more than this share of a party Runemon's max health (after BossHitTaken).");
            // The field is DamageScale, but the key in the config file is MoveDamage; likewise
            // MonsterDamage is stored as MoveVsMonsters.
            DamageScale = Bind("Balance", "MoveDamage", 0.5f,
                "Attacking moves: the games' damage formula (attacker level, power, Atk/SpA vs the target's Def/SpD) x this. At 0.5 an equal-level fight takes ~5 hits; one hit never does more than half a target's health (a wild one's can).");
            MonsterDamage = Bind("Balance", "MoveVsMonsters", 1f,
                "Moves on vanilla monsters do a share of the biome's typical monster health (not of the target's), x this. At 1 a middle-level Runemon's move does ~3 in the Black Forest (a player's swing ~30): support, not a killer.");
            CatchScale = Bind("Balance", "CatchScale", 1f,
                "Catch chance multiplier. Chance = (catch rate/255 x 0.5 x 1.5 per rune tier past its biome's x level (1.2 low in the biome's range to 0.6 high) x health (1/3 at full, ~1 near 0) + 2% per rune tier past x health) x this, at most 100%.");
            SizeScale = Bind("Balance", "SizeScale", 1f,
                "Creatures with a model stand at their real height x this (real up to 1 m, then a shrinking percentage for taller ones; order kept). Needs a restart.");
            EvoChestChance = Bind("Balance", "EvoChestChance", 0.3f,
                "Chance that a dungeon or treasure chest holds one evolution item (each chest rolls once; a burial chamber has ~6-8).");
            XpScale = Bind("Balance", "XpScale", 1f,
                "All XP gained x this.");
            XpPerHealth = Bind("Balance", "XpPerHealth", 0.5f,
                "XP for defeating a vanilla creature = its max health x this.");
            StackIdleSeconds = Bind("Party", "StackIdleSeconds", 30f,
                "Stand still this long (no fight on) and your party piles up on top of each other behind you. 0 = never.");
            RegionMap.Show = Config.Bind("UI", "RegionsOnMap", true, "Show the Runemon regions on the big map (also the button on the map).");
            ShowMoveMessages = Config.Bind("UI", "ShowMoveMessages", true, "Show 'Bulbasaur used Vine Whip' messages (top left).");
            // AcceptableValueRange makes BepInEx clamp both volumes into 0 to 1.
            PartyVolume = Config.Bind("Audio", "Party Pokémon volume", 1f, new ConfigDescription("Volume of your party Runemon's cries (0 = silent, 1 = normal).", new AcceptableValueRange<float>(0f, 1f)));
            WildVolume = Config.Bind("Audio", "Wild Pokémon volume", 1f, new ConfigDescription("Volume of wild Runemon's cries (0 = silent, 1 = normal).", new AcceptableValueRange<float>(0f, 1f)));
            // Three entries, one per party socket.
            PartyOverlay.Keys = new ConfigEntry<KeyboardShortcut>[3];
            for (int i = 0; i < 3; i++)
                PartyOverlay.Keys[i] = Config.Bind("UI", $"PartySlot{i + 1}Key", new KeyboardShortcut(KeyCode.Alpha1 + i, KeyCode.LeftAlt),
                    $"Sends out / calls back the Runemon in party socket {i + 1} (the mouse is hidden in play).");
            // Left Alt + F by default, sharing F with the plain-F stance key on the next entry.
            Special.Key = Config.Bind("UI", "Legendary ability", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt),
                "Fires your special Runemon's special move (a Mega, legendary or mythical in the party, out).");
            Stance.Key = Config.Bind("UI", "Mythical ability", new KeyboardShortcut(KeyCode.F),
                "Fires your mythical Runemon's stance (a mythical in the party, out). Plain F; not while Left Alt (the legendary key) is held.");
            PokeHud.Key = Config.Bind("UI", "PanelKey", new KeyboardShortcut(KeyCode.P),
                "Opens and closes the Runemons panel.");
            // The handler only logs; InitialSynchronization tells the sync on joining apart from a
            // later admin change.
            SynchronizationManager.OnConfigurationSynchronized += (_, attr) =>
                Jotunn.Logger.LogInfo($"[Pokeheim] Config synced from the server ({(attr.InitialSynchronization ? "on join" : "admin change")})");

            // All paths are built from the folder holding the plugin's DLL. These loads come
            // before the Register calls and before PatchAll, so the data is in place before any
            // patched game method runs.
            GameData.Load(Path.Combine(Path.GetDirectoryName(Info.Location), "Data"));
            Models.Load(Path.GetDirectoryName(Info.Location));
            ItemIcons.PrivateDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Private");

            MoveEffects.Register();
            Support.Register();
            Special.Register();
            Stance.Register();
            Items.Register();
            Master.Register();
            FossilSites.Register();
            Altars.Register();
            Fx.Register();
            CreatureFactory.Register();
            Commands.Register();
            // Added to the plugin's GameObject, so their Update and OnGUI run for as long as the
            // plugin object exists.
            gameObject.AddComponent<PokeHud>();
            gameObject.AddComponent<MasterHud>();
            gameObject.AddComponent<PartyOverlay>();
            gameObject.AddComponent<DmgLog>();      // ph_dmglog toggles the per-hit breakdown
            gameObject.AddComponent<RegionMap>();

            Regions.Host = this;
            // Last step, so no patch is active until all of the above is set up.
            new Harmony(PluginGUID).PatchAll();
        }

        private void Update()
        {
            // The value from Perf.Begin goes back to Perf.End with a label; only the four calls
            // between them count toward "frame".
            long t = Perf.Begin();
            Leash.Update();
            Boats.Update();
            Special.Tick();
            Stance.Tick();
            Perf.End("frame", t);
            // Called every frame, outside the timed span.
            Perf.Tick();

            // The next time is set from the current time, not from the last target: running at
            // 10.3 sets 11.3, and a frame landing at 11.35 sets 12.35, so the interval is one
            // second plus part of a frame.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            t = Perf.Begin();
            Party.Tick();
            Perf.End("party", t);
            t = Perf.Begin();
            Spawner.Tick();
            Perf.End("spawner", t);
            // Both the Tick and the ClientTick of FossilSites run in this once-per-second batch.
            FossilSites.Tick();
            FossilSites.ClientTick();
            Altars.Tick();
            BossHitLog.Tick();
        }
    }
}
