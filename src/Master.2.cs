using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// The spawn Master: an NPC who greets arrivals and revives a fossil into a random Pokémon of its band, sealed in a
    /// Rune Bound Ball. Built as a trader cloned from the player prefab whose own update and talk are shut off.
    /// </summary>
    internal static class Master
    {
        public const string PrefabName = "PH_Master";
        private const float DialogHeight = 2.2f;

        public static void Register()
        {
            // The clone needs the vanilla Player prefab, so it is built only once vanilla prefabs
            // exist.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        public static bool Is(Trader t) => t && t.GetComponent<MasterNpc>();

        private static void Build()
        {
            // The handler unsubscribes itself so the Master is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            try
            {
                var go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Player");
                // These player parts would move, animate or sync the clone like a player. Removing
                // them leaves a still body for the trader.
                foreach (var t in new[] { typeof(PlayerController), typeof(Player), typeof(Talker), typeof(Skills), typeof(FootStep), typeof(ZSyncAnimation), typeof(ZSyncTransform), typeof(Rigidbody) })
                    UnityEngine.Object.DestroyImmediate(go.GetComponent(t));
                var visual = go.transform.Find("Visual");
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<CharacterAnimEvent>());
                // Layer 0 takes the clone off the player's layer.
                go.layer = 0;
                var zn = go.GetComponent<ZNetView>();
                // A persistent default object is saved with the world and keeps its placed Master.
                zn.m_persistent = true;
                zn.m_type = ZDO.ObjectType.Default;
                go.AddComponent<SnapToGround>();
                var def = GameData.Items.master;
                var trader = go.AddComponent<Trader>();
                trader.m_name = def.name;
                trader.m_standRange = 8f;
                trader.m_greetRange = 8f;
                trader.m_byeRange = 12f;
                trader.m_hideDialogDelay = 8f;
                trader.m_dialogHeight = DialogHeight;
                trader.m_randomStartTrade = def.startTrade;
                trader.m_randomBuy = def.buy;
                // The sell list is filled from the buy list.
                trader.m_randomSell = def.buy;
                trader.m_randomGiveItemNo = def.giveNo;
                go.AddComponent<MasterNpc>();
                PrefabManager.Instance.AddPrefab(go);
                Jotunn.Logger.LogInfo("[Pokeheim] built PH_Master");
            }
            catch (Exception e) { Jotunn.Logger.LogError($"[Pokeheim] The Master build failed: {e}"); }
        }

        /// <summary>A random line from a list, over his head for a short while.</summary>
        public static void Say(Component npc, List<string> lines)
        {
            // An empty or missing list, or no chat yet, says nothing. The overload that takes a
            // string alone does not check for chat.
            if (lines is not { Count: > 0 } || !Chat.instance) return;
            Say(npc, lines[UnityEngine.Random.Range(0, lines.Count)]);
        }

        public static void Say(Component npc, string text)
        {
            // The 20 and 8 are Chat.SetNpcText's cull distance and its time on screen.
            Chat.instance.SetNpcText(npc.gameObject, Vector3.up * DialogHeight, 20f, 8f, "", text, false);
        }

        /// <summary>A revival's level: the base level, plus a step for each boss key the world has.</summary>
        public static int ReviveLevel()
        {
            var def = GameData.Items.master;
            // Each boss key already set in the world adds levelPerBoss. With a base of 5, three
            // keys set and 4 per boss, the level is 17.
            return def.baseLevel + def.bossKeys.Count(k => ZoneSystem.instance.GetGlobalKey(k)) * def.levelPerBoss;
        }

        /// <summary>
        /// Only items whose drop prefab names a known fossil count, and the first of these in
        /// inventory order is used.
        /// </summary>
        public static ItemDrop.ItemData FirstFossil(Player player) =>
            player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && GameData.Fossil(i.m_dropPrefab.name) != null);

        /// <summary>Consumes the fossil and revives a random Pokémon of its band into a Rune Bound Ball.</summary>
        public static void Revive(Trader t, Player player, ItemDrop.ItemData item)
        {
            var def = GameData.Items.master;
            var fossil = item?.m_dropPrefab ? GameData.Fossil(item.m_dropPrefab.name) : null;
            // An item that is not a fossil earns the refusal line and is kept.
            if (fossil == null) { Say(t, def.giveNo); return; }
            var ids = fossil.species.Where(GameData.Species.ContainsKey).ToList();
            // When the fossil lists no species the game knows, it is kept and nothing is said.
            if (ids.Count == 0) { Jotunn.Logger.LogWarning($"[Pokeheim] fossil {fossil.id}: no known species"); return; }
            var species = GameData.Species[ids[UnityEngine.Random.Range(0, ids.Count)]];
            var mon = Mon.Roll(species, ReviveLevel());
            var band = GameData.BandFor(species);
            // The rune whose biome matches the species' band is used, else the first rune. So
            // runes must be non-empty when no biome matches.
            var rune = GameData.Items.runes.Find(r => r.biome == band.biome) ?? GameData.Items.runes[0];
            mon.rune = rune.biome;
            // The fossil is removed only after the Pokémon is rolled, so a revival stopped by the
            // checks above costs nothing.
            player.GetInventory().RemoveItem(item, 1);
            player.ShowRemovedMessage(item, 1);
            BoundRune.Give(player, rune, mon);
            Pokedex.Caught(species.id);
            Say(t, def.giveFossil);
            player.Message(MessageHud.MessageType.Center, $"{species.name} lives again!");
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil revived: {fossil.name} -> {mon.Summary()} in a Bound {rune.name} for {player.GetPlayerName()}");
        }
    }

    /// <summary>
    /// The Master at runtime: puts on his armour once his object is owned, turns his body toward a player within trade
    /// range, and speaks greeting, goodbye and idle lines from the game data.
    /// </summary>
    public class MasterNpc : MonoBehaviour
    {
        private Trader _trader;
        private Transform _body;
        private bool _greeted;
        private bool _byed;
        private bool _dressed;
        private float _nextTalk;
        private ZNetView _nview;

        private void Start()
        {
            _trader = GetComponent<Trader>();
            _body = transform.Find("Visual");
            _nview = GetComponent<ZNetView>();
            // The first idle line comes 30 s after he appears.
            _nextTalk = Time.time + 30f;
            // A failing companion spawn is logged and does not stop the Master from starting.
            try { MasterDecor.Spawn(this); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[Pokeheim] The Master's Pokémon: {e.Message}"); }
        }

        /// <summary>Padded armour, a Lox cape and a helmet.</summary>
        private void Dress()
        {
            // This is set before the VisEquipment check, so a Master without one is not tried
            // again each frame.
            _dressed = true;
            var vis = GetComponent<VisEquipment>();
            if (!vis) return;
            vis.SetModel(0);
            vis.SetChestItem("ArmorPaddedCuirass".GetStableHashCode());
            vis.SetLegItem("ArmorPaddedGreaves".GetStableHashCode());
            vis.SetShoulderItem("CapeLox".GetStableHashCode());
            vis.SetHelmetItem("HelmetPadded".GetStableHashCode());
            vis.SetHairItem("Hair3".GetStableHashCode());
            vis.SetBeardItem("Beard5".GetStableHashCode());
            vis.SetHairColor(new Vector3(0.45f, 0.42f, 0.4f));
            Jotunn.Logger.LogInfo("[Pokeheim] The Master dressed (Padded armor and helmet, Lox cape)");
        }

        private void Update()
        {
            // Put his armour on once the owner is settled.
            if (!_dressed && _nview && _nview.IsValid() && _nview.IsOwner()) Dress();
            var def = GameData.Items.master;
            var player = Player.GetClosestPlayer(transform.position, 15f);
            // With no player within 15 m, 999 stands for "far". It is past the bye range, so the
            // goodbye fires once the player leaves.
            float dist = player ? Vector3.Distance(player.transform.position, transform.position) : 999f;
            if (_body)
            {
                // He faces the player only inside the stand range. Outside it, or straight above
                // him, he turns his body back to his own rotation.
                var aim = player && dist < _trader.m_standRange ? player.transform.position - transform.position : Vector3.zero;
                aim.y = 0f;
                var look = aim.sqrMagnitude > 0.01f ? Quaternion.LookRotation(aim) : transform.rotation;
                // He turns at most 180 degrees a second.
                _body.rotation = Quaternion.RotateTowards(_body.rotation, look, 180f * Time.deltaTime);
            }
            // Greeting and goodbye take turns. The gap between 8 m and 12 m keeps a player
            // standing near the edge from setting off both over and over.
            if (!_greeted && dist < _trader.m_greetRange)
            {
                _greeted = true; _byed = false;
                Master.Say(this, def.greets);
            }
            if (_greeted && !_byed && dist > _trader.m_byeRange)
            {
                _byed = true; _greeted = false;
                Master.Say(this, def.goodbyes);
            }
            if (Time.time >= _nextTalk)
            {
                _nextTalk = Time.time + 30f;
                // The idle timer resets every 30 s even when he stays silent. He speaks only to a
                // nearby player and never while his own window is open.
                if (dist < _trader.m_greetRange && !MasterHud.IsOpen) Master.Say(this, def.randomTalk);
            }
        }
    }

    // ── the Master's Pokémon ──

    /// <summary>Drives the animator of a Pokémon standing beside the Master: its speed along its heading, always grounded.</summary>
    public class Decor : MonoBehaviour
    {
        public const float WalkSpeed = 1.5f, RunSpeed = 4f;
        public Vector3 Velocity;
        private Animator _animator;
        private void Start() => _animator = GetComponentInChildren<Animator>();

        private void Update()
        {
            if (!_animator || !_animator.runtimeAnimatorController) return;
            // Only the speed along the facing drives the walk blend. Movement sideways to the
            // facing does not.
            _animator.SetFloat(ZSyncAnimation.GetHash("forward_speed"), Vector3.Dot(Velocity, transform.forward));
            _animator.SetBool(ZSyncAnimation.GetHash("onGround"), true);
        }
    }

    /// <summary>Walks a companion in a circle around a centre at a steady speed, facing along its path.</summary>
    public class DecorCircle : MonoBehaviour
    {
        public Transform Center;
        public float Radius = 1.6f, Speed = 2.5f;
        public float Angle;
        private Decor _decor;
        private void Start() => _decor = GetComponent<Decor>();

        private void Update()
        {
            if (!Center) return;
            // Angular speed is linear speed over radius. At 2.5 and 1.6 that is about 1.56 rad/s,
            // one lap in about 4 s.
            Angle += Speed / Radius * Time.deltaTime;
            var at = Center.position + new Vector3(Mathf.Cos(Angle), 0f, Mathf.Sin(Angle)) * Radius;
            // The tangent is the derivative of the circle position, so the companion faces its
            // direction of travel, counter-clockwise seen from above.
            var tangent = new Vector3(-Mathf.Sin(Angle), 0f, Mathf.Cos(Angle));
            transform.SetPositionAndRotation(at, Quaternion.LookRotation(tangent));
            _decor.Velocity = tangent * Speed;
        }
    }

    /// <summary>Parked floating, gently bobbing around its home point.</summary>
    public class DecorHover : MonoBehaviour
    {
        public Vector3 Home;
        /// <summary>
        /// The bob is ±0.08 m at 1.5 rad/s, one cycle in about 4.2 s.
        /// </summary>
        private void Update() => transform.position = Home + Vector3.up * (Mathf.Sin(Time.time * 1.5f) * 0.08f);
    }

    /// <summary>
    /// The Master's Pokémon: copies of each species' built visual, placed beside him from the data's <c>shoulder</c> and
    /// <c>side</c> keys, with a collider so they can be petted.
    /// </summary>
    internal static class MasterDecor
    {
        public static void Spawn(MasterNpc master)
        {
            var def = GameData.Items.master;
            var body = master.transform;
            var mimikyu = Make(def.shoulder, body, Vector3.up * 1.6f, Quaternion.identity, size: 0.7f); // over his shoulder
            // The scene's barrels may load after him, so the search is retried over time. The
            // companion keeps its shoulder spot until a barrel is found.
            if (mimikyu) master.StartCoroutine(OverBarrels(body, mimikyu)); // hovers just above the barrels to his right, once the scene has them
            Make(def.side, body, new Vector3(1.8f, 0f, 0.4f), Quaternion.Euler(0f, -75f, 0f), size: 1f); // his far side, turned out
        }

        /// <summary>
        /// Looks for barrels near him (colliders and renderers named so), takes the nearest one on his right and floats
        /// the Pokémon just above it and its neighbours, bobbing (<see cref="DecorHover"/>).
        /// </summary>
        private static System.Collections.IEnumerator OverBarrels(Transform root, GameObject mon)
        {
            for (int tries = 0; tries < 10 && mon; tries++) // one look a second, ten at most
            {
                // Barrels are sought both by collider within 8 m and by mesh renderer within 8 m
                // (64 is 8 squared). One object found both ways is counted once.
                var near = Physics.OverlapSphere(root.position, 8f).Select(c => c.transform)
                    .Concat(UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(r => (r.transform.position - root.position).sqrMagnitude < 64f)
                    .Select(r => r.transform))
                    .Where(t => t.name.ToLowerInvariant().Contains("barrel")).Select(t => t.GetComponentInChildren<Renderer>()).Where(r => r)
                    .Distinct().ToList();
                // A barrel counts as on his right only when its centre lies over half a metre
                // along his right axis.
                var barrel = near.Where(r => Vector3.Dot(r.bounds.center - root.position, root.right) > 0.5f)
                    .OrderBy(r => (r.bounds.center - root.position).sqrMagnitude).FirstOrDefault();
                if (barrel) // the bounds of the barrel and any barrel within 1.5 m of it
                {
                    var box = barrel.bounds;
                    foreach (var r in near)
                        if ((r.bounds.center - barrel.bounds.center).sqrMagnitude < 2.25f) box.Encapsulate(r.bounds);
                    // Home is half a metre over the highest of the grouped barrels, centred on
                    // them.
                    var over = new Vector3(box.center.x, box.max.y + 0.5f, box.center.z);
                    mon.AddComponent<DecorHover>().Home = over;
                    Jotunn.Logger.LogInfo($"[Pokeheim] The Master's {mon.name} hovers over the barrels at {over:F1} ({near.Count} barrels near him)");
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            if (mon) Jotunn.Logger.LogWarning("[Pokeheim] no barrels on The Master's right: his hovering Pokémon stays above him");
        }

        /// <summary>Instantiates a copy of a species' built visual under <paramref name="parent"/>, wearing a
        /// <see cref="Decor"/>, with only the rig's own components and no colliders of its own. Null if the species
        /// has no built model.</summary>
        public static GameObject Make(string species, Transform parent, Vector3 localPos, Quaternion localRot, float size)
        {
            if (string.IsNullOrEmpty(species) || !GameData.Species.TryGetValue(species, out var def)) return null;
            // Only species whose prefab holds an animator with a ModelPart under it are copied.
            // Others are left out with a warning.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CreatureFactory.PrefabName(def)) : null;
            var anim = prefab ? prefab.GetComponentInChildren<Animator>(true) : null;
            if (!anim || !anim.GetComponentInChildren<ModelPart>(true))
            {
                Jotunn.Logger.LogWarning($"[Pokeheim] The Master's {species}: no built model, left out");
                return null;
            }
            var holder = new GameObject($"PH_Decor_{def.id}");
            // The holder stays inactive while it is built, so the copied components do not run
            // Awake or OnEnable before they are stripped.
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPos;
            holder.transform.localRotation = localRot;
            float p = parent.lossyScale.y > 0.0001f ? parent.lossyScale.y : 1f;
            // The parent's scale is divided out, so size sets the world scale relative to the
            // prefab. A zero or near-zero parent scale counts as 1.
            holder.transform.localScale = prefab.transform.localScale * (size / p);
            holder.AddComponent<Decor>();
            var visRoot = UnityEngine.Object.Instantiate(anim.gameObject, holder.transform, false);
            visRoot.transform.localPosition = anim.transform.localPosition;
            visRoot.transform.localRotation = anim.transform.localRotation;
            foreach (var mb in visRoot.GetComponentsInChildren<MonoBehaviour>(true)) // only the rig's parts stay
                if (mb is not PokeRig and not HideVanilla and not ModelPart) UnityEngine.Object.DestroyImmediate(mb);
            // The copy's own colliders are removed. The only collider is the petting box added
            // below.
            foreach (var c in visRoot.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            holder.SetActive(true);
            MakePetable(holder, def);
            Jotunn.Logger.LogInfo($"[Pokeheim] The Master's {species} placed");
            return holder;
        }

        /// <summary>A box collider over the skinned renderers and a <see cref="Petable"/> that borrows the pet lines and
        /// effects of an existing petable, plus the species' cry.</summary>
        private static void MakePetable(GameObject holder, SpeciesDef def)
        {
            var rr = holder.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r is SkinnedMeshRenderer).ToList();
            // With no enabled skinned renderer, nothing gets a collider or a Petable.
            if (rr.Count == 0) return;
            Bounds b = rr[0].bounds;
            foreach (var r in rr) b.Encapsulate(r.bounds);
            var t = holder.transform;
            var box = holder.AddComponent<BoxCollider>();
            box.center = t.InverseTransformPoint(b.center);
            // Renderer bounds are in world space, so the box is brought back into the holder's
            // local space by undoing its scale.
            box.size = new Vector3(b.size.x / t.lossyScale.x, b.size.y / t.lossyScale.y, b.size.z / t.lossyScale.z);
            // The nonsolid layer keeps the petting box from blocking movement.
            holder.layer = LayerMask.NameToLayer("piece_nonsolid");
            var vet = FossilSites.HalsteinPet;
            var pet = holder.AddComponent<Petable>();
            pet.m_name = def.name;
            // Without the borrowed petable, a single tame-love line is used and there are no
            // effects beyond the cry.
            pet.m_randomPetTexts = vet ? new List<string>(vet.m_randomPetTexts) : new List<string> { "$hud_tamelove" };
            // Sound-only effects from the borrowed pet are dropped, so the species' cry is the
            // only voice.
            var effects = vet ? vet.m_petEffect.m_effectPrefabs.Where(e => e.m_prefab && !Voice.SoundOnly(e.m_prefab)).ToList() : new List<EffectList.EffectData>();
            var cry = Fx.CryPrefab(def);
            if (cry) effects.Add(new EffectList.EffectData { m_prefab = cry, m_enabled = true });
            pet.m_petEffect = new EffectList { m_effectPrefabs = effects.ToArray() };
        }
    }

    // ── the Master's talk ──

    /// <summary>The trader's own update and random talk are skipped for the Master; his lines are ours.</summary>
    [HarmonyPatch(typeof(Trader), "Update")]
    internal static class MasterUpdatePatch
    {
        /// <summary>
        /// Returning false skips the trader's own Update for the Master, whose MasterNpc handles
        /// greeting and turning. Every other trader runs as usual.
        /// </summary>
        private static bool Prefix(Trader __instance) => !Master.Is(__instance);
    }

    [HarmonyPatch(typeof(Trader), "RandomTalk")]
    internal static class MasterRandomTalkPatch
    {
        private static bool Prefix(Trader __instance) => !Master.Is(__instance);
    }

    /// <summary>The Master's trader lines go over his head through <see cref="Master.Say(Component, string)"/>.</summary>
    [HarmonyPatch(typeof(Trader), "Say", new[] { typeof(string), typeof(string) })]
    internal static class MasterSayPatch
    {
        private static bool Prefix(Trader __instance, string text)
        {
            // Other traders speak as usual. The Master's lines go through Master.Say, and the
            // original Say is skipped.
            if (!Master.Is(__instance)) return true;
            Master.Say(__instance, text);
            return false;
        }
    }
}
