/*
 * Registers the mod's developer console commands and holds the helpers they share. Register
 * creates one Terminal.ConsoleCommand per command, each with a lambda or method that reads its
 * arguments, calls into the mod's game systems and writes a reply to the console. Most commands
 * are flagged as cheats; ph_help hides those from players without cheats. Spawning, giving and
 * socket lookup go through small shared helpers (SpawnWild, GiveMon, Give, BoxEntry). The two
 * parade commands share one coroutine slot, a pause flag and a list of shown models, so only one
 * parade runs at a time and a new one first removes the models of the last. ph_selftest combines
 * ChartTest, MegaTest and the stat checks into one failure report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// Dev console commands: the player's own commands plus cheats.
/// Type 'ph_help' for the list.
/// </summary>
internal static class Commands
{
    /// <summary>The player's own commands; everything else needs cheats.</summary>
    private static readonly string[] PlayerCommands =
    [
        "ph_help", "ph_box", "ph_summon", "ph_recall", "ph_region", "ph_dmglog"
    ];

    /// <summary>
    /// Help lines shown by ph_help. Each entry must begin with its command name followed by a
    /// space, because ph_help takes the text before the first space and looks it up in
    /// PlayerCommands. The combined "ph_summon ... / ph_recall ..." entry reaches players without
    /// cheats only through its leading "ph_summon".
    /// </summary>
    private static readonly string[] Help =
    [
        "ph_help - this list",
        "ph_dmglog - toggle the on-screen panel of the last 15 move hits with every multiplier (also in the log while on)",
        "ph_selftest - check stat, XP, catch, type-chart and mega math",
        "ph_box - list your belt sockets",
        "ph_reload - re-read the JSON files (numbers, moves, chart; not new species/colors/recipes)",
        "ph_give <species> [level] - a bound rune holding a new Runemon (cheat)",
        "ph_spawn <species> [level] - spawn a wild one in front of you (cheat)",
        "ph_shrinefight [group|member] - spawn an altar group around you (default: the first group, birds); the reward is for the member named (cheat)",
        "ph_bosscheck [species id] - what any altar member's special does to you; no id = each fight near you: members' flight phase, dormancy, mechanic state (cheat)",
        "ph_fly on|off - flying altar members (role flight) within 40 m take off and circle you, or land (cheat)",
        "ph_perf on|off - log fps, players, Runemon counts and our code's ms per second every 5 s (LogOutput.log)",
        "ph_perf_toggle <animators|renderers|shadows|flight|specials|event> - switch one altar-bird subsystem off/on to find what costs frame rate (cheat)",
        "ph_mythical <species> - force a mythical sighting near you now (conditions skipped; real level) (cheat)",
        "ph_spawnall [level] - spawn one of every species in a ring around you (cheat)",
        "ph_attackparade [<n> [seconds]] / random [n] [seconds] / pause / stop - look check: each model in turn spawns 8 m ahead and uses its attack on you (real damage; vanilla 'heal' restores you), then shows its support look, then is removed; default 6 s each (cheat)",
        "ph_parade [<n> [seconds]] / ph_parade pause / ph_parade stop - model check: every model (species, each Mega after its base) 3 at a time, labelled '#<n> <id>', next 3 every 0.75 s (or the seconds given); n starts at that index; pause toggles; 'ph_parade random [n] [seconds]' shows n random models (default 50, 4 s) (cheat)",
        "ph_clear - remove every wild Runemon that is loaded around you (companions stay) (cheat)",
        "ph_region - the region you stand in and its Runemon with their spawn chances",
        "ph_kit - a Rune Belt, every Warden Rune, 20 of every rune, 20 of every Spirit (cheat)",
        "ph_summon <socket #> / ph_recall <socket #> - send out / call back",
        "ph_level <socket 1-3> <level> - set a party Runemon's level, up or down (then Evolve in the party menu) (cheat)",
        "ph_evoitems [count] - every evolution item (cheat)",
        "ph_fossil [ancient|archaic] [count] - fossils (default: one of each) (cheat)",
        "ph_items - drop one of each modded item in front of you, to see their models (cheat)",
        "ph_master - spawn The Master in front of you (cheat)",
        "ph_camp - log every part of the nearest Master camp (position, meshes shown, meshes missing)",
        "ph_find master|monument|altar [group] - pin the nearest Master camp / fossil monument / altar of a group (default birds) the game has data for (host) (cheat)",
        "ph_bosstest <group>|restore - teleport to that altar with the gear, foods and party a player would have for its fight (Data/bosstest.json); restore gives your own back (host) (cheat)",
        "ph_bossattack <kind>|all [dry] - the nearest Pokémon fires a demo boss attack (projectile, lob, strike, zone, wave) at you; dry = no damage (cheat)",
        "ph_trade <socket #> - make a party Runemon count as traded (OT 'Trader') to test trade evolutions (cheat)",
        "ph_xp <socket #> <amount> - give XP (up to the level cap) (cheat)",
        "ph_heal - revive and fully heal your party (cheat)",
        "ph_givemega <stone> [level] - that Mega Stone + a bound rune of a Runemon that uses it (default Lv50) (cheat)",
        "ph_special - the special move is ready again (cheat)",
        "ph_support <move> - your first Runemon out casts that support move now, ignoring gear, trigger and cooldown (cheat)",
        "ph_stance <move> - you get that mythical stance now, no cooldown (cheat)",
        "ph_tint <hue> <saturation> <value> - recolor the nearest creature live and print the JSON values (cheat)",
        "ph_movefx <move> - play a move's visuals and sounds from your first party creature out (or you) at a spot ahead",
        "ph_look <look> - play one vanilla-style move look (Data/looks.json) from your first party creature out (or you) at a spot ahead",
        "ph_lookgallery - every move look in turn, one every 2.5 s, named on screen (again = stop)",
        "ph_dumpattacks - write vanilla-attacks.md (creature attacks, projectiles, Aoes, fx names) next to the plugin DLL",
        "ph_dumpprefabs [filter] - log every vanilla prefab name (projectiles, Aoes, fx_/vfx_/sfx_) once per line, for the boss attacks; filter keeps names containing it (LogOutput.log)",
        "ph_animinfo <species or vanilla prefab> - list a body's animation clips and events (for the model pipeline)",
    ];

    /// <summary>
    /// Creates every console command. Inside each lambda, args[0] is the typed command name and
    /// args[1] onwards are its parameters. isCheat marks a command as needing cheats, and
    /// optionsFetcher returns the candidate words for that command's first parameter.
    /// </summary>
    public static void Register()
    {
        new Terminal.ConsoleCommand("ph_help", "Runemons: list the Runemons commands", args =>
        {
            // Without a console instance, or with cheats off, only the player commands are listed.
            bool cheats = Console.instance && Console.instance.IsCheatsEnabled();
            // Filter example: "ph_box - list your belt sockets" splits to "ph_box", which is in
            // PlayerCommands, so it is always shown. "ph_give <species> ..." splits to "ph_give",
            // which is not, so it needs cheats.
            foreach (var line in Help)
                if (cheats || PlayerCommands.Contains(line.Split(' ')[0]))
                    args.Context.AddString("  " + line);
        });

        new Terminal.ConsoleCommand("ph_dmglog", "Runemons: toggle the damage log panel", args =>
        {
            // A plain toggle. Any parameter is ignored, and each call flips the shared DmgLog.Show
            // flag.
            DmgLog.Show = !DmgLog.Show;
            args.Context.AddString("Runemons damage log: " + (DmgLog.Show ? "on" : "off"));
        });

        new Terminal.ConsoleCommand("ph_selftest", "Runemons: check the stat/XP/catch/type-chart formulas", args =>
        {
            // Each test returns an empty string when it passes and one line per failed check
            // otherwise, so joining them gives "" only when all three pass.
            var fails = Stats.SelfTest() + ChartTest() + MegaTest();
            // Species that are in the Dex but not in the game, sorted by id and joined with ", ".
            var coming = string.Join(", ", GameData.Species.Values.Where(d => d.InDex && !d.inGame).Select(d => d.id).OrderBy(i => i));
            // The list must match exactly, including order and separator. The check is skipped
            // when no species are loaded, so an empty data set does not fail here.
            if (GameData.Species.Count > 0 && coming != "arceus, mewtwo")
                fails += "coming-soon list: got [" + coming + "], want [arceus, mewtwo]\n";
            // The list is logged whether or not it matched, so a mismatch can be read in full from
            // the log.
            Jotunn.Logger.LogInfo($"[Pokeheim] coming-soon list: {coming}");
            args.Context.AddString(fails == "" ? "Runemons selftest: all passed" : "Runemons selftest FAILED:\n" + fails);
            Jotunn.Logger.LogInfo("[Pokeheim] selftest: " + (fails == "" ? "all passed" : "FAILED\n" + fails));
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_reload", "Runemons: re-read the JSON data files", args =>
        {
            // GameData is re-read first; regions, move effects and specials are rebuilt after it.
            GameData.Reload();
            Regions.Rebuild();
            MoveEffects.Reload();
            Special.Reload();
            // The counts come from the freshly reloaded data.
            args.Context.AddString($"Reloaded: {GameData.Species.Count} species, {GameData.Moves.Count} moves. New species, colors and recipes need a restart.");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_spawn", "<species> [level] Runemons: spawn a wild creature in front of you", args =>
        {
            // Species keys are matched in lower case. A missing or unknown name prints the usage
            // line together with every loaded species key.
            if (args.Length < 2 || !GameData.Species.TryGetValue(args[1].ToLower(), out var def))
            {
                args.Context.AddString("Usage: ph_spawn <species> [level]. Species: " + string.Join(", ", GameData.Species.Keys));
                return;
            }
            var p = Player.m_localPlayer;
            // The default level is a random int from Range(2, 11), whose upper bound is exclusive,
            // so 2 to 10. The spot is 3 m ahead of the player, and SpawnWild lifts it a further 1
            // m.
            args.Context.AddString("Spawned " + SpawnWild(def, args.TryParameterInt(2, UnityEngine.Random.Range(2, 11)),
                p.transform.position + p.transform.forward * 3f));
        }, isCheat: true, optionsFetcher: () => new List<string>(GameData.Species.Keys));

        // With no parameter an empty string is passed to Legendary.Command. Completion offers the
        // altar group ids followed by the members of every altar.
        new Terminal.ConsoleCommand("ph_shrinefight", "[group|member] Runemons: spawn an altar's boss group around you", args =>
            args.Context.AddString(Legendary.Command(args.Length > 1 ? args[1].ToLower() : "", Player.m_localPlayer.transform.position, Player.m_localPlayer.GetPlayerName())),
            isCheat: true, optionsFetcher: () => Altars.All.Select(a => a.id).Concat(Altars.All.SelectMany(Legendary.Members)).ToList());

        new Terminal.ConsoleCommand("ph_bosscheck", "[species id] Runemons: what an altar member's special does to you (level, health, capped hit); no id = state of altar fights near you", args =>
        {
            // With no id and a player present, the nearby fight report is shown. The property
            // pattern accepts only a non-null, non-empty string and otherwise falls back to the
            // hint.
            if (args.Length < 2 && Player.m_localPlayer)
                args.Context.AddString(BossFight.Report(Player.m_localPlayer.transform.position)
                    is { Length: > 0 } near ? near
                    : "No altar boss near you. Give a species id: ph_bosscheck articuno");
            else args.Context.AddString(Legendary.Check(args.Length > 1 ? args[1].ToLower() : ""));
        }, isCheat: true, optionsFetcher: () => Altars.All.SelectMany(Legendary.Members).ToList());

        // Only a parameter equal to "on" (in any case) means take off. A missing parameter or any
        // other word means land.
        new Terminal.ConsoleCommand("ph_fly", "on|off Runemons: altar bosses near you take off or land", args =>
            args.Context.AddString(BirdFlight.Command(args.Length > 1 && args[1].ToLower() == "on", Player.m_localPlayer.transform.position)),
            isCheat: true, optionsFetcher: () => new List<string> { "on", "off" });

        new Terminal.ConsoleCommand("ph_perf", "on|off Runemons: log fps, players, Runemon counts and our code's ms every 5 s", args =>
        {
            // With a parameter, only "on" turns logging on. With none, the current state is
            // flipped.
            Perf.Logging = args.Length > 1 ? args[1].ToLower() == "on" : !Perf.Logging;
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_perf logging {(Perf.Logging ? "on" : "off")}");
            args.Context.AddString($"ph_perf logging {(Perf.Logging ? "on: a line every 5 s in LogOutput.log" : "off")}");
        }, isCheat: true, optionsFetcher: () => new List<string> { "on", "off" });

        // A missing name is passed as an empty string.
        new Terminal.ConsoleCommand("ph_perf_toggle", "<animators|renderers|shadows|flight|specials|event> Runemons: switch one altar-bird subsystem off/on to find what costs frame rate; no name lists them", args =>
            args.Context.AddString(Perf.Toggle(args.Length > 1 ? args[1].ToLower() : "")),
            isCheat: true, optionsFetcher: () => Perf.Switches.ToList());

        new Terminal.ConsoleCommand("ph_mythical", "<species> Runemons: force a mythical sighting near you", args =>
        {
            // Besides a known species, the def must carry a sighting entry. The usage line lists
            // Sightings.Mythicals.
            if (args.Length < 2 || !GameData.Species.TryGetValue(args[1].ToLower(), out var def) || def.sighting == null)
            {
                args.Context.AddString("Usage: ph_mythical <species>. Mythicals: " + string.Join(", ", Sightings.Mythicals.Select(d => d.id)));
                return;
            }
            var p = Player.m_localPlayer;
            // The sighting conditions are only checked and logged. The spawn below goes ahead
            // whether or not they hold.
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_mythical {def.id}: conditions " + (Sightings.Holds(def, p) ? "hold" : "do not hold") + " here");
            // Sightings.Spawn returns null when it finds no place, which becomes the "no dry
            // ground" reply.
            args.Context.AddString(Sightings.Spawn(def, p) ?? "No dry ground in its biome 30-50 m away.");
        }, isCheat: true, optionsFetcher: () => Sightings.Mythicals.Select(d => d.id).ToList());

        new Terminal.ConsoleCommand("ph_spawnall", "[level] Runemons: spawn one of every species around you", args =>
        {
            var p = Player.m_localPlayer;
            // Only species flagged InDex are spawned.
            var defs = GameData.Species.Values.Where(d => d.InDex).ToList();
            // The level defaults to 5 and is the same for every creature spawned.
            var level = args.TryParameterInt(1, 5);
            int i = 0, n = defs.Count;
            foreach (var def in defs)
            {
                // Creatures are spread evenly by angle on a ring of 8 m radius. With n = 4 the
                // angles are 0, π/2, π and 3π/2. With no species the loop body never runs, so n =
                // 0 is never divided by.
                var a = i++ * Mathf.PI * 2f / n;
                SpawnWild(def, level, p.transform.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 8f);
            }
            args.Context.AddString($"Spawned {n} creatures at level {level}.");
        }, isCheat: true);

        // Both parade commands share RunParade. withAttack picks the coroutine, and the last
        // argument is the name used in replies.
        new Terminal.ConsoleCommand("ph_parade", "[<n> [seconds]] | pause | stop  Runemons: show every model 3 at a time (model check)",
            args => RunParade(args, withAttack: false, "ph_parade"),
            isCheat: true, optionsFetcher: () => new List<string> { "stop", "pause", "random" });

        new Terminal.ConsoleCommand("ph_attackparade", "[<n> [seconds]] | random [n] [seconds] | pause | stop  Runemons: each model attacks you in turn (move look check)",
            args => RunParade(args, withAttack: true, "ph_attackparade"),
            isCheat: true, optionsFetcher: () => new List<string> { "stop", "pause", "random" });

        new Terminal.ConsoleCommand("ph_clear", "Runemons: despawn every loaded wild Runemon (companions stay)", args =>
        {
            // Only what is loaded near this client. Ownership first so peers' clients drop theirs too.
            int n = 0;
            // Only creatures loaded in this client's scene are found.
            foreach (var pc in UnityEngine.Object.FindObjectsByType<PokeCreature>(FindObjectsSortMode.None))
            {
                // Companions and any other non-wild creatures are left alone.
                if (!pc.IsWild) continue;
                var zv = pc.GetComponent<ZNetView>();
                // A creature without a valid ZNetView is skipped before ownership is claimed and
                // ZNetScene.Destroy runs.
                if (!zv || !zv.IsValid()) continue;
                zv.ClaimOwnership();
                ZNetScene.instance.Destroy(pc.gameObject);
                n++;
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_clear: removed {n} wild creatures");
            args.Context.AddString($"Removed {n} wild Runemon (only ones loaded near you; companions untouched).");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_region", "Runemons: the region you stand in and its spawn chances", args =>
        {
            // The region is looked up before the Ready check. The reply tests Ready first, then a
            // null region, and only then formats the cohort.
            var r = Regions.At(Player.m_localPlayer.transform.position);
            args.Context.AddString(!Regions.Ready ? "Regions are still being built, try again in a few seconds." : r == null ? "No region here (ocean?)." :
                $"{r.name} ({r.biome}, {Regions.All.Count} regions in this world): " +
                string.Join(", ", r.cohort.Select(x => $"{x.def.name} {Regions.Pct(x.weight)}" + (Regions.IsWaterSpecies(x.def) ? " (water)" : ""))));
        });

        new Terminal.ConsoleCommand("ph_kit", "Runemons: get the belt, runes, Spirits and Warden Runes for testing", args =>
        {
            // Amounts given: 1 belt, 1 of each Warden Rune tier, 20 of each biome rune and Spirit,
            // and 5 of each food. Give logs any prefab name it cannot find and carries on.
            var inv = Player.m_localPlayer.GetInventory();
            Give(inv, "PH_Belt", 1);
            foreach (var t in GameData.Items.trainerRunes.runes) Give(inv, GameData.TrainerRuneId(t.tier), 1);
            foreach (var r in GameData.Items.runes) Give(inv, GameData.RuneId(r.biome), 20);
            foreach (var s in GameData.Items.spirits) Give(inv, GameData.SpiritId(s.biome), 20);
            foreach (var f in GameData.Items.foods) Give(inv, f.id, 5);
            args.Context.AddString("Kit added (whatever fits in your inventory).");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_box", "Runemons: list your belt sockets", args =>
        {
            // Box.Data is null when there is no player save data to show.
            var box = Box.Data;
            if (box == null) { args.Context.AddString("No player."); return; }
            args.Context.AddString($"Belt {(Belt.Worn() ? "worn" : "NOT worn (sockets locked)")}, Warden Rune {box.trainer} (level cap {Belt.LevelCap}), seen {box.seen.Count}, caught {box.caught.Count}");
            // Sockets are indexed from 0 in code and shown from 1 to the player.
            for (int i = 0; i < Box.PartySize; i++)
            {
                var m = Box.InSocket(i);
                args.Context.AddString($"  {i + 1}. {(m == null ? "empty" : m.Summary() + (m.fainted ? "  [fainted]" : "") + (Party.IsOut(m) ? "  [out]" : ""))}");
            }
        });

        new Terminal.ConsoleCommand("ph_give", "<species> [level] Runemons: a bound rune holding a new Runemon", args =>
        {
            if (args.Length < 2 || !GameData.Species.TryGetValue(args[1].ToLower(), out var def))
            {
                args.Context.AddString("Usage: ph_give <species> [level]. Species: " + string.Join(", ", GameData.Species.Keys));
                return;
            }
            // When no level is given, the minimum level of the species' band is used.
            args.Context.AddString(GiveMon(def, args.TryParameterInt(2, GameData.BandFor(def).minLevel)));
        }, isCheat: true, optionsFetcher: () => [.. GameData.Species.Keys]);

        new Terminal.ConsoleCommand("ph_givemega", "<stone> [level] Runemons: a Mega Stone and a bound rune of a Runemon that uses it", args =>
        {
            // The stone id is matched in lower case against the flattened Mega lists, and the
            // first Mega using that stone wins.
            var m = args.Length < 2 ? null : GameData.Megas.Values.SelectMany(l => l).FirstOrDefault(f => f.stone == args[1].ToLower());
            if (m == null) { args.Context.AddString("Usage: ph_givemega <stone> [level]. Stones: " + string.Join(", ", GameData.Items.megaStones.Select(s => s.id))); return; }
            // The stone goes into the inventory first, then GiveMon adds a bound rune holding the
            // base species (megaOf), by default at level 50.
            Give(Player.m_localPlayer.GetInventory(), GameData.MegaStoneId(m.stone), 1);
            args.Context.AddString(Mega.StoneName(m.stone) + " + " + GiveMon(GameData.Species[m.megaOf], args.TryParameterInt(2, 50)));
        }, isCheat: true, optionsFetcher: () => GameData.Items.megaStones.Select(s => s.id).ToList());

        new Terminal.ConsoleCommand("ph_special", "Runemons: the special move is ready again (resets its cooldown)", args =>
        {
            if (Box.Data == null) return;
            // Zeroing the remaining cooldown makes the special ready at once. Box.Save writes the
            // change.
            Box.Data.specialLeft = 0f;
            Box.Save();
            Jotunn.Logger.LogInfo("[Pokeheim] ph_special: special cooldown reset");
            args.Context.AddString("Special move ready.");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_summon", "<socket #> Runemons: send a socketed Runemon out", args =>
        {
            // BoxEntry has already printed the usage line when it returns null.
            var m = BoxEntry(args);
            if (m == null) return;
            // Party.Toggle is called only when the creature is not out yet, and returns an error
            // text or null. A creature already out gets the "Go" line without any call.
            var err = Party.IsOut(m) ? null : Party.Toggle(m);
            args.Context.AddString(err ?? "Go, " + m.Def.name + "!");
        });

        new Terminal.ConsoleCommand("ph_recall", "<socket #> Runemons: call a socketed Runemon back", args =>
        {
            var m = BoxEntry(args);
            // Only a creature that is out is toggled back. Otherwise nothing is printed, unless
            // BoxEntry printed its usage line.
            if (m != null && Party.IsOut(m))
            {
                Party.Toggle(m);
                args.Context.AddString(m.Def.name + ", come back!");
            }
        });

        new Terminal.ConsoleCommand("ph_movefx", "<move> Runemons: show a move's visuals 8 m ahead (no effect)", args =>
        {
            var p = Player.m_localPlayer;
            // Move ids are matched exactly here, with no lower-casing.
            if (!p || args.Length < 2 || !GameData.Moves.TryGetValue(args[1], out var mv))
            {
                args.Context.AddString("Moves: " + string.Join(", ", GameData.Moves.Keys));
                return;
            }
            var pc = Party.OutNow().FirstOrDefault();
            // The visuals start at the first creature's mouth when it has a PokeRig, otherwise at
            // its centre point. With no creature out they start at the player's head.
            var from = pc ? pc.GetComponentInChildren<PokeRig>()?.Mouth ?? pc.Character.GetCenterPoint() : p.GetHeadPoint();
            // The target spot is 8 m ahead and 1 m above the player's feet.
            var to = p.transform.position + p.transform.forward * 8f + Vector3.up;
            Fx.Play(mv.castFx, from, pc?.Mon?.Def, MoveLooks.TintOf(mv));
            pc?.GetComponentInChildren<PokeRig>()?.Lunge();
            // Support moves whose trigger is not "near" are shown as buffs on the player, at the
            // player's position and following the player's transform. All other moves land on the
            // 8 m spot.
            var buffToSelf = mv.kind == "support" && mv.trigger != "near";
            // MoveLooks.Play returns the travel time, which is then reported as "lands after".
            var dur = MoveLooks.Play(mv, from, buffToSelf ? p.transform.position : to, buffToSelf ? p.transform : null,
                0f, pc ? pc.Character : p);
            Fx.Play(mv.hitFx, buffToSelf ? p.GetCenterPoint() : to, pc?.Mon?.Def, MoveLooks.TintOf(mv));
            // The reply names the look when there is one, else reports that the move has no vfx,
            // else gives the vfx style.
            args.Context.AddString(mv.Look != null ? $"{mv.name}: look {mv.Look.id} ({mv.Look.kind}), lands after {dur:0.00}s"
                : mv.vfx == null ? $"{mv.name} has no vfx (vanilla effects only)"
                : $"{mv.name}: {mv.vfx.style}, lands after {dur:0.00}s");
        }, isCheat: true, optionsFetcher: () => GameData.Moves.Keys.ToList());

        new Terminal.ConsoleCommand("ph_look", "<look> Runemons: show a vanilla-style move look 8 m ahead (no effect)", args =>
        {
            if (args.Length < 2 || !GameData.Looks.TryGetValue(args[1], out var look))
            {
                args.Context.AddString("Looks: " + string.Join(", ", GameData.Looks.Keys));
                return;
            }
            args.Context.AddString(MoveLooks.Show(look));
        }, isCheat: true, optionsFetcher: () => GameData.Looks.Keys.ToList());

        new Terminal.ConsoleCommand("ph_lookgallery", "Runemons: show every move look in turn (again = stop)",
            args => args.Context.AddString(MoveLooks.Gallery(2.5f)), isCheat: true);

        new Terminal.ConsoleCommand("ph_support", "<move> Runemons: cast a support move now from your first Runemon out", args =>
        {
            // Only moves with kind "support" are accepted; anything else lists them.
            if (args.Length < 2 || !GameData.Moves.TryGetValue(args[1], out var mv) || mv.kind != "support")
            {
                args.Context.AddString("Support moves: " + string.Join(", ", GameData.Moves.Values.Where(m => m.kind == "support").Select(m => m.id)));
                return;
            }
            args.Context.AddString(Support.Force(mv));
        }, isCheat: true, optionsFetcher: () => GameData.Moves.Values.Where(m => m.kind == "support").Select(m => m.id).ToList());

        new Terminal.ConsoleCommand("ph_stance", "<move> Runemons: start a mythical stance now", args =>
        {
            // Only moves with kind "stance" are accepted; anything else lists them.
            if (args.Length < 2 || !GameData.Moves.TryGetValue(args[1], out var mv) || mv.kind != "stance")
            {
                args.Context.AddString("Stance moves: " + string.Join(", ", GameData.Moves.Values.Where(m => m.kind == "stance").Select(m => m.id)));
                return;
            }
            args.Context.AddString(Stance.Force(mv));
        }, isCheat: true, optionsFetcher: () => GameData.Moves.Values.Where(m => m.kind == "stance").Select(m => m.id).ToList());

        new Terminal.ConsoleCommand("ph_level", "<box #> <level> Runemons: set a creature's level", args =>
        {
            var m = BoxEntry(args);
            if (m == null) return;
            // With no level given, the creature goes up one level. Box.Save then stores the
            // change.
            Progress.SetLevel(m, args.TryParameterInt(2, m.level + 1));
            Box.Save();
            args.Context.AddString(m.Summary());
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_evoitems", "[count] Runemons: every evolution item", args =>
        {
            var p = Player.m_localPlayer;
            if (!p) return;
            // The count is the first parameter and defaults to 1.
            int count = args.TryParameterInt(1, 1);
            foreach (var x in GameData.Items.evoItems)
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(GameData.EvoItemId(x.id)), count);
            args.Context.AddString($"gave {count} of each of {GameData.Items.evoItems.Count} evolution items");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_fossil", "[ancient|archaic] [count] Runemons: fossils", args =>
        {
            var p = Player.m_localPlayer;
            if (!p) return;
            // The count is the second parameter, so a count needs a fossil kind before it.
            int count = args.TryParameterInt(2, 1);
            // With no kind, every fossil is given. The kind is matched against the fossil id
            // ignoring case, and an unknown kind gives none and prints an empty list.
            var items = GameData.Items.fossils.Where(f => args.Length < 2 || f.id.ToLower() == args[1].ToLower()).ToList();
            foreach (var f in items)
                p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(GameData.FossilId(f.id)), count);
            args.Context.AddString($"gave {count} of: {string.Join(", ", items.Select(f => f.name))}");
        }, isCheat: true, optionsFetcher: () => GameData.Items.fossils.Select(f => f.id.ToLower()).ToList());

        new Terminal.ConsoleCommand("ph_items", "Runemons: drop one of each modded item in front of you", args =>
        {
            var p = Player.m_localPlayer;
            if (!p) return;
            // The mod's item prefabs are recognised by the "PH_" prefix and sorted by name, so the
            // layout stays the same from run to run.
            var prefabs = ObjectDB.instance.m_items.Where(i => i && i.name.StartsWith("PH_")).OrderBy(i => i.name).ToList();
            for (int n = 0; n < prefabs.Count; n++)
            {
                // Grid of 8 per row with 0.7 m spacing. For n = 10 the row is 10 / 8 = 1, which
                // puts it 2.7 m forward, and the column is 10 % 8 = 2, which puts it (2 − 3.5) ×
                // 0.7 = −1.05 m to the side. Columns run from −2.45 m to +2.45 m.
                var pos = p.transform.position + p.transform.forward * (2f + (n / 8) * 0.7f)
                            + p.transform.right * ((n % 8 - 3.5f) * 0.7f) + Vector3.up * 0.5f;
                UnityEngine.Object.Instantiate(prefabs[n], pos, Quaternion.identity);
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_items: dropped {prefabs.Count} items");
            args.Context.AddString($"dropped {prefabs.Count} items");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_master", "Runemons: spawn The Master in front of you", args =>
        {
            var p = Player.m_localPlayer;
            var prefab = ZNetScene.instance.GetPrefab(Master.PrefabName);
            if (!p || !prefab) { args.Context.AddString("no player or no PH_Master"); return; }
            var pos = p.transform.position + p.transform.forward * 4f;
            // The rotation looks back along the player's forward direction, so The Master faces
            // the player.
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_master: The Master spawned at {pos}");
            args.Context.AddString("The Master is here (revived fossils come at level " + Master.ReviveLevel() + ")");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_camp", "Runemons: log the nearest Master camp's parts", args =>
        {
            var p = Player.m_localPlayer;
            // The nearest loaded CampDecor, by straight-line distance. With no player, camp stays
            // null.
            var camp = p ? UnityEngine.Object.FindObjectsByType<CampDecor>(FindObjectsSortMode.None)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault() : null;
            if (!camp) { args.Context.AddString("no Master camp loaded near you"); return; }
            // One line is printed per direct child of the camp.
            foreach (Transform child in camp.transform)
            {
                var rends = child.GetComponentsInChildren<Renderer>(true);
                // A MeshFilter with no shared mesh counts as missing. Inactive children are
                // included.
                int missing = child.GetComponentsInChildren<MeshFilter>(true).Count(f => !f.sharedMesh);
                // A renderer counts as on only when it is enabled and its object is active in the
                // hierarchy.
                var line = $"{child.name} at {child.position:F1}: {rends.Count(r => r.enabled && r.gameObject.activeInHierarchy)}/{rends.Length} renderers on, {missing} meshes missing";
                Jotunn.Logger.LogInfo("[Pokeheim] ph_camp " + line);
                args.Context.AddString(line);
            }
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_find", "master|monument|altar Runemons: pin the nearest camp, fossil monument or altar", args =>
        {
            var p = Player.m_localPlayer;
            // The prefab is chosen before the altar branch. "monument" picks the fossil monument,
            // and anything else, including no parameter, picks the Master camp.
            var prefab = args.Length > 1 && args[1].ToLower() == "monument" ? "PH_FossilMonument" : "PH_MasterCamp";
            if (!p || ZDOMan.instance == null) return;
            if (args.Length > 1 && args[1].ToLower() == "altar")
            {
                // The group parameter is optional and defaults to the first altar group.
                var a = args.Length > 2 ? Altars.Get(args[2].ToLower()) : Altars.All.FirstOrDefault();
                if (a == null) { args.Context.AddString("Unknown group. Groups: " + string.Join(", ", Altars.All.Select(x => x.id))); return; }
                var what = Altars.LocationName(a);
                // Altars.Nearest reports false when no location of that group is known.
                if (!Altars.Nearest(a, p.transform.position, out var at))
                { args.Context.AddString($"no {what} known here (only the host has the list)"); return; }
                Minimap.instance.AddPin(at, Minimap.PinType.Icon4, a.title, false, false);
                Jotunn.Logger.LogInfo($"[Pokeheim] ph_find: {what} at {at:F0}");
                args.Context.AddString($"{what} at {at:F0}, {Vector3.Distance(at, p.transform.position):F0} m away (pinned until you log out)");
                return;
            }
            var ids = new List<ZDO>();
            // The iterative lookup is called again until it returns true, with skip carrying its
            // position from one call to the next.
            int skip = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, ids, ref skip)) { }
            if (ids.Count == 0) { args.Context.AddString($"no {prefab} known here (on a server only the host sees far ones)"); return; }
            // The nearest match is taken from every ZDO found.
            var near = ids.OrderBy(z => Vector3.Distance(z.GetPosition(), p.transform.position)).First().GetPosition();
            Minimap.instance.AddPin(near, Minimap.PinType.Icon4, prefab, false, false);
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_find: {prefab} at {near:F0}");
            args.Context.AddString($"{prefab} at {near:F0}, {Vector3.Distance(near, p.transform.position):F0} m away (pinned until you log out)");
        }, isCheat: true, optionsFetcher: () => new List<string> { "master", "monument", "altar" });

        new Terminal.ConsoleCommand("ph_bosstest", "<group>|restore Runemons: altar fight test with the expected gear and party", BossTest.Run,
            isCheat: true, optionsFetcher: () => Altars.All.Select(a => a.id).Append("restore").ToList());

        new Terminal.ConsoleCommand("ph_bossattack", "<kind>|all [dry] Runemons: the nearest Pokémon fires a demo boss attack at you", BossAttacks.Test,
            isCheat: true, optionsFetcher: () => BossAttacks.DemoKinds.Append("all").ToList());

        new Terminal.ConsoleCommand("ph_trade", "<socket #> Runemons: make a party Runemon count as traded", args =>
        {
            var m = BoxEntry(args);
            if (m == null) return;
            // Setting the original trainer to "Trader" is what makes the creature count as traded.
            m.ot = "Trader";
            Box.Save();
            args.Context.AddString(m.Summary() + " now has OT Trader: trade evolutions show its Evolve button");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_xp", "<box #> <amount> Runemons: give a creature XP", args =>
        {
            var m = BoxEntry(args);
            if (m == null) return;
            // The amount defaults to 100 XP.
            Progress.Gain(m, args.TryParameterInt(2, 100));
            args.Context.AddString(m.Summary() + $" XP {m.xp}");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_heal", "Runemons: revive and fully heal your party", args =>
        {
            if (Box.Data == null) return;
            // All creatures in the box data are healed, not only the three belt sockets.
            foreach (var m in Box.Data.mons)
            {
                m.fainted = false;
                m.hp = m.MaxHp;
                var pc = Party.Instance(m);
                // A creature that is out in the world also gets its live health set to maximum.
                if (pc) pc.Character.SetHealth(pc.Character.GetMaxHealth());
            }
            Box.Save();
            args.Context.AddString("Healed.");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_animinfo", "<species or prefab> Runemons: list a body's animation clips", args =>
        {
            // With no parameter, the vanilla "Boar" is described.
            var id = args.Length > 1 ? args[1] : "Boar";
            // The exact prefab name is tried first, then the mod's "PH_" name with the id in lower
            // case.
            var prefab = ZNetScene.instance.GetPrefab(id) ?? ZNetScene.instance.GetPrefab("PH_" + id.ToLower());
            if (prefab) Models.Describe(prefab, args.Context); else args.Context.AddString("No prefab " + id);
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_dumpprefabs", "[filter] Runemons: log the vanilla prefab names boss attacks can reuse", args =>
        {
            // The console can't scroll through the world's whole prefab list, so boss-attack Json
            // Prefab names are picked from the LogOutput.log this writes (the console line says how many).
            string filter = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            var lines = new List<string>();
            foreach (var kv in ZNetScene.instance.m_namedPrefabs)
            {
                var go = kv.Value;
                // Missing entries and the mod's own "PH_" prefabs are skipped.
                if (!go || go.name.StartsWith("PH_")) continue;
                var name = go.name;
                var n = name.ToLowerInvariant();
                if (filter != "" && !n.Contains(filter)) continue;
                // A Projectile component wins over an Aoe component, which wins over the fx_, vfx_
                // or sfx_ name prefix. Prefabs matching none of these are left out.
                var kind = go.GetComponent<Projectile>() ? "projectile" : go.GetComponent<Aoe>() ? "aoe"
                    : n.StartsWith("fx_") || n.StartsWith("vfx_") || n.StartsWith("sfx_") ? "fx" : null;
                if (kind != null) lines.Add(kind + "\t" + name);
            }
            // Each line starts with its kind, so sorting groups the lines by kind and then by
            // name.
            lines.Sort();
            // The whole list goes into one log entry, one prefab per line.
            Jotunn.Logger.LogInfo($"[Pokeheim] ph_dumpprefabs{(filter == "" ? "" : " " + filter)}: {lines.Count} prefabs" + Environment.NewLine + string.Join(Environment.NewLine, lines));
            args.Context.AddString($"Logged {lines.Count} vanilla prefab names (kind, name) to LogOutput.log");
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_dumpattacks", "Runemons: write vanilla-attacks.md (creature attacks, projectiles, Aoes, fx names) next to the plugin DLL", args =>
        {
            var path = DumpAttacks();
            args.Context.AddString("Wrote " + path);
        }, isCheat: true);

        new Terminal.ConsoleCommand("ph_tint", "<hue> <saturation> <value> Runemons: recolor the nearest creature to try colors", Tint, isCheat: true);
    }

    /// <summary>
    /// The object's name, or "-" when the Unity object is missing or destroyed.
    /// </summary>
    private static string N(UnityEngine.Object o) => o ? o.name : "-";

    /// <summary>
    /// The effect prefab names of a list, joined with ", ". It returns "-" when the list or its
    /// array is null, or when no entry has a prefab.
    /// </summary>
    private static string Fxs(EffectList list) =>
        list?.m_effectPrefabs == null ? "-" :
        string.Join(", ", list.m_effectPrefabs.Where(e => e != null && e.m_prefab).Select(e => e.m_prefab.name)) is var s && s != "" ? s : "-";

    /// <summary>
    /// Writes two lines per attack: its settings, then its start, trigger, hit and burst effects. A
    /// null attack writes nothing. The AI range comes from the item's shared data, not from the
    /// attack.
    /// </summary>
    private static void AttackLine(StringBuilder sb, string label, ItemDrop.ItemData.SharedData s, Attack a)
    {
        if (a == null) return;
        sb.AppendLine($"  - {label}: type={a.m_attackType}, anim={a.m_attackAnimation}, projectile={N(a.m_attackProjectile)}, vel={a.m_projectileVel}, spawnOnTrigger={N(a.m_spawnOnTrigger)}, range={a.m_attackRange}, aiRange={s.m_aiAttackRange}");
        sb.AppendLine("    - start: " + Fxs(a.m_startEffect) + "; trigger: " + Fxs(a.m_triggerEffect) + "; hit: " + Fxs(a.m_hitEffect) + "; burst: " + Fxs(a.m_burstEffect));
    }

    /// <summary>
    /// Lists only the non-zero damage types. Blunt 20, fire 5 and the rest 0 gives "blunt=20,
    /// fire=5"; all zeros gives "none".
    /// </summary>
    private static string Damages(HitData.DamageTypes d)
    {
        var parts = new List<string>();
        void add(string n, float v) { if (v != 0f) parts.Add(n + "=" + v); }
        add("damage", d.m_damage); add("blunt", d.m_blunt); add("slash", d.m_slash);
        add("pierce", d.m_pierce); add("chop", d.m_chop); add("pickaxe", d.m_pickaxe);
        add("fire", d.m_fire); add("frost", d.m_frost); add("lightning", d.m_lightning);
        add("poison", d.m_poison); add("spirit", d.m_spirit);
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>
    /// Builds a Markdown report in four sections (creature weapons, projectiles, Aoes, fx names)
    /// from the same filtered prefab list, writes it to a file and returns the file's path.
    /// </summary>
    private static string DumpAttacks()
    {
        var sb = new StringBuilder();
        // Networked and non-networked prefabs are combined and de-duplicated, the mod's own "PH_"
        // prefabs are dropped, and the rest are sorted by name.
        var prefabs = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).Distinct()
            .Where(go => go && !go.name.StartsWith("PH_")).OrderBy(go => go.name).ToList();
        sb.AppendLine("# Vanilla attacks (generated by ph_dumpattacks)").AppendLine();

        sb.AppendLine("## 1. Creature attacks (Humanoid)").AppendLine();
        foreach (var item in prefabs)
        {
            // Each prefab is read inside its own try, so a failure adds an error line and the loop
            // goes on to the next prefab.
            try
            {
                var h = item.GetComponent<Humanoid>();
                if (!h) continue;
                sb.AppendLine("### " + item.name);
                var items = new List<GameObject>();
                // A creature's default items and random weapons are listed together.
                if (h.m_defaultItems != null) items.AddRange(h.m_defaultItems);
                if (h.m_randomWeapon != null) items.AddRange(h.m_randomWeapon);
                // Distinct keeps a weapon found in both lists from being written twice.
                foreach (var weapon in items.Where(i => i).Distinct())
                {
                    var d = weapon.GetComponent<ItemDrop>();
                    if (!d) continue;
                    var s = d.m_itemData.m_shared;
                    sb.AppendLine($"- item {weapon.name}: damage {Damages(s.m_damages)}; statusEffect={N(s.m_attackStatusEffect)}");
                    AttackLine(sb, "primary", s, s.m_attack);
                    AttackLine(sb, "secondary", s, s.m_secondaryAttack);
                }
                sb.AppendLine();
            }
            catch (Exception e) { sb.AppendLine($"(error reading {item.name}: {e.Message})").AppendLine(); }
        }

        sb.AppendLine("## 2. Projectiles").AppendLine();
        foreach (var item in prefabs)
        {
            try
            {
                var p = item.GetComponent<Projectile>();
                if (!p) continue;
                // "aoe=yes" when the projectile prefab has an Aoe itself, or when the object it
                // spawns on hit has one.
                bool aoe = item.GetComponent<Aoe>() || (p.m_spawnOnHit && p.m_spawnOnHit.GetComponent<Aoe>());
                sb.AppendLine($"- {item.name}: hitEffects={Fxs(p.m_hitEffects)}; spawnOnHit={N(p.m_spawnOnHit)}; gravity={p.m_gravity}; ttl={p.m_ttl}; aoe={(aoe ? "yes" : "no")}");
            }
            catch (Exception e) { sb.AppendLine($"- (error reading {item.name}: {e.Message})"); }
        }

        sb.AppendLine().AppendLine("## 3. Aoe").AppendLine();
        foreach (var item in prefabs)
        {
            try
            {
                var a = item.GetComponent<Aoe>();
                if (!a) continue;
                sb.AppendLine($"- {item.name}: radius={a.m_radius}; ttl={a.m_ttl}; hitEffects={Fxs(a.m_hitEffects)}; initiateEffect={Fxs(a.m_initiateEffect)}; statusEffect={(string.IsNullOrEmpty(a.m_statusEffect) ? "-" : a.m_statusEffect)}");
            }
            catch (Exception e) { sb.AppendLine($"- (error reading {item.name}: {e.Message})"); }
        }

        // The fx names are sorted again, ignoring case, because the prefab list was sorted by
        // plain name.
        var fx = prefabs.Select(go => go.name).Where(n =>
        {
            var l = n.ToLowerInvariant();
            return l.StartsWith("fx_") || l.StartsWith("vfx_") || l.StartsWith("sfx_");
        }).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        sb.AppendLine().AppendLine($"## 4. fx_ / vfx_ / sfx_ prefabs ({fx.Count})").AppendLine();
        sb.AppendLine(string.Join(", ", fx));

        // The file goes into the folder of the mod's assembly and replaces any earlier dump.
        var path = Path.Combine(Path.GetDirectoryName(typeof(Commands).Assembly.Location), "vanilla-attacks.md");
        File.WriteAllText(path, sb.ToString());
        Jotunn.Logger.LogInfo("[Pokeheim] ph_dumpattacks: wrote " + path);
        return path;
    }

    /// <summary>
    /// Removes a shown model. Null objects and objects without a valid ZNetView are ignored. Its
    /// overhead text is cleared first, then ownership is claimed and the object destroyed through
    /// ZNetScene.
    /// </summary>
    private static void RemoveShown(GameObject go)
    {
        var zn = go ? go.GetComponent<ZNetView>() : null;
        if (!zn || !zn.IsValid()) return;
        Chat.instance?.ClearNpcText(go);
        zn.ClaimOwnership();
        ZNetScene.instance.Destroy(go);
    }

    /// <summary>ph_parade's list: Dex species in Dex order, every Mega right after its base.</summary>
    private static List<SpeciesDef> ParadeList()
    {
        // Sorted by Dex number, then base species before forms (false sorts before true), then by
        // id.
        var byDex = GameData.Species.Values.Where(d => d.InDex).OrderBy(d => d.dex).ThenBy(d => d.IsForm).ThenBy(d => d.id).ToList();
        // Megas are grouped by the id of their base species.
        var megas = GameData.Species.Values.Where(d => d.IsMega).OrderBy(d => d.id).ToLookup(d => d.megaOf);
        // Each Dex entry is followed by its Megas in id order, for example charizard, then
        // charizard-mega-x, then charizard-mega-y. A species with no Megas gets an empty group,
        // and a Mega whose base is not in the Dex list never appears.
        return byDex.SelectMany(d => megas[d.id].Prepend(d)).ToList();
    }

    /// <summary>Stops the running parade and removes the models it shows.</summary>
    private static void StopModelParade(Player p)
    {
        // The coroutine is stopped only while its player exists. The state below is reset either
        // way.
        if (_modelParade != null && p) p.StopCoroutine(_modelParade);
        if (_modelParade != null) Jotunn.Logger.LogInfo("[Pokeheim] parade stopped");
        _modelParade = null;
        _paradePaused = false;
        // Models still on show are removed, and the list is emptied for the next parade.
        foreach (var go in _paradeShown) RemoveShown(go);
        _paradeShown.Clear();
    }

    /// <summary>A wild model (default level 5): non-persistent, display only, no AI, no drops.</summary>
    private static GameObject ParadeSpawn(SpeciesDef def, Vector3 pos, int level = 5)
    {
        // go is set only when the species' prefab exists. Both parades check that before calling.
        SpawnWild(def, level, pos, out var go);
        // Marked non-persistent, so the model is not stored with the world.
        go.GetComponent<ZNetView>().GetZDO().Persistent = false;
        var pc = go.GetComponent<PokeCreature>();
        if (pc != null) pc.DisplayOnly = true;
        var ai = go.GetComponent<BaseAI>();
        // Turning the AI off keeps the model standing where the parade puts it.
        if (ai != null) ai.enabled = false;
        var drop = go.GetComponent<CharacterDrop>();
        // Removing CharacterDrop means a destroyed model leaves no loot.
        if (drop != null) UnityEngine.Object.Destroy(drop);
        return go;
    }

    /// <summary>Parses ph_parade/ph_attackparade args: [&lt;1-n&gt; [seconds]] | "random" [n] [seconds] | "pause" | "stop" (start index is 1-based).</summary>
    private static void RunParade(Terminal.ConsoleEventArgs args, bool withAttack, string cmd)
    {
        // Both parade commands need a local player and run their coroutine on it.
        var p = Player.m_localPlayer;
        if (!p) return;
        var tag = withAttack ? "attackparade" : "parade";
        string a = args.Length > 1 ? args[1].ToLower() : "";
        if (a == "pause")
        {
            // Pause only flips the shared flag, and only while a parade is running.
            if (_modelParade == null) { args.Context.AddString($"{cmd} is not running."); return; }
            _paradePaused = !_paradePaused;
            args.Context.AddString(_paradePaused ? $"{cmd} paused ('{cmd} pause' again to go on)." : $"{cmd} going on.");
            Jotunn.Logger.LogInfo($"[Pokeheim] {tag} " + (_paradePaused ? "paused" : "resumed"));
            return;
        }
        bool was = _modelParade != null;
        // Every remaining case stops the running parade first. Because both commands share one
        // slot, starting either kind ends the other.
        StopModelParade(p);
        if (a == "stop") { args.Context.AddString(was ? $"{cmd} stopped." : $"{cmd} is not running."); return; }
        var all = ParadeList();
        if (a == "random")
        {
            // n defaults to 50 and is clamped to between 1 and the list size.
            int count = Mathf.Clamp(args.TryParameterInt(2, 50), 1, all.Count);
            // The minimum time per step is 3 s with attacks and 0.1 s without. The defaults are 6
            // s and 4 s.
            float sec = Mathf.Max(withAttack ? 3f : 0.1f, args.TryParameterFloat(3, withAttack ? 6f : 4f));
            // Ordering by a random key shuffles the list, and the first n are taken.
            var pick = all.OrderBy(_ => UnityEngine.Random.value).Take(count).ToList();
            _paradePaused = false;
            _modelParade = withAttack ? p.StartCoroutine(AttackParade(pick, 0, sec)) : p.StartCoroutine(ModelParade(pick, 0, sec));
            args.Context.AddString(withAttack
                ? $"{cmd} random: {count} models, {sec:0.#} s each. '{cmd} pause' / '{cmd} stop'."
                : $"{cmd} random: {count} models, 3 every {sec:0.##} s. '{cmd} pause' / '{cmd} stop'.");
            Jotunn.Logger.LogInfo(withAttack
                ? $"[Pokeheim] attackparade random started: {count} models, {sec:0.#} s each"
                : $"[Pokeheim] parade random started: {count} models, every {sec:0.##} s");
            return;
        }
        // The start index is 1-based and defaults to 1. It is converted to 0-based when the
        // coroutine starts.
        int start = args.TryParameterInt(1, 1);
        if (start < 1 || start > all.Count)
        {
            args.Context.AddString(withAttack
                ? $"Usage: {cmd} [<1-{all.Count}> [seconds]] | random [n] [seconds] | pause | stop"
                : $"Usage: {cmd} [<1-{all.Count}> [seconds]] | pause | stop");
            return;
        }
        // The defaults are 6 s per model with attacks and 0.75 s per batch without, with the same
        // minimums as random.
        float every = Mathf.Max(withAttack ? 3f : 0.1f, args.TryParameterFloat(2, withAttack ? 6f : 0.75f));
        _paradePaused = false;
        _modelParade = withAttack ? p.StartCoroutine(AttackParade(all, start - 1, every)) : p.StartCoroutine(ModelParade(all, start - 1, every));
        // The time estimate for 300 models from #1: at 0.75 s per batch of 3, 300 / 3 × 0.75 / 60
        // ≈ 1 min; with attacks, 300 × 6 / 60 = 30 min.
        args.Context.AddString(withAttack
            ? $"{cmd}: #{start} to #{all.Count}, {every:0.#} s each (~{(all.Count - start + 1) * every / 60f:0} min). Type 'heal' to heal yourself; 'ph_attackparade pause' / 'ph_attackparade stop'."
            : $"{cmd}: #{start} to #{all.Count}, 3 every {every:0.##} s (~{(all.Count - start + 1) / 3f * every / 60f:0} min). 'ph_parade pause' / 'ph_parade stop'.");
        Jotunn.Logger.LogInfo(withAttack
            ? $"[Pokeheim] attackparade started at #{start} {all[start - 1].id} of {all.Count}, {every:0.#} s each"
            : $"[Pokeheim] parade started at #{start} {all[start - 1].id} of {all.Count}, every {every:0.##} s");
    }

    /// <summary>
    /// ph_parade, model check: every model in Dex order (each Mega right after its base), three in a
    /// row facing you, names above their heads, then the next three. Shown models are display-only
    /// (no AI, no drops).
    /// </summary>
    private static IEnumerator ModelParade(List<SpeciesDef> all, int start, float seconds)
    {
        // Walks the list three entries at a time from start.
        for (int i = start; i < all.Count; i += 3)
        {
            var p = Player.m_localPlayer;
            if (!p) break;
            // The previous batch is removed at the start of each step.
            foreach (var old in _paradeShown) RemoveShown(old);
            _paradeShown.Clear();
            // Species without a prefab are dropped, so a batch can hold fewer than 3. An empty
            // batch moves on without waiting.
            var batch = all.Skip(i).Take(3).Where(d => ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(d))).ToList();
            if (batch.Count == 0) continue;
            var spawned = new List<GameObject>();
            var sizes = new List<(float height, float radius)>();
            foreach (var def in batch)
            {
                // Models are first spawned 30 m ahead so their size can be measured, then moved
                // into the row.
                var go = ParadeSpawn(def, p.transform.position + p.transform.forward * 30f);
                _paradeShown.Add(go);
                spawned.Add(go);
                // When PosedSize fails, 2 m is used for both height and width. The width is
                // clamped to 0.5–30 m.
                sizes.Add(Models.PosedSize(go, true, out var height, out var radius) ? (height, Mathf.Clamp(radius, 0.5f, 30f)) : (2f, 2f));
            }
            // Centred row with 1 m gaps, widths and heights from the posed meshes.
            float cursor = -(sizes.Sum(s => s.radius) + 1f * (batch.Count - 1)) / 2f;
            // The row is at least 5 m away, and 3 m beyond the widest model's width.
            float dist = Mathf.Max(5f, sizes.Max(s => s.radius) + 3f);
            var labels = new List<string>();
            for (int j = 0; j < batch.Count; j++)
            {
                cursor += sizes[j].radius / 2f;
                var pos = p.transform.position + p.transform.forward * dist + p.transform.right * cursor;
                // Models stand on the ground height when the zone system exists, then are lifted 1
                // m.
                if (ZoneSystem.instance) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                var go = spawned[j];
                go.transform.position = pos + Vector3.up;
                go.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
                cursor += sizes[j].radius / 2f + 1f;
                var label = $"#{i + j + 1} {batch[j].id}";
                labels.Add(label);
                // The label sits 0.5 m above the model's measured height.
                Chat.instance?.SetNpcText(go, Vector3.up * (sizes[j].height + 0.5f), 80f, 0f, "", label, true);
                Jotunn.Logger.LogInfo($"[Pokeheim] parade {label}");
            }
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, string.Join("   |   ", labels));
            yield return new WaitForSeconds(seconds);
            while (_paradePaused) yield return null;
        }
        // Reached both when the list ends and when the player is gone. It clears the models and
        // frees the slot.
        foreach (var go in _paradeShown) RemoveShown(go);
        _paradeShown.Clear();
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "ph_parade done");
        Jotunn.Logger.LogInfo("[Pokeheim] parade done");
        _modelParade = null;
    }

    /// <summary>ph_attackparade: one model at a time, 8 m ahead: its first damage move at you, then its support look, then removed.</summary>
    private static IEnumerator AttackParade(List<SpeciesDef> all, int start, float seconds)
    {
        // One model per step. The loop ends early if the player is missing or dead.
        for (int i = start; i < all.Count; i++)
        {
            var p = Player.m_localPlayer;
            if (!p || p.IsDead()) break;
            var def = all[i];
            var label = $"#{i + 1} {def.id}";
            // A species without a model is skipped with no wait.
            if (!ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def)))
            {
                Jotunn.Logger.LogInfo($"[Pokeheim] attackparade {label}: no model, skipped");
                continue;
            }
            var at = p.transform.position + p.transform.forward * 8f;
            if (ZoneSystem.instance) at.y = ZoneSystem.instance.GetGroundHeight(at);
            // Level from MoveRunner.RefLevel at that spot.
            var go = ParadeSpawn(def, at, MoveRunner.RefLevel(at));
            _paradeShown.Add(go);
            go.transform.rotation = Quaternion.LookRotation(-p.transform.forward);
            Chat.instance?.SetNpcText(go, Vector3.up * 3f, 80f, 0f, "", label, true);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, label);
            var started = Time.time;
            // The creature's runner and data are read half a second after it is spawned.
            yield return new WaitForSeconds(0.5f);
            // The model may have been removed during the wait, so go is checked again.
            var runner = go ? go.GetComponent<MoveRunner>() : null;
            var pc = go ? go.GetComponent<PokeCreature>() : null;
            var did = "";
            if (runner && pc?.Mon != null)
            {
                MoveDef attack = null;
                var support = Support.SupportMove(pc.Mon);
                // The attack is the first move in the species' move list whose kind is "damage".
                foreach (var mid in pc.Mon.Def.moves)
                    if (GameData.Moves.TryGetValue(mid, out var m) && m.kind == "damage") { attack = m; break; }
                float wind = 0f;
                // ForceWildAttack returns its wind-up time, which sets the wait before the support
                // look.
                if (attack != null) { wind = runner.ForceWildAttack(attack, p); did += "attack " + attack.id; }
                else did += "no attack move";
                // Leave the support look a couple of seconds to land before removal.
                yield return new WaitForSeconds(Mathf.Min(wind, Mathf.Max(0f, seconds - 2f)));
                if (support != null && go && p)
                {
                    // The support look plays from the model's mouth onto the player's centre and
                    // follows the player.
                    MoveLooks.Play(support, runner.Mouth(), p.GetCenterPoint(), p.transform, 0f, pc.Character);
                    Fx.Play(support.castFx, pc.Character.GetCenterPoint(), pc.Mon.Def, MoveLooks.TintOf(support));
                    did += ", support " + support.id;
                }
                else did += ", no support move";
            }
            else did = "creature did not start, nothing fired";
            Jotunn.Logger.LogInfo($"[Pokeheim] attackparade {label} (level {pc?.Mon?.level}): {did}");
            // The time left is measured from the spawn, so each model stays about the given
            // seconds in total.
            var remaining = seconds - (Time.time - started);
            if (remaining > 0f) yield return new WaitForSeconds(remaining);
            while (_paradePaused) yield return null;
            RemoveShown(go);
            _paradeShown.Clear();
        }
        foreach (var go in _paradeShown) RemoveShown(go);
        _paradeShown.Clear();
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "ph_attackparade done");
        Jotunn.Logger.LogInfo("[Pokeheim] attackparade done");
        _modelParade = null;
    }

    /// <summary>
    /// Public form for callers that only need the reply text.
    /// </summary>
    public static string SpawnWild(SpeciesDef def, int level, Vector3 pos) => SpawnWild(def, level, pos, out _);

    /// <summary>Spawns a wild creature of the species at the level just above pos; go stays null when it has no model.</summary>
    private static string SpawnWild(SpeciesDef def, int level, Vector3 pos, out GameObject go)
    {
        // The prefab name comes from CreatureFactory. Species without a built prefab are reported,
        // not spawned.
        var prefab = ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def));
        go = null;
        if (!prefab)
        {
            Jotunn.Logger.LogWarning($"[Pokeheim] spawn {def.id}: no prefab (no model, not built)");
            return def.name + " has no model in this build";
        }
        // Spawned 1 m above the given point with no rotation.
        go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up, Quaternion.identity);
        var mon = Mon.Roll(def, level);
        // The rolled creature data is stored on the object's ZDO under "ph_mon" as JSON.
        go.GetComponent<ZNetView>().GetZDO().Set("ph_mon", mon.ToJson());
        Jotunn.Logger.LogInfo($"[Pokeheim] spawned {mon.Summary()}");
        return mon.Summary();
    }

    /// <summary>
    /// Rolls a creature and gives it in a bound rune of the biome of the species' level band. When
    /// no rune matches that biome, the first rune in the list is used. The species is also marked
    /// caught in the Pokedex.
    /// </summary>
    private static string GiveMon(SpeciesDef def, int level)
    {
        var band = GameData.BandFor(def);
        var mon = Mon.Roll(def, level);
        var rune = GameData.Items.runes.Find(r => r.biome == band.biome) ?? GameData.Items.runes[0];
        mon.rune = rune.biome;
        BoundRune.Give(Player.m_localPlayer, rune, mon, null);
        Pokedex.Caught(def.id);
        return mon.Summary() + " in a Bound " + rune.name;
    }

    /// <summary>
    /// Adds a prefab by name to the inventory. An unknown name only logs a warning, so one missing
    /// item does not stop the others.
    /// </summary>
    private static void Give(Inventory inv, string prefabName, int amount)
    {
        var prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab) inv.AddItem(prefab, amount);
        else Jotunn.Logger.LogWarning($"[Pokeheim] ph_kit: no item {prefabName}");
    }

    /// <summary>
    /// Recolors the nearest PokeCreature within 15 m using hue, saturation and value parameters,
    /// and prints the matching JSON values.
    /// </summary>
    private static void Tint(Terminal.ConsoleEventArgs args)
    {
        var p = Player.m_localPlayer;
        PokeCreature target = null;
        float best = 15f;
        foreach (var c in Character.GetAllCharacters())
        {
            var pc = PokeCreature.Of(c);
            // Characters that are not PokeCreatures get MaxValue, so they never beat the 15 m
            // limit.
            float d = pc ? Vector3.Distance(c.transform.position, p.transform.position) : float.MaxValue;
            if (d < best) { best = d; target = pc; }
        }
        // args.Length of at least 4 means the command name plus three values.
        if (!target || args.Length < 4)
        {
            args.Context.AddString("Stand within 15 m of a creature. Usage: ph_tint <hue> <saturation> <value>, e.g. ph_tint 0.25 0.3 0");
            return;
        }
        // Each value defaults to 1 when it cannot be read.
        float h = args.TryParameterFloat(1, 1f), s = args.TryParameterFloat(2, 1f), v = args.TryParameterFloat(3, 1f);
        foreach (var r in target.GetComponentsInChildren<Renderer>())
            foreach (var mat in r.materials)
                if (mat.HasProperty("_Hue")) { mat.SetFloat("_Hue", h); mat.SetFloat("_Saturation", s); mat.SetFloat("_Value", v); }
        var line = $"\"hue\": {h}, \"saturation\": {s}, \"value\": {v}";
        args.Context.AddString($"{target.speciesId}: {line}");
        Jotunn.Logger.LogInfo($"[Pokeheim] ph_tint {target.speciesId}: {line}");
    }

    /// <summary>The running parade's coroutine, on the local player.</summary>
    private static Coroutine _modelParade;
    /// <summary>ph_parade pause: the walk stops between batches while set.</summary>
    private static bool _paradePaused;
    /// <summary>Models the running parade has put down.</summary>
    private static readonly List<GameObject> _paradeShown = new();

    /// <summary>The creature in the belt socket given as the first argument (1-3), or null after a usage line.</summary>
    private static Mon BoxEntry(Terminal.ConsoleEventArgs args)
    {
        // The 1-based socket number becomes a 0-based index. A missing number parses as 0 and asks
        // for socket −1.
        var mon = Box.InSocket(args.TryParameterInt(1, 0) - 1);
        // A creature with no species definition also counts as invalid.
        if (mon?.Def != null) return mon;
        args.Context.AddString("Usage: " + args[0] + " <socket #> ... See ph_box for the sockets.");
        return null;
    }

    /// <summary>
    /// Checks type matchups and damage resistances against fixed values, with a tolerance of 0.001.
    /// It returns one line per mismatch.
    /// </summary>
    private static string ChartTest()
    {
        var fails = "";
        void eq(string what, float got, float want) { if (Mathf.Abs(got - want) > 0.001f) fails += $"{what}: got {got}, want {want}\n"; }
        eq("Water vs Fire", GameData.Effectiveness("Water", ["Fire"]), 2f);
        eq("Electric vs Ground", GameData.Effectiveness("Electric", ["Ground"]), 0f);
        eq("Fire vs Grass/Poison", GameData.Effectiveness("Fire", ["Grass", "Poison"]), 2f);
        // Dual-type values multiply: Grass vs Grass and Grass vs Poison are both 0.5, giving 0.25.
        // Rock vs Fire/Flying is 2 × 2 = 4.
        eq("Grass vs Grass/Poison", GameData.Effectiveness("Grass", ["Grass", "Poison"]), 0.25f);
        eq("Rock vs Fire/Flying", GameData.Effectiveness("Rock", ["Fire", "Flying"]), 4f);
        eq("Normal vs Ghost", GameData.Effectiveness("Normal", ["Ghost"]), 0f);
        eq("Fairy slash", GameData.ResistMult("slash", ["Fairy"]), 1f);
        // ResistMult maps a damage type to a multiplier for the given types. For Steel/Rock, slash
        // is expected at 0.25 and blunt at 2.
        eq("Steel/Rock slash", GameData.ResistMult("slash", ["Steel", "Rock"]), 0.25f);
        eq("Steel/Rock blunt", GameData.ResistMult("blunt", ["Steel", "Rock"]), 2f);
        eq("Ground lightning", GameData.ResistMult("lightning", ["Ground"]), 0f);
        eq("Ghost/Dark pierce", GameData.ResistMult("pierce", ["Ghost", "Dark"]), 0.5f);
        eq("Bug/Flying slash", GameData.ResistMult("slash", ["Bug", "Flying"]), 1.5f);
        eq("Water/Ground pierce", GameData.ResistMult("pierce", ["Water", "Ground"]), 0.5f);
        eq("Grass fire", GameData.ResistMult("fire", ["Grass"]), 2f);
        // The species-based checks run only when those species are loaded.
        if (GameData.Species.TryGetValue("xerneas", out var xerneas)) eq("Xerneas slash", GameData.ResistMult("slash", xerneas.types), 1f);
        if (GameData.Species.TryGetValue("aggron", out var aggron)) { eq("Aggron slash", GameData.ResistMult("slash", aggron.types), 0.25f); eq("Aggron blunt", GameData.ResistMult("blunt", aggron.types), 2f); }
        return fails;
    }

    /// <summary>
    /// Checks Mega data: two stats of a fixed Mega Charizard Y, that the Mega's move list equals
    /// its base's, and that no Mega has a special. It returns no failures when no species are
    /// loaded.
    /// </summary>
    private static string MegaTest()
    {
        var fails = "";
        void eq(string what, object got, object want) { if (!Equals(got, want)) fails += $"{what}: got {got}, want {want}\n"; }
        if (GameData.Species.Count == 0) return "";
        if (!GameData.Species.TryGetValue("charizard-mega-y", out var mega) || !GameData.Species.TryGetValue("charizard", out var charizard))
            return "mega: charizard / charizard-mega-y not loaded\n";
        // A fixed creature: level 50, nature Hardy, every IV at 31, so the expected stats do not
        // depend on random rolls.
        var m = new Mon { species = mega.id, level = 50, nature = "Hardy", ivs = [31, 31, 31, 31, 31, 31] };
        // Stat index 0 is HP and index 3 is Special Attack, expected here as 153 and 179.
        eq("Mega Charizard Y L50 HP", m.Stat(0), 153);
        eq("Mega Charizard Y L50 SpA", m.Stat(3), 179);
        // The move lists are joined in order, so the order must match as well.
        eq("mega keeps the base moves", string.Join(",", mega.moves), string.Join(",", charizard.moves));
        // The joined ids of Megas that have a special must come out empty.
        eq("megas have no special", string.Join(", ", GameData.Species.Values.Where(s => s.IsMega && s.special != null).Select(s => s.id)), "");
        return fails;
    }
}
