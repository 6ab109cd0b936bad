using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    // The summon stone: players offer spirits to wake the altar's group. The server
    // hands out one claim per stone so two players cannot wake it at once.
    internal class AltarPedestal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Creatures of the group alive within this many metres of the stone keep it busy.
        /// </summary>
        const float FightRadius = 60f;
        public string m_group;
        const float SummonDelay = 7f; // when the prespawn effect has no length of its own
        /// <summary>
        /// Shared by every stone on this client, so one pending summon makes all local stones
        /// report busy.
        /// </summary>
        static float _summonUntil;
        bool _alive;
        /// <summary>
        /// Starts far in the past so the first Busy read rescans at once.
        /// </summary>
        float _aliveAt = -10f;
        const string ClaimRpc = "PH_AltarClaim";
        const string ClaimReplyRpc = "PH_AltarClaimReply";
        const string ReleaseRpc = "PH_AltarRelease";
        /// <summary>
        /// Seconds the stone stays busy while the claim request is in flight.
        /// </summary>
        const float ClaimWait = 4f;
        const float MinDelay = 3f;
        const float MaxDelay = 15f;
        /// <summary>
        /// Cached after the first successful lookup in Fx; either list may be null.
        /// </summary>
        static (EffectList start, EffectList done) _fx;
        static bool _fxLooked;
        /// <summary>
        /// Keyed by ClaimKey: a second ask for the same stone before the reply overwrites the first
        /// callback.
        /// </summary>
        static readonly Dictionary<string, System.Action<bool>> _pending = new Dictionary<string, System.Action<bool>>();
        /// <summary>
        /// Server only: stone key to the time its claim lapses.
        /// </summary>
        static readonly Dictionary<string, float> _claims = new Dictionary<string, float>();
        static readonly string[] StartNames = { "vfx_prespawn", "sfx_prespawn" };
        static readonly string[] DoneNames = { "vfx_spawn", "sfx_spawn" };

        /// <summary>
        /// Falls back to the enclosing location's name when m_group matches no altar.
        /// </summary>
        AltarDef Group => Altars.Get(m_group)
            ?? Altars.FromLocationName((GetComponentInParent<Location>() ? GetComponentInParent<Location>().transform : transform.root).name);

        /// <summary>
        /// With no spirit for the tier's biome, or no tier at all, the text reads "Wild Spirits".
        /// </summary>
        static string Spirit(LegendaryTierDef t) => GameData.Items.spirits.Find((SpiritDef s) => s.biome == t?.biome)?.name ?? "Wild Spirits";

        Vector3 Center => (GetComponentInParent<Location>() ? GetComponentInParent<Location>().transform : transform.root).position;

        // A summon is pending, or the group is still alive around the stone (checked twice a second).
        bool Busy
        {
            get
            {
                // While a summon is pending the scan for live creatures is skipped entirely.
                if (Time.time < _summonUntil) return true;
                // The creature scan is throttled to once every half second and cached in _alive.
                if (Time.time - _aliveAt > 0.5f)
                {
                    _aliveAt = Time.time;
                    _alive = Legendary.Alive(Center, FightRadius).Length != 0;
                }
                return _alive;
            }
        }

        public string GetHoverText()
        {
            AltarDef g = Group;
            LegendaryTierDef t = Legendary.Tier(g?.tier);
            string state = g != null && !g.enabled ? "This stone is silent for now"
                : !Altars.Unlocked(g) ? "The stone sleeps"
                : Busy ? "The fight is under way"
                : string.Format("[<color=yellow><b>$KEY_Use</b></color>] Offer {0} {1}", t?.offering, Spirit(t));
            return Localization.instance.Localize(g?.title + "\n" + state);
        }

        public string GetHoverName() => Group?.title ?? "";

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt) return false;
            Player player = user as Player;
            if (!player || player != Player.m_localPlayer) return false;
            AltarDef g = Group;
            LegendaryTierDef t = Legendary.Tier(g?.tier);
            if (g != null && !g.enabled)
            {
                Jotunn.Logger.LogInfo("[Pokeheim] altar " + g.id + ": disabled in items.json, cannot be summoned");
                player.Message(MessageHud.MessageType.Center, "This stone is silent for now");
                return true;
            }
            // A missing tier is treated as a sleeping stone, so later code can rely on t being
            // set.
            if (t == null || !Altars.Unlocked(g))
            {
                player.Message(MessageHud.MessageType.Center, "The stone sleeps");
                return true;
            }
            if (Busy)
            {
                player.Message(MessageHud.MessageType.Center, "The fight is under way");
                return true;
            }
            ItemDrop spirit = ObjectDB.instance.GetItemPrefab(GameData.SpiritId(t.biome))?.GetComponent<ItemDrop>();
            string spiritName = spirit?.m_itemData.m_shared.m_name;
            // An unknown spirit prefab counts as none held, so the offering check fails.
            int held = spirit ? player.GetInventory().CountItems(spiritName, -1, true) : 0;
            if (held < t.offering)
            {
                player.Message(MessageHud.MessageType.Center, string.Format("You need {0} {1} ({2} held)", t.offering, Spirit(t), held));
                return true;
            }
            // Ask the server for the stone; the offering is taken only once it says yes.
            _summonUntil = Time.time + ClaimWait;
            string key = ClaimKey(Center);
            _pending[key] = (bool granted) => OnClaim(granted, g, t, spiritName);
            ZRoutedRpc.instance.InvokeRoutedRPC(ClaimRpc, key, player.GetPlayerName());
            return true;
        }

        /// <summary>
        /// Position rounded to whole metres on x and z, e.g. (102.4, 30, -57.6) gives "102,-58", so
        /// every client derives the same key for one stone.
        /// </summary>
        static string ClaimKey(Vector3 c) => string.Format("{0},{1}", Mathf.RoundToInt(c.x), Mathf.RoundToInt(c.z));

        public static void RegisterClaimRpcs()
        {
            ZRoutedRpc.instance.Register<string, string>(ClaimRpc, OnClaimAsk);
            ZRoutedRpc.instance.Register<string, bool>(ClaimReplyRpc, OnClaimReply);
            ZRoutedRpc.instance.Register<string>(ReleaseRpc, OnRelease);
        }

        static void OnClaimAsk(long sender, string key, string who)
        {
            // Only the server holds _claims; other peers ignore the ask.
            if (!ZNet.instance.IsServer()) return;
            // A claim is free when none exists or its deadline has passed, so a release that never
            // arrives only blocks the stone for MaxDelay + 5 = 20 s.
            bool granted = !_claims.TryGetValue(key, out float until) || Time.time >= until;
            if (granted) _claims[key] = Time.time + MaxDelay + 5f;
            Jotunn.Logger.LogInfo("[Pokeheim] altar claim " + (granted ? "granted" : "refused") + ": " + who + " at " + key);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClaimReplyRpc, key, granted);
        }

        static void OnClaimReply(long sender, string key, bool granted)
        {
            // Replies for a key this client never asked about, or already answered, are dropped.
            if (!_pending.TryGetValue(key, out System.Action<bool> reply)) return;
            _pending.Remove(key);
            reply(granted);
        }

        static void OnRelease(long sender, string key)
        {
            if (ZNet.instance.IsServer()) _claims.Remove(key);
        }

        void OnClaim(bool granted, AltarDef g, LegendaryTierDef t, string spiritName)
        {
            Player player = Player.m_localPlayer;
            if (!granted)
            {
                _summonUntil = 0f;
                // Compares raw references so the message goes out even when Unity reports the
                // player object destroyed.
                if (!ReferenceEquals(player, null)) player.Message(MessageHud.MessageType.Center, "The stone is already awakening");
                return;
            }
            // The player left before the reply: give the claim back without taking the offering.
            if (!player)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, ClaimKey(Center));
                return;
            }
            // The offering is removed only after the server granted the claim.
            player.GetInventory().RemoveItem(spiritName, t.offering, -1, true);
            // A random unclaimed species is picked; empty when all are claimed.
            List<string> open = g.members.Select((AltarMemberDef m) => m.species).Where((string s) => !Legendary.Claimed(s)).ToList();
            string pick = open.Count > 0 ? open[Random.Range(0, open.Count)] : "";
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: {0} offers {1} {2} on the summon stone at {3:F0}, pick {4} (random)",
                player.GetPlayerName(), t.offering, Spirit(t), Center, pick == "" ? "none (all claimed)" : pick));
            // Busy covers the longest possible wait (MaxDelay) plus 3 s margin; Wake clears it
            // when the spawn happens.
            _summonUntil = Time.time + MaxDelay + 3f;
            // Forces a fresh creature scan once the busy window ends.
            _aliveAt = -10f;
            var fx = Fx();
            List<GameObject> prespawn = new List<GameObject>();
            foreach (Vector3 p in SpawnPoints(Center, g.members.Count))
                if (fx.start != null) prespawn.AddRange(fx.start.Create(p, Quaternion.identity) ?? new GameObject[0]);
            StartCoroutine(Wake(g, t, pick, player.GetPlayerName(), fx.done, prespawn, Time.time));
            player.Message(MessageHud.MessageType.Center, "The stone awakens!");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // How long an effect plays: its longest particle system or timed destruction.
        static float EffectLength(GameObject fx)
        {
            float len = 0f;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Particle length is worst-case delay + duration + lifetime, e.g. 0.5 + 3 + 2 =
                // 5.5 s.
                len = Mathf.Max(len, main.startDelay.constantMax + main.duration + main.startLifetime.constantMax);
            }
            foreach (TimedDestruction td in fx.GetComponentsInChildren<TimedDestruction>(true)) len = Mathf.Max(len, td.m_timeout);
            return len;
        }

        // Waits for the prespawn effect to play out, then spawns the group's first members.
        IEnumerator Wake(AltarDef group, LegendaryTierDef t, string pick, string who, EffectList done, List<GameObject> prespawn, float offered)
        {
            // Waits one frame so the prespawn effects have initialised before their length is
            // measured.
            yield return null;
            float len = prespawn.Where((GameObject g) => g).Select((GameObject g) => EffectLength(g)).DefaultIfEmpty(0f).Max();
            // A measured length is kept within 3–15 s, e.g. 1.2 s becomes 3 s and 20 s becomes 15
            // s; no length falls back to 7 s.
            float wait = len > 0f ? Mathf.Clamp(len, MinDelay, MaxDelay) : SummonDelay;
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: prespawn effect {0} starts at +{1:0.00} s, lasts {2:0.0} s, bird spawns at +{3:0.0} s",
                prespawn.Count > 0 && prespawn[0] ? prespawn[0].name : "(none)", Time.time - offered, len, wait));
            // Time already spent since the offering, including the claim round trip, is
            // subtracted; never negative.
            yield return new WaitForSeconds(Mathf.Max(0f, wait - (Time.time - offered)));
            _summonUntil = 0f;
            _aliveAt = -10f;
            string[] ids = group.members.Select((AltarMemberDef m) => m.species).ToArray();
            Vector3 c = Center;
            // Same count and centre as the prespawn points, so spawns land where the effects
            // played.
            Vector3[] points = SpawnPoints(c, ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                done?.Create(points[i], Quaternion.identity);
                // members that come after another one are not spawned here
                if (GameData.Species.TryGetValue(ids[i], out SpeciesDef def) && group.members[i].after.Length == 0)
                    Legendary.Spawn(def, group, points[i] + Vector3.up * 1f, pick, who);
            }
            // Frees the server claim once the group is out; Busy then depends on live creatures.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, ClaimKey(c));
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altar: {0} awake at {1:F0}, pick {2}", group.title, c, pick));
        }

        // n points on a circle of 1.5 m around c.
        static Vector3[] SpawnPoints(Vector3 c, int n)
        {
            Vector3[] points = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Evenly spaced angles, e.g. n = 4 gives 0°, 90°, 180°, 270°.
                float a = i * Mathf.PI * 2f / n;
                points[i] = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.5f;
            }
            return points;
        }

        static EffectList Named(string[] names)
        {
            GameObject[] found = names.Select((string n) => ZNetScene.instance.GetPrefab(n)).Where((GameObject p) => p).ToArray();
            // Null when none of the names resolve, which makes Fx try the boss bowls.
            if (found.Length == 0) return null;
            return new EffectList
            {
                m_effectPrefabs = found.Select((GameObject p) => new EffectList.EffectData { m_prefab = p, m_enabled = true }).ToArray()
            };
        }

        // The summon effects: the vanilla spawn prefabs by name, else a boss altar's offering bowl
        // (the Dragon's first). Looked up until something is found.
        static (EffectList start, EffectList done) Fx()
        {
            // Once something was found the result is reused; until then every call searches again.
            if (_fxLooked) return _fx;
            EffectList start = Named(StartNames);
            if (start != null)
            {
                _fxLooked = true;
                _fx = (start, Named(DoneNames));
                Jotunn.Logger.LogInfo("[Pokeheim] altar: summon effects from prefabs " + string.Join(", ",
                    _fx.start.m_effectPrefabs.Concat(_fx.done?.m_effectPrefabs ?? new EffectList.EffectData[0])
                        .Select((EffectList.EffectData e) => e.m_prefab.name)));
                return _fx;
            }
            Jotunn.Logger.LogInfo("[Pokeheim] altar: no " + string.Join("/", StartNames) + " prefab; spawn-like prefabs: " + string.Join(", ",
                ZNetScene.instance.m_prefabs
                    .Where((GameObject p) => p && p.name.ToLower().Contains("spawn") && (p.name.StartsWith("vfx") || p.name.StartsWith("sfx") || p.name.StartsWith("fx")))
                    .Select((GameObject p) => p.name)));
            OfferingBowl any = null, dragon = null;
            foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
            {
                string prefabName = loc.m_prefabName ?? "";
                if (!prefabName.Contains("Dragon") && !prefabName.Contains("Eikthyr") && !prefabName.Contains("GDKing")
                    && !prefabName.Contains("Bonemass") && !prefabName.Contains("Goblin")) continue;
                try
                {
                    // Location prefabs are loaded on demand; a failure skips that location instead
                    // of ending the search.
                    loc.m_prefab.Load();
                    foreach (OfferingBowl bowl in loc.m_prefab.Asset ? loc.m_prefab.Asset.GetComponentsInChildren<OfferingBowl>(true) : new OfferingBowl[0])
                    {
                        if (!bowl.m_bossPrefab) continue;
                        any = any ? any : bowl;
                        if (bowl.m_bossPrefab.name == "Dragon") dragon = bowl;
                    }
                }
                catch (System.Exception ex)
                {
                    Jotunn.Logger.LogWarning("[Pokeheim] altar: could not load location '" + prefabName + "' for its summon effects (" + ex.GetType().Name + "); skipped");
                }
            }
            OfferingBowl chosen = dragon ? dragon : any;
            // Stays false when no bowl was found, so the next summon searches again.
            _fxLooked = chosen;
            if (chosen) _fx = (chosen.m_spawnBossStartEffects, chosen.m_spawnBossDoneffects);
            Jotunn.Logger.LogInfo("[Pokeheim] altar: summon effects from " + (chosen
                ? (dragon ? "the Dragon altar's bowl" : "another boss bowl (" + chosen.m_bossPrefab.name + ")")
                : "NOTHING (no vanilla bowl found)"));
            return _fx;
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class AltarRpcPatch
    {
        static void Postfix() => Altars.RegisterRpcs();
    }

    // Ashlands altar spots with lava on the platform are refused, so the world picks another.
    [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")]
    internal static class AltarLavaPatch
    {
        static bool Prefix(ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Only spots being placed for the first time are checked; already generated ones pass.
            if (generated || location == null) return true;
            AltarDef def = Altars.FromLocationName(location.m_prefabName);
            if (def == null || def.biome != "AshLands" || !Altars.OnLava(pos)) return true;
            Jotunn.Logger.LogInfo(string.Format("[Pokeheim] altars: {0} spot {1:F0} rejected, lava on the platform (another spot is picked once the world's locations are placed)",
                location.m_prefabName, pos));
            // Returning false skips the original method, so this spot is not registered.
            return false;
        }
    }
}
