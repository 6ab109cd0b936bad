using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // Attacks for boss Pokémon, one coroutine per kind, registered in
    // BossLoop.Kinds. The attack does its damage where it runs; RPCs show
    // the telegraphs, effects, shots and waves on every client.
    internal static class BossAttacks
    {
        private const string TelRpc = "PH_BossTel";
        private const string FxRpc = "PH_BossFx";
        private const string ShotRpc = "PH_BossShot";
        private const string WaveRpc = "PH_BossWave";

        // Height spells fall from, and the usual falling speed.
        private const float FallHeight = 30f;
        private const float DefaultFallSpeed = 25f;

        // Pause between strikes, and between waves of one attack.
        private const float StrikeStagger = 0.15f;
        private const float WaveGap = 0.8f;

        // How far a bite lunges forward at most, in metres.
        private const float BiteLunge = 3.5f;

        public static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(TelRpc, OnTelegraph);
            ZRoutedRpc.instance.Register<string, Vector3, float>(FxRpc, OnFx);
            ZRoutedRpc.instance.Register<string, Vector3, Vector3, float>(ShotRpc, OnShot);
            ZRoutedRpc.instance.Register<ZPackage>(WaveRpc, OnWave);

            BossLoop.Kinds["projectile"] = Projectile;
            BossLoop.Kinds["lob"]        = Lob;
            BossLoop.Kinds["strike"]     = Strike;
            BossLoop.Kinds["zone"]       = Zone;
            BossLoop.Kinds["wave"]       = Wave;
            BossLoop.Kinds["charge"]     = Charge;
            BossLoop.Kinds["leap"]       = Leap;
            BossLoop.Kinds["beam"]       = Beam;
            BossLoop.Kinds["slam"]       = SlamKind;
            BossLoop.Kinds["bite"]       = Bite;
            BossLoop.Kinds["rift"]       = Rift;
        }

        // The move a boss's runner uses: the species' special, else its first move.
        private static MoveDef MoveOf(AttackCtx x)
        {
            SpeciesDef def = x.Boss.Mon?.Def;
            MoveDef m = null;
            // The first move is only looked up when there is no special or the special is not in
            // GameData.Moves; with neither found the result is null and Hit does nothing.
            if (def != null && (def.special == null || !GameData.Moves.TryGetValue(def.special, out m)) && def.moves != null && def.moves.Length > 0)
                GameData.Moves.TryGetValue(def.moves[0], out m);
            return m;
        }

        // Height of the ground with all trees and rocks flattened.
        internal static Vector3 Ground(Vector3 p) { p.y = ZoneSystem.instance.GetSolidHeight(p); return p; }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private static List<Character> Near(AttackCtx x, Vector3 spot, float r) =>
            Character.GetAllCharacters().Where(c => c && c != x.Boss.Character && !c.IsDead()
                && BaseAI.IsEnemy(x.Boss.Character, c)
                && Vector3.Distance(Flat(c.transform.position), Flat(spot)) <= r
                && Mathf.Abs(c.transform.position.y - spot.y) < 6f).ToList();

        // Damage and side effects go through the same routine as player moves: the boss's
        // move does to the target what that move would.
        private static void Hit(AttackCtx x, Character e, Vector3 spot, float push)
        {
            MoveDef move = MoveOf(x);
            MoveRunner runner = x.Boss.GetComponent<MoveRunner>();
            // A boss with no resolvable move or no MoveRunner never deals damage; the attack still
            // plays and reports.
            if (move == null || !runner) return;
            if (x.Dry) { Logger.LogInfo($"[Pokeheim] boss attack {x.Attack.id} would hit {e.GetHoverName()} (dry)"); return; }
            runner.Damage(move, e, spot, push, 2f, x.Attack.share);
            if (!string.IsNullOrEmpty(x.Attack.status))
                runner.Inflict(e, x.Attack.status, runner.Amount(move, move.power * 0.3f, e, 1f, 0f));
        }

        // Who each attack reaches shows in the log, so a player can be told
        // what got them.
        internal static void Report(AttackCtx x, string what, List<Character> hit) =>
            Logger.LogInfo($"[Pokeheim] boss attack {(x.Boss ? x.Boss.Mon?.Def?.id : "(boss gone)")}/{x.Attack.id} ({x.Attack.kind}) {what}: " +
                (hit.Count == 0 ? "nobody" : string.Join(", ", hit.Where(e => e).Select(e => e.GetHoverName()))));

        private static List<Character> Targets(AttackCtx x)
        {
            List<Character> players = Player.GetAllPlayers().Cast<Character>()
                .Where(p => !p.IsDead() && Vector3.Distance(p.transform.position, x.Boss.transform.position) <= x.Attack.range + 10f).ToList();
            // Remove then insert puts the target first exactly once, whether or not it was already
            // in range or is a player at all, so mark 0 and rift 0 always aim at the target.
            players.Remove(x.Target);
            players.Insert(0, x.Target);
            return players;
        }

        // The spots a bombardment lands on: first the target, then the other
        // players in reach, spread around them by the attack's radius times
        // the scatter.
        private static List<Vector3> Marks(AttackCtx x, float scatter)
        {
            List<Character> players = Targets(x);
            List<Vector3> marks = new List<Vector3>();
            for (int i = 0; i < Mathf.Max(1, x.Attack.count); i++)
            {
                Vector3 spot = players[i % players.Count].transform.position;
                // Only the target's own mark stays exact; every later mark is scattered, and once
                // there are more strikes than players the marks wrap round the players again and
                // are always scattered, even with a zero scatter. With two players and four
                // strikes, marks 2 and 3 land around the target and the second player.
                if (i >= players.Count || scatter > 0f && i > 0)
                    spot += Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                        * Vector3.forward * (x.Attack.radius * scatter * (0.4f + 0.6f * UnityEngine.Random.value));
                marks.Add(Ground(spot));
            }
            return marks;
        }

        private static float Speed(AttackDef a, float fallback) => a.speed > 0f ? a.speed : fallback;

        // ------------------------------------------------------------- network

        // The swing as others see it: same drawings as a player's move,
        // read from the attack instead of a move's windUp.
        internal static void ShowTelegraph(string telegraph, float radius, float angle, float time,
            Vector3 from, Vector3 to, IList<Vector3> marks = null)
        {
            ZPackage z = new ZPackage();
            z.Write(telegraph); z.Write(radius); z.Write(angle); z.Write(time); z.Write(from); z.Write(to);
            // The count goes before the marks so OnTelegraph knows how many to read; its read
            // order must match this write order.
            z.Write(marks != null ? marks.Count : 0);
            if (marks != null) foreach (Vector3 m in marks) z.Write(m);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TelRpc, z);
        }

        internal static void ShowFx(IEnumerable<string> names, Vector3 pos, float shake = 0f)
        {
            string csv = names == null ? "" : string.Join(",", names);
            // No message is sent when there is neither an effect nor a shake.
            if (csv != "" || shake > 0f) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FxRpc, csv, pos, shake);
        }

        private static void ShowShot(string projectile, Vector3 from, Vector3 to, float speed)
        {
            if (string.IsNullOrEmpty(projectile)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ShotRpc, projectile, from, to, speed);
        }

        private static void OnTelegraph(long sender, ZPackage z)
        {
            var tel = new AttackDef { telegraph = z.ReadString(), radius = z.ReadSingle(), angle = z.ReadSingle() };
            float time = z.ReadSingle();
            Vector3 from = z.ReadVector3(), to = z.ReadVector3();
            int n = z.ReadInt();
            var marks = new List<Vector3>();
            for (int i = 0; i < n; i++) marks.Add(z.ReadVector3());
            // A count of zero comes back as null, so a telegraph sent without marks is drawn the
            // same as before it was sent.
            MoveVfx.Telegraph(tel, from, to, time, n > 0 ? marks : null);
        }

        private static void OnFx(long sender, string csv, Vector3 pos, float shake)
        {
            // Sent as one comma-joined string, so effect names must not contain commas.
            if (csv != "") Fx.Play(csv.Split(','), pos);
            if (shake > 0f && GameCamera.instance) GameCamera.instance.AddShake(pos, 30f, shake, false);
        }

        private static void OnShot(long sender, string projectile, Vector3 from, Vector3 to, float speed)
            => Fx.Launch(projectile, null, from, to, speed);

        // A wave marches across the ground as it goes: a ring, or a cone
        // along its direction, widening from where it started.
        private static void OnWave(long sender, ZPackage z)
        {
            Vector3 center = z.ReadVector3(), dir = z.ReadVector3();
            float speed = z.ReadSingle(), range = z.ReadSingle(), angle = z.ReadSingle();
            if (ZNetScene.instance) ZNetScene.instance.StartCoroutine(WaveVisual(center, dir, angle, speed, range));
        }

        private static IEnumerator WaveVisual(Vector3 center, Vector3 dir, float angle, float speed, float maxRadius)
        {
            // The drawing steps in fixed 0.15 s increments rather than per frame, so it runs at
            // the same speed on every client; it only approximates the per-frame simulation that
            // does the damage.
            for (float r = 0f; r < maxRadius; r += speed * StrikeStagger)
            {
                if (angle < 360f) MoveVfx.Cone(center, dir, angle, Mathf.Max(0.5f, r), 0.3f, new Color(1f, 0.3f, 0.15f));
                else MoveVfx.Ring(center, Mathf.Max(0.5f, r), 0.3f, new Color(1f, 0.3f, 0.15f));
                yield return new WaitForSeconds(StrikeStagger);
            }
        }

        // -------------------------------------------------------------- kinds

        // Bolts aimed at the target, `count` of them spread across the fan.
        // A projectile without a prefab is still thrown, just invisible —
        // the fan and the damage are the same either way.
        private static IEnumerator Projectile(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 boss = x.Boss.transform.position;
            bool air = BirdFlight.IsAirborne(x.Boss.Character);
            if (air) boss = Ground(boss); // The throw makes believe the boss
                                          // stands on the ground, so the fan
                                          // lands where the drawing promised.
            Vector3 dir = Flat(x.Target.transform.position - boss);
            // From up in the air the shots fall down onto the ground; set
            // how far towards the target the fan's middle stands.
            float drop = air ? Mathf.Max(2f, dir.magnitude) : 0f;
            if (dir.sqrMagnitude < 0.01f) dir = x.Boss.transform.forward;
            dir.Normalize();
            float travel = a.range + 5f;
            float speed = Speed(a, 20f);

            ShowTelegraph(a.telegraph, a.radius, a.angle, a.windUp, boss, boss + dir * travel);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            // Every kind checks after each wait whether the boss was destroyed or killed, because
            // coroutines on other objects, and the steps after it, still use x.Boss.
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            int n = Mathf.Max(1, a.count);
            List<Character> hit = new List<Character>();
            var shots = new List<Coroutine>();
            for (int i = 0; i < n; i++)
            {
                float turn = n == 1 ? 0f : Mathf.Lerp(-a.angle * 0.5f, a.angle * 0.5f, (float)i / (n - 1));
                Vector3 shotDir = Quaternion.Euler(0f, turn, 0f) * dir;
                // The boss can be destroyed during the tick wait; starting a coroutine on it then
                // would throw.
                if (!x.Boss) yield break;
                shots.Add(x.Boss.StartCoroutine(Shot(x, shotDir, travel, speed, hit, drop)));
                if (a.tick > 0f && i < n - 1) yield return new WaitForSeconds(a.tick);
            }
            // Waiting on every shot before reporting keeps the hit list complete; reporting
            // earlier would miss foes hit by bolts still in flight.
            foreach (Coroutine s in shots) yield return s;
            Report(x, $"{n} shots", hit);
        }

        private static IEnumerator Shot(AttackCtx x, Vector3 dir, float travel, float speed,
            List<Character> hit, float drop = 0f)
        {
            AttackDef a = x.Attack;
            Vector3 start = x.Boss.Character.GetCenterPoint();
            float y = Ground(x.Boss.transform.position).y + 1.2f;
            Vector3 from = new Vector3(start.x, y, start.z);
            // An airborne boss shoots from its centre down to a point `drop` metres out, so the
            // bolt meets the ground near where the grounded fan drawing lies, instead of flying
            // level above everyone's heads.
            if (drop > 0f) { // Falls from far up, above the spot it is aimed at.
                from = start;
                dir = (Ground(start + dir * drop) + Vector3.up * 1.2f - start).normalized;
            }
            ShowFx(a.launchFx, start);
            ShowShot(a.projectile, from, from + dir * travel, speed);

            float done = 0f;
            while (done < travel)
            {
                done += speed * Time.deltaTime;
                Vector3 pos = from + dir * done;
                // The first 2 m are exempt so a shot starting at or near ground height, or sloping
                // down from the air, does not end at once on the boss's own footing.
                if (ZoneSystem.instance.GetSolidHeight(pos) > pos.y + 0.3f && done > 2f)
                    break; // hit the ground
                // Each shot hurts at most one character and skips anyone already in the shared
                // list, so a fan of bolts never hits the same foe twice in one volley.
                Character who = Character.GetAllCharacters().FirstOrDefault(c => c &&
                    c != x.Boss.Character && !c.IsDead() && !hit.Contains(c) && BaseAI.IsEnemy(x.Boss.Character, c)
                    && Vector3.Distance(c.GetCenterPoint(), pos) <= a.radius);
                if (who)
                {
                    hit.Add(who);
                    Hit(x, who, pos - dir, 3f);
                    ShowFx(a.hitFx, pos);
                    break;
                }
                yield return null;
            }
        }

        // Shots dropped on marks around the target; they are thrown early
        // enough in the wind-up that they land as it ends.
        private static IEnumerator Lob(AttackCtx x)
        {
            AttackDef a = x.Attack;
            List<Vector3> marks = Marks(x, 2f);
            // From the air the shots start at the boss itself, so the fall
            // is the way down from there.
            bool air = BirdFlight.IsAirborne(x.Boss.Character);
            // From the air the fall is measured to the first mark only, so shots aimed at farther
            // marks take the same span and may land visibly later than the damage.
            float fall = air ? Vector3.Distance(x.Boss.Character.GetCenterPoint(), marks[0]) : FallHeight;
            float flight = Speed(a, DefaultFallSpeed);
            // The shots are thrown this long before the wind-up ends so they land as it does. With
            // a 30 m fall at 22 m/s that is about 1.36 s, capped at the wind-up. Without a
            // projectile prefab nothing is thrown, so the span is zero and damage waits the whole
            // wind-up.
            float span = string.IsNullOrEmpty(a.projectile) ? 0f : Mathf.Min(a.windUp, fall / flight);

            ShowTelegraph("marks", a.radius, a.angle, a.windUp, x.Boss.transform.position, marks[0], marks);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp - span);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            foreach (Vector3 mark in marks)
            {
                ShowShot(a.projectile, air ? x.Boss.Character.GetCenterPoint() : mark + Vector3.up * FallHeight,
                    mark, flight);
            }
            ShowFx(a.launchFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(span);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            var hit = new List<Character>();
            foreach (Vector3 mark in marks) Impact(x, mark, 4f, hit);
            Report(x, $"{marks.Count} meteors", hit);
        }

        // A blow lands on a mark: its drawing and whoever is hurt there.
        internal static void Impact(AttackCtx x, Vector3 mark, float push, List<Character> hit)
        {
            ShowFx(x.Attack.hitFx, mark, 2f);
            foreach (Character e in Near(x, mark, x.Attack.radius))
            {
                if (hit.Contains(e)) continue;
                hit.Add(e);
                Hit(x, e, mark, push);
            }
        }

        // `count` strikes each where a target stood: the drawings first so
        // everyone sees where it will fall, then one after another.
        private static IEnumerator Strike(AttackCtx x)
        {
            AttackDef a = x.Attack;
            List<Vector3> marks = Marks(x, 1.2f);

            ShowTelegraph("marks", a.radius, a.angle, a.windUp, x.Boss.transform.position, marks[0], marks);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);

            var hit = new List<Character>();
            foreach (Vector3 m in marks)
            {
                if (!x.Boss || x.Boss.Character.IsDead()) yield break;
                Impact(x, m, 0f, hit);
                yield return new WaitForSeconds(StrikeStagger);
            }
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            Report(x, $"{marks.Count} strikes", hit);
        }

        // A patch on the ground that hurts every tick; the second telegraph
        // lasts the patch's whole duration, so the drawing stands where the
        // harm is until it is over.
        private static IEnumerator Zone(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 spot = Ground(x.Target.transform.position);
            ShowTelegraph("ring", a.radius, a.angle, a.windUp, x.Boss.transform.position, spot);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            ShowFx(a.launchFx, spot);
            // The drawing goes out a second time, now centred on the spot and lasting the whole
            // duration.
            ShowTelegraph("ring", a.radius, a.angle, a.duration, spot, spot);

            float tick = a.tick > 0f ? a.tick : 1f;
            var hit = new List<Character>();
            // The zone hurts on the first tick, right after the wind-up. With a 6 s duration and 1
            // s ticks that is six hits.
            for (float left = 0f; left < a.duration; left += tick)
            {
                if (!x.Boss || x.Boss.Character.IsDead()) yield break;
                ShowFx(a.hitFx, spot);
                foreach (Character e in Near(x, spot, a.radius))
                {
                    if (!hit.Contains(e)) hit.Add(e);
                    Hit(x, e, spot, 0f);
                }
                yield return new WaitForSeconds(tick);
            }
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            Report(x, $"zone of {a.duration:0} s", hit);
        }

        // A ring, or a cone, rolling outwards over the ground, `count` times.
        private static IEnumerator Wave(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 center = Ground(x.Boss.transform.position);
            float speed = Speed(a, 12f);
            // Any angle of 0 or 360 and above counts as a ring.
            bool cone = a.angle > 0f && a.angle < 360f;
            float angle = cone ? a.angle : 360f;
            Vector3 dir = Flat(x.Target.transform.position - center);
            if (dir.sqrMagnitude < 0.01f) dir = Flat(x.Boss.transform.forward);
            dir.Normalize();
            // A zero direction marks a full ring in the package, and WaveSim skips the angle test
            // for it because angle is 360.
            if (!cone) dir = Vector3.zero; // a full ring has no front or back

            if (cone) { // A cone turns the boss to face where it goes.
                x.Boss.transform.rotation = Quaternion.LookRotation(dir);
                ShowTelegraph("cone", a.range, angle, a.windUp, center, center + dir * a.range);
            } else ShowTelegraph("ring", Mathf.Min(a.range, 6f), angle, a.windUp, center, center);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            // Every wave rides the one telegraph that was shown, so the
            // waves drawn over the ground are exactly the ones that hurt.
            var hit = new List<Character>();
            var waves = new List<Coroutine>();
            for (int i = 0; i < Mathf.Max(1, a.count); i++)
            {
                ShowFx(a.launchFx, center);
                ZPackage z = new ZPackage();
                z.Write(center); z.Write(dir); z.Write(speed); z.Write(a.range); z.Write(angle);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, WaveRpc, z);
                if (!x.Boss) yield break;
                waves.Add(x.Boss.StartCoroutine(WaveSim(x, center, dir, angle, speed, hit)));
                yield return new WaitForSeconds(WaveGap);
            }
            foreach (Coroutine w in waves) yield return w;
            Report(x, "waves", hit);
        }

        private static IEnumerator WaveSim(AttackCtx x, Vector3 center, Vector3 dir,
            float angle, float speed, List<Character> hit)
        {
            AttackDef a = x.Attack;
            // Tracked per wave, not per attack, so each of the `count` waves may hit the same foe
            // once; the shared list is only for the report.
            var hitting = new HashSet<Character>();
            // The ring grows by speed per frame; a foe is hit once per wave when the front, a band
            // `radius` wide on either side of r, passes over them. At 12 m/s and 60 fps the front
            // moves 0.2 m per frame.
            for (float r = 0f; r < a.range; r += speed * Time.deltaTime)
            {
                if (!x.Boss || x.Boss.Character.IsDead()) yield break;
                foreach (Character e in Near(x, center, r + a.radius))
                {
                    // Inside r - radius the front has already passed; this keeps foes who stepped
                    // inside the ring, or stayed behind it, from being hit by a wave that is gone.
                    if (hitting.Contains(e) || Vector3.Distance(Flat(e.transform.position), Flat(center)) < r - a.radius) continue;
                    // Grounded only: whoever is off the ground has no
                    // business with a ground wave.
                    if (!e.IsOnGround()) continue;
                    if (angle < 360f && Vector3.Angle(dir, Flat(e.transform.position - center)) > angle * 0.5f) continue;
                    hitting.Add(e);
                    if (!hit.Contains(e)) hit.Add(e);
                    Hit(x, e, center, 6f);
                    ShowFx(a.hitFx, e.transform.position);
                }
                yield return null;
            }
        }

        // Dash along the ground in a straight line; whoever stands in the
        // way is hit and thrown to the side.
        private static IEnumerator Charge(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 start = Ground(x.Boss.transform.position);
            Vector3 dir = Flat(x.Target.transform.position - start);
            if (dir.sqrMagnitude < 0.01f) dir = x.Boss.transform.forward;
            dir.Normalize();
            // The dash overshoots the target by 8 m so a foe who steps back is still caught. It is
            // at least 12 m even when the range is less, because the upper bound is raised to 12
            // as well.
            float length = Mathf.Clamp(Vector3.Distance(Flat(x.Target.transform.position), Flat(start)) + 8f,
                12f, Mathf.Max(12f, a.range));
            // Ground rising more than 2.5 m above the start is a wall: the
            // dash stops a metre short of it, and the boss is stunned there
            // and open to hits.
            float run = length;
            bool blocked = false;
            // Ground is sampled every metre from 2 m out. With a wall at 7 m the run becomes 6 m;
            // a wall within reach always stops it at least 1 m before.
            for (float d = 2f; d <= length; d++)
                if (ZoneSystem.instance.GetSolidHeight(start + dir * d) > start.y + 2.5f)
                { run = Mathf.Max(0f, d - 1f); blocked = true; break; }
            Vector3 end = Ground(start + dir * run);
            ShowTelegraph("line", a.radius, a.angle, a.windUp, start, end);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            ShowFx(a.launchFx, start);

            var hit = new List<Character>();
            bool air = BirdFlight.IsAirborne(x.Boss.Character);
            // The duration floor of 0.3 s keeps a very short or blocked run from becoming an
            // instant jump that skips everyone in between.
            yield return BossMotion.Move(x.Boss, end, Mathf.Max(0.3f, run / Speed(a, 18f)), 0f, pos =>
            {
                // Returning true stops the move once the boss is gone or dead; false keeps it
                // going.
                if (!x.Boss || x.Boss.Character.IsDead()) return true;
                foreach (Character e in Near(x, pos, a.radius + 1f))
                {
                    if (hit.Contains(e)) continue;
                    hit.Add(e);
                    Hit(x, e, pos - dir, 6f);
                    ShowFx(a.hitFx, e.transform.position);
                }
                return false;
            }, null, air);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            if (air) BirdFlight.PutDown(x.Boss.Character);
            ShowFx(null, end, 1.5f);
            Report(x, $"charge of {run:0} m", hit);
            // Dry runs skip the stun, so a demo leaves the boss free to act straight after.
            if (blocked && x.Boss && !x.Dry)
            {
                // Straight into a wall: the dash dies and the boss stays
                // there, open to hits, until it recovers.
                float stun = 3f;
                BossMotion.Hold(x.Boss.Character, stun);
                // The damage taken while stunned is scaled by the fight loop's punishTaken, or
                // 1.25 when there is no fight, group or loop.
                BossMotion.Weaken(x.Boss.Character, stun, x.Fight?.Group?.loop?.punishTaken ?? 1.25f);
                BossMotion.Play(x.Boss, "stagger", "", stun);
                Logger.LogInfo($"[Pokeheim] boss {x.Boss.Mon.Def.id} hit a wall and is stunned {stun:0} s");
                yield return new WaitForSeconds(stun);
            }
        }

        // A leap onto the spot the target stood on when the wind-up began;
        // vanishing bosses leap their own way.
        private static IEnumerator Leap(AttackCtx x)
        {
            AttackDef a = x.Attack;
            if (a.motion == "vanish") { yield return BossMotion.VanishLeap(x); yield break; }

            Vector3 spot = Ground(x.Target.transform.position);
            ShowTelegraph("ring", a.radius, a.angle, a.windUp, x.Boss.transform.position, spot);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            ShowFx(a.launchFx, x.Boss.transform.position);

            // Flight time is the distance divided by speed, held between 0.6 and 1.6 s. For a 10 m
            // leap at 20 m/s that is 0.5 s, raised to 0.6 s.
            float air = Mathf.Clamp(Vector3.Distance(Flat(x.Boss.transform.position), Flat(spot)) / Speed(a, 20f), 0.6f, 1.6f);
            yield return BossMotion.Move(x.Boss, spot, air, a.height);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            var hit = new List<Character>();
            // The landing pushes hard, 40, so foes caught under a leap are thrown clear of the
            // boss.
            Impact(x, spot, 40f, hit);
            Report(x, "leap landing", hit);
        }

        // A line from the boss towards where the target stood, held for
        // `duration` and checked every `tick`, sweeping across `angle`
        // degrees from one side to the other.
        private static IEnumerator Beam(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 origin = Ground(x.Boss.transform.position);
            Vector3 dir0 = Flat(x.Target.transform.position - origin);
            if (dir0.sqrMagnitude < 0.01f) dir0 = x.Boss.transform.forward;
            dir0.Normalize();
            float length = Mathf.Min(a.range, 60f);
            float tick = a.tick > 0f ? a.tick : 0.25f;
            // `at` runs from 0 to 1 across the duration, turning the beam from -angle/2 to
            // +angle/2 about the aim. A 70° sweep starts 35° to one side; an angle of zero holds
            // the beam still.
            Vector3 Aim(float at) => Quaternion.Euler(0f, a.angle > 0f ? Mathf.Lerp(-a.angle * 0.5f, a.angle * 0.5f, at) : 0f, 0f) * dir0;

            // The first drawing shows only the starting line of the sweep, not the whole arc.
            ShowTelegraph("line", a.radius, 0f, a.windUp, origin, origin + Aim(0f) * length);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            ShowFx(a.launchFx, x.Boss.Character.GetCenterPoint());

            var hit = new List<Character>();
            // Foes on the line are hit again every tick, not once, so the demo beam's share is
            // small.
            for (float done = 0f; done < a.duration; done += tick)
            {
                if (!x.Boss || x.Boss.Character.IsDead()) yield break;
                Vector3 dir = Aim(done / a.duration);
                // The boss is held in place and turned to face the beam.
                BossMotion.Hold(x.Boss.Character, tick + 0.2f);
                x.Boss.transform.rotation = Quaternion.LookRotation(dir);
                Vector3 end = origin + dir * length;
                ShowTelegraph("line", a.radius, 0f, tick + 0.1f, origin, end);
                foreach (Character e in Character.GetAllCharacters().Where(c => c && c != x.Boss.Character && !c.IsDead()
                    && BaseAI.IsEnemy(x.Boss.Character, c)
                    && Mathf.Abs(c.transform.position.y - origin.y) < 6f
                    && DistanceToLine(Flat(c.transform.position), Flat(origin), Flat(end)) <= a.radius).ToList())
                {
                    if (!hit.Contains(e)) hit.Add(e);
                    Hit(x, e, origin, 4f);
                    ShowFx(a.hitFx, e.transform.position);
                }
                yield return new WaitForSeconds(tick);
            }
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            Report(x, $"beam of {a.duration:0.#} s", hit);
        }

        private static float DistanceToLine(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 0.001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }

        // The slam lands on the spot the target stood on when it began;
        // Slam shows the drawing while the boss winds up.
        private static IEnumerator SlamKind(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 spot = Ground(x.Target.transform.position);
            Slam.Start(x.Boss, spot, a.radius, a.windUp, a.chargeFx, a.hitFx);
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            // Slam does the hit with the boss's move, like any move of that
            // shape; kills and side effects fall out of the same place.
            MoveDef move = MoveOf(x);
            if (move == null) yield break;
            // In a dry run Slam.Strike is told not to hurt, and only the would-be hits are logged
            // here.
            List<Character> hit = Slam.Strike(x.Boss, move, spot, a.radius, a.share, x.Dry);
            if (x.Dry) foreach (Character e in hit.Where(e => e))
                    Logger.LogInfo($"[Pokeheim] boss attack {a.id} would hit {e.GetHoverName()} (dry)");
            Report(x, "slam", hit);
        }

        // A short lunge towards the target: whoever stands in the cone of
        // `angle` degrees and `radius` metres in front is bitten. The lunge
        // goes towards where the target stood when the mouth opened.
        private static IEnumerator Bite(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 start = Ground(x.Boss.transform.position);
            Vector3 dir = Flat(x.Target.transform.position - start);
            float gap = dir.magnitude;
            if (dir.sqrMagnitude < 0.01f) dir = Flat(x.Boss.transform.forward);
            dir.Normalize();
            ShowTelegraph("cone", a.radius, a.angle, a.windUp, start, start + dir * a.radius);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            ShowFx(a.launchFx, start);

            var hit = new List<Character>();
            // The lunge stops 1.5 m short of the target, at least 1 m and at most 3.5 m. For a
            // target 4 m away the boss moves 2.5 m.
            Vector3 end = Ground(start + dir * Mathf.Min(BiteLunge, Mathf.Max(1f, gap - 1.5f)));
            yield return BossMotion.Move(x.Boss, end, 0.25f, 0f, pos =>
            {
                if (!x.Boss || x.Boss.Character.IsDead()) return true;
                // The cone is measured from the starting spot, not from where the boss is during
                // the lunge, so it matches the drawn telegraph.
                foreach (Character e in Near(x, start, a.radius))
                {
                    if (hit.Contains(e) || Vector3.Angle(dir, Flat(e.transform.position - start)) > a.angle * 0.5f) continue;
                    hit.Add(e);
                    Hit(x, e, start, 4f);
                    ShowFx(a.hitFx, e.transform.position);
                }
                return false;
            });
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            Report(x, "bite", hit);
        }

        // Rifts torn across the ground, `count` of them: step off the lines
        // before they open, or take the hit.
        private static IEnumerator Rift(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Vector3 origin = Ground(x.Boss.transform.position);
            List<Character> players = Targets(x);
            Vector3 dir = Flat(x.Target.transform.position - origin);
            if (dir.sqrMagnitude < 0.01f) dir = Flat(x.Boss.transform.forward);
            dir.Normalize();

            // Each rift is a line through a player's spot (the ones past the
            // players scattered around them), turned 60° further to
            // alternating sides from the first.
            var mids = new List<Vector3>();
            var dirs = new List<Vector3>();
            for (int i = 0; i < Mathf.Max(1, a.count); i++)
            {
                Vector3 mid = Ground(players[i % players.Count].transform.position);
                // Only rifts past the number of players are scattered, by up to three times the
                // radius; the others pass straight through a player.
                if (i >= players.Count) mid += Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)
                        * Vector3.forward * (a.radius * 3f * (0.4f + 0.6f * UnityEngine.Random.value));
                mids.Add(Ground(mid));
                // Rotations go 0, +60, -60, +120, -120 and so on, since (i + 1) / 2 is integer
                // division. The first rift lies along the line to the target.
                dirs.Add(Quaternion.Euler(0f, i == 0 ? 0f : 60f * ((i + 1) / 2) * (i % 2 == 1 ? 1f : -1f), 0f) * dir);
            }
            for (int i = 0; i < mids.Count; i++)
                ShowTelegraph("line", a.radius, 0f, a.windUp, mids[i] - dirs[i] * a.range * 0.5f, mids[i] + dirs[i] * a.range * 0.5f);
            ShowFx(a.chargeFx, x.Boss.Character.GetCenterPoint());
            yield return new WaitForSeconds(a.windUp);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;

            var hit = new List<Character>();
            for (int i = 0; i < mids.Count; i++)
            {
                Vector3 from = mids[i] - dirs[i] * a.range * 0.5f;
                for (float d = 0f; d <= a.range; d += 5f)
                    ShowFx(a.hitFx, Ground(from + dirs[i] * d), d == 0f ? 2f : 0f);
                foreach (Character e in Character.GetAllCharacters().Where(c => c && c != x.Boss.Character && !c.IsDead()
                    && BaseAI.IsEnemy(x.Boss.Character, c)
                    && Mathf.Abs(c.transform.position.y - mids[i].y) < 6f
                    && DistanceToLine(Flat(c.transform.position), Flat(from), Flat(mids[i] + dirs[i] * a.range * 0.5f)) <= a.radius).ToList())
                {
                    // A foe is hit only by the first rift that reaches them, even where several
                    // lines cross.
                    if (hit.Contains(e)) continue;
                    hit.Add(e);
                    Hit(x, e, mids[i], 4f);
                }
            }
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            Report(x, $"{mids.Count} rifts", hit);
        }

        // ------------------------------------------------------------- test

        // Every attack kind has a demo; `ph_bossattack` has the nearest
        // Pokémon (boss fight members first) fire one kind, or all of them
        // in turn, at the player; `dry` hurts nobody.
        public static readonly string[] DemoKinds = { "projectile", "lob", "strike", "zone",
            "wave", "charge", "leap", "beam", "slam", "bite", "rift" };

        private static AttackDef Demo(string kind)
        {
            var a = new AttackDef { id = "demo_" + kind, kind = kind, share = 0.2f, windUp = 1.5f,
                recover = 0f, range = 40f };
            switch (kind)
            {
                case "projectile":
                    a.count = 5; a.angle = 40f; a.radius = 1.2f; a.speed = 22f;
                    a.telegraph = "cone"; a.projectile = "staff_iceshard_projectile";
                    a.launchFx = new[] { "fx_iceshard_launch" }; a.hitFx = new[] { "fx_iceshard_hit" };
                    break;
                case "lob":
                    a.count = 6; a.radius = 3.5f; a.windUp = 2f; a.speed = 22f; a.projectile = "Imp_fireball_projectile";
                    a.hitFx = new[] { "fx_fireball_staff_explosion" };
                    break;
                case "strike":
                    a.count = 5; a.radius = 3f; a.windUp = 1.5f;
                    a.hitFx = new[] { "fx_eikthyr_stomp", "fx_lightning" };
                    break;
                case "zone":
                    a.radius = 5f; a.duration = 6f; a.tick = 1f; a.share = 0.08f; a.status = "fire";
                    a.hitFx = new[] { "vfx_FireballHit" };
                    break;
                case "charge":
                    a.radius = 3f; a.windUp = 2f; a.speed = 18f; a.range = 30f;
                    a.motion = "crouch"; a.launchFx = new[] { "fx_eikthyr_forwardshockwave" };
                    a.hitFx = new[] { "fx_chainlightning_hit" };
                    break;
                case "leap":
                    a.radius = 6f; a.windUp = 1.5f; a.height = 8f; a.motion = "crouch";
                    a.hitFx = new[] { "fx_goblinking_groundpunch" };
                    break;
                case "beam":
                    a.radius = 1.5f; a.windUp = 1.5f; a.duration = 3f; a.tick = 0.25f;
                    a.angle = 70f; a.share = 0.06f; a.motion = "rear";
                    a.hitFx = new[] { "fx_chainlightning_hit" };
                    break;
                case "slam":
                    a.radius = 5f; a.windUp = 2.5f; a.share = 0.5f;
                    a.hitFx = new[] { "fx_goblinking_groundpunch", "vfx_RockDestroyed_large" };
                    break;
                case "bite":
                    a.radius = 6f; a.angle = 70f; a.windUp = 0.7f; a.range = 6f; a.share = 0.4f;
                    a.hitFx = new[] { "fx_chainlightning_hit" };
                    break;
                case "rift":
                    a.count = 3; a.radius = 2f; a.range = 36f; a.windUp = 2f;
                    a.hitFx = new[] { "fx_chainlightning_hit" };
                    break;
                case "wave":
                    a.count = 2; a.radius = 2.5f; a.speed = 12f; a.range = 30f; a.angle = 360f;
                    a.windUp = 1.5f;
                    a.launchFx = new[] { "fx_eikthyr_forwardshockwave" }; a.hitFx = new[] { "fx_chainlightning_hit" };
                    break;
            }
            return a;
        }

        /// <summary>
        /// Kinds with no projectile yield null.
        /// </summary>
        public static IEnumerable<string> DemoProjectiles => DemoKinds.Select(k => Demo(k).projectile);

        public static void Test(Terminal.ConsoleEventArgs args)
        {
            Player p = Player.m_localPlayer;
            if (!p || ZRoutedRpc.instance == null) return;
            string kind = args.Length > 1 ? args[1].ToLower() : "";
            bool dry = args.Length > 2 && args[2].ToLower() == "dry";
            // Any unknown kind gives an empty list and prints usage.
            string[] kinds = kind == "all" ? DemoKinds : DemoKinds.Where(k => k == kind).ToArray();
            if (kinds.Length == 0)
            {
                args.Context.AddString($"Usage: ph_bossattack {string.Join("|", DemoKinds)}|all [dry]");
                return;
            }
            // Living Pokémon within 60 m, boss fight members first, then the closest.
            PokeCreature boss = Character.GetAllCharacters()
                .Select(c => c ? c.GetComponent<PokeCreature>() : null)
                .Where(m => m && m.Mon?.Def != null && !m.Character.IsDead() && Vector3.Distance(m.transform.position, p.transform.position) < 60f)
                .OrderBy(m => (BossFight.IsMember(m.Character) ? 0f : 1000f) + Vector3.Distance(m.transform.position, p.transform.position))
                .FirstOrDefault();
            if (!boss) { args.Context.AddString("No Pokémon within 60 m to attack from: ph_spawn one (it should be 10-20 m away)."); return; }

            args.Context.AddString($"{boss.Mon.Def.name} fires {string.Join(", ", kinds)}{(dry ? " (dry: no damage)" : "")}. Watch the log for who was hit.");
            boss.StartCoroutine(TestRun(boss, p, kinds, dry));
        }

        private static IEnumerator TestRun(PokeCreature boss, Player p, string[] kinds, bool dry)
        {
            foreach (string kind in kinds)
            {
                if (!boss || !p) yield break;
                var x = new AttackCtx { Boss = boss, Attack = Demo(kind), Target = p,
                    Fight = BossFight.Of(boss.Character), Dry = dry };
                Logger.LogInfo($"[Pokeheim] ph_bossattack: {boss.Mon.Def.id} fires {kind}{(dry ? " (dry)" : "")}");
                BossMotion.Play(boss, x.Attack.motion, x.Attack.clip, x.Attack.windUp);
                // The wait for each demo attack to finish comes before the 2 s pause, so demos
                // never overlap.
                yield return BossLoop.Kinds[kind](x);
                yield return new WaitForSeconds(2f);
            }
        }
    }
}
