using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    // Builds Pokemon from the model bundles in the plugin's Models/ folder.
    //
    // For each bundle, in load order, a species' model is looked up:
    //   1. in its own folder (modelsprivate/<id>/ or modelscobble/<id>/): the asset with the most
    //      skinned meshes, plus the animation clips in that folder
    //   2. as a shared model named by SpeciesDef.model, plus the clips whose names hold the id
    // Cobblemon models are scaled from their size in the game data (GameData.ModelSizes).
    static class Models
    {
        private const float LongSide = 2.5f;
        private const float MinHitRadius = 0.2f;
        private const float MaxHitRadius = 3f;
        private const float MinHitHeight = 0.4f;

        private static readonly List<AssetBundle> Bundles = new List<AssetBundle>();

        /// <summary>
        /// Bundles are kept in this order, and every lookup takes the first bundle that matches.
        /// </summary>
        public static void Load(string pluginDir)
        {
            // player's own game-folder models first: they win when two bundles carry one id
            string[] folders = { "pokeheim_private", "pokeheim_cobble", "pokeheim_models" };
            foreach (string folder in folders)
            {
                string path = Path.Combine(pluginDir, "Models", folder);
                // A missing bundle file is skipped without a log line. Only a file that fails to
                // load is reported.
                if (!File.Exists(path)) continue;
                AssetBundle bundle = null;
                try { bundle = AssetUtils.LoadAssetBundle(path); }
                catch (Exception e) { Logger.LogError("[Pokeheim] " + folder + " failed: " + e.Message); }
                if (bundle == null)
                {
                    Logger.LogError("[Pokeheim] " + folder + " could not be loaded (built with a different Unity version than the game?)");
                    continue;
                }
                Bundles.Add(bundle);
                Logger.LogInfo($"[Pokeheim] {folder}: {bundle.GetAllAssetNames().Length} assets");
            }
            if (Bundles.Count == 0)
                Logger.LogError("[Pokeheim] no model bundles: no Pokémon can be built");
        }

        // AudioClip in any model bundle, filed under a species number: modelsprivate/cries/<dex>
        public static AudioClip Cry(int dex)
        {
            foreach (AssetBundle bundle in Bundles)
            {
                // The file name must equal the plain number text, so "25" matches but "025" does
                // not. The first bundle in load order wins.
                string name = bundle.GetAllAssetNames().FirstOrDefault(n =>
                    n.Contains("/modelsprivate/cries/") && Path.GetFileNameWithoutExtension(n) == dex.ToString());
                if (name != null) return bundle.LoadAsset<AudioClip>(name);
            }
            return null;
        }

        // ---------------- animal: the rig is the body's ----------------

        // a species id -> its height in meters after sizing from the cobblemon data
        public static readonly Dictionary<string, float> SizedHeight = new Dictionary<string, float>();

        // a species id -> its measured hit radius, in the character's local units
        private static readonly Dictionary<string, float> HitRadius = new Dictionary<string, float>();

        // Find a species' model in whichever bundle holds it: per bundle, first the species'
        // own folder (pokeheim_private or pokeheim_cobble, plus its own animations),
        // then a shared model named by SpeciesDef.model (plus its animations).
        private static bool Find(SpeciesDef def, out GameObject model, out List<AnimationClip> clips, out string source)
        {
            model = null;
            clips = new List<AnimationClip>();
            source = null;
            foreach (AssetBundle bundle in Bundles)
            {
                string[] names = bundle.GetAllAssetNames();
                // The slashes around the id keep a short id from matching inside a longer one.
                List<string> dir = names.Where(n => n.Contains("/modelsprivate/" + def.id + "/") || n.Contains("/modelscobble/" + def.id + "/")).ToList();
                // the species' own folder: the object with the most skinned meshes, plus every clip
                if (dir.Count > 0)
                {
                    foreach (string path in dir)
                    foreach (UnityEngine.Object o in bundle.LoadAssetWithSubAssets(path))
                    {
                        AnimationClip c = o as AnimationClip;
                        // Clips whose names start with __preview__ are skipped.
                        if (c != null && !c.name.StartsWith("__preview__")) clips.Add(c);
                        GameObject g = o as GameObject;
                        if (g != null && (model == null || g.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length
                            > model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length))
                            model = g;
                    }
                    // A folder whose best object has no skinned mesh falls through to the shared
                    // model in the same bundle. Clips gathered so far stay in the list.
                    if (model != null && model.GetComponentInChildren<SkinnedMeshRenderer>(true))
                    { source = dir[0].Contains("/modelscobble/") ? "cobblemon" : "private"; return true; }
                }
                // a shared model named by SpeciesDef.model, with the clips whose names hold the id
                if (!string.IsNullOrEmpty(def.model) && bundle.Contains(def.model))
                {
                    model = bundle.LoadAsset<GameObject>(def.model);
                    clips.AddRange(bundle.LoadAllAssets<AnimationClip>().Where(c => c.name.ToLowerInvariant().Contains(def.id)));
                    if (model) { source = "clean"; return true; }
                }
            }
            return false;
        }

        // a species' model and clips, looked up by its id alone
        public static bool FindModel(string id, out GameObject model, out List<AnimationClip> clips)
            => Find(new SpeciesDef { id = id }, out model, out clips, out _);

        // ---------------- in-hand and on-the-ground models for held items ----------------

        // Replaces an item prefab's look with the bundled PHM_Item_<name> model and fits a box
        // collider to its bounds. Returns false if no such model is bundled.
        public static bool ItemVisual(GameObject prefab, string name, Transform parent = null)
        {
            GameObject m = ItemModel(prefab, name, parent);
            if (!m) return false;
            Transform pt = prefab.transform;
            // the old colliders were shaped for the old model
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // bounds in the prefab's frame, every mesh's scale and skew baked in
            Bounds? bounds = null;
            foreach (MeshRenderer r in m.GetComponentsInChildren<MeshRenderer>(true))
            {
                Bounds? b = MeshBounds(r);
                if (b == null) continue;
                // Built from the two transformed corners only, in the prefab's frame.
                Bounds bb = new Bounds(pt.InverseTransformPoint(b.Value.min), Vector3.zero);
                bb.Encapsulate(pt.InverseTransformPoint(b.Value.max));
                if (bounds == null) bounds = bb; else { Bounds x = bounds.Value; x.Encapsulate(bb); bounds = x; }
            }
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            // With no measurable mesh, the box keeps its default centre and size.
            if (bounds != null) { box.center = bounds.Value.center; box.size = bounds.Value.size; }
            Logger.LogInfo($"[Pokeheim] {prefab.name}: 3D model PHM_Item_{name}, box " + (bounds == null ? "none" : Vector3.Scale(bounds.Value.size, pt.lossyScale).ToString("F2")) + " m");
            return true;
        }

        // the model a bundle holds under this exact name
        public static GameObject Model(string asset)
        {
            AssetBundle bundle = Bundles.FirstOrDefault(b => b.Contains(asset));
            return bundle ? bundle.LoadAsset<GameObject>(asset) : null;
        }

        // true if a PHM_Item_<name> model is bundled
        public static bool HasItemModel(string name)
            => Bundles.Any(b => b.Contains("PHM_Item_" + name));

        public static GameObject ItemModel(GameObject prefab, string name, Transform parent = null)
        {
            string asset = "PHM_Item_" + name;
            AssetBundle bundle = Bundles.FirstOrDefault(b => b.Contains(asset));
            GameObject m = bundle ? bundle.LoadAsset<GameObject>(asset) : null;
            if (!m) return null;
            parent = parent ?? prefab.transform;
            // Taken before the vanilla renderers are hidden and the model is added, so the
            // material comes from the vanilla item.
            Material mat = prefab.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            GameObject go = UnityEngine.Object.Instantiate(m, parent, false);
            go.name = "PokeheimItemModel";
            // mesh units -> parent units, whatever the import scale: the model keeps the file's size
            go.transform.localScale /= Mathf.Max(0.001f, parent.lossyScale.x);
            if (!mat) Logger.LogInfo($"[Pokeheim] {prefab.name}: no vanilla material, {asset} keeps its bundle material");
            // the model's textures on copies of the vanilla material, lit by their emission
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mat) continue;
                Material src = r.sharedMaterial;
                Material m2 = new Material(mat) { mainTexture = MainTexture(src), color = Color.white };
                if (m2.HasProperty("_BumpMap")) m2.SetTexture("_BumpMap", null);
                if (m2.HasProperty("_EmissionColor"))
                {
                    m2.EnableKeyword("_EMISSION");
                    // Emission brighter than white, fed by the model's emission map, so item
                    // models glow.
                    m2.SetColor("_EmissionColor", Color.white * 1.5f);
                    if (m2.HasProperty("_EmissionMap")) m2.SetTexture("_EmissionMap", src ? src.GetTexture("_EmissionMap") : null);
                }
                foreach (string p in new[] { "_Hue", "_Saturation", "_Value" })
                    if (m2.HasProperty(p)) m2.SetFloat(p, 0f);
                r.sharedMaterial = m2;
            }
            return go;
        }

        // ---------------- skinned models: rig and clips from the vanilla body ----------------

        // Gives the skinned meshes copies of the vanilla material carrying their own textures,
        // and keeps them drawn.
        public static void Retexture(IEnumerable<SkinnedMeshRenderer> renderers, Material vanillaMat)
        {
            foreach (SkinnedMeshRenderer r in renderers)
            {
                if (vanillaMat)
                    r.sharedMaterials = r.sharedMaterials.Select(m =>
                    {
                        Material m2 = new Material(vanillaMat) { mainTexture = MainTexture(m), color = Color.white };
                        if (m2.HasProperty("_BumpMap")) m2.SetTexture("_BumpMap", null);
                        // A white map with black colour means no glow on the body meshes. This
                        // differs from held items.
                        if (m2.HasProperty("_EmissionMap")) m2.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                        if (m2.HasProperty("_EmissionColor")) m2.SetColor("_EmissionColor", Color.black);
                        foreach (string p in new[] { "_Hue", "_Saturation", "_Value" })
                            if (m2.HasProperty(p)) m2.SetFloat(p, 0f);
                        return m2;
                    }).ToArray();
                // the bones may move the meshes past their bounds: keep them drawn off-screen too
                r.updateWhenOffscreen = true;
                r.enabled = true;
            }
        }

        public static bool Apply(GameObject prefab, SpeciesDef def)
        {
            if (Bundles.Count == 0 || !Find(def, out GameObject meshSource, out List<AnimationClip> clips, out string source)) return false;
            Animator vanilla = prefab.GetComponentInChildren<Animator>(true);
            if (!vanilla) { Logger.LogWarning("[Pokeheim] " + def.id + ": body " + def.body + " has no animator"); return false; }
            Transform host = vanilla.transform;
            Material vanillaMat = null;
            Bounds? vanillaBounds = null;
            // one grounding box: the vanilla skinned torsos and whatever static mesh a body also carries alongside them
            foreach (Renderer r in host.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers neither count toward the box nor give the material.
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer) || !r.enabled) continue;
                // The material comes from the first enabled skinned mesh only. Static meshes only
                // add to the bounds.
                if (!vanillaMat && r is SkinnedMeshRenderer) vanillaMat = r.sharedMaterial;
                if (MeshBounds(r) is Bounds b)
                {
                    if (vanillaBounds is Bounds acc) { acc.Encapsulate(b); vanillaBounds = acc; } else vanillaBounds = b;
                }
                r.enabled = false;
            }
            // the vanilla body's solid colliders go: the capsule on the prefab is fitted to the model below
            List<Collider> vanillaCols = host.GetComponentsInChildren<Collider>(true)
                .Where(c => !c.isTrigger && c.gameObject != prefab).ToList();
            string colliderNames = string.Join(", ", vanillaCols.Select(c => c.name).Distinct());
            foreach (Collider c in vanillaCols) UnityEngine.Object.DestroyImmediate(c);
            if (vanillaCols.Count > 0) Logger.LogInfo($"[Pokeheim] {def.id}: removed {vanillaCols.Count} vanilla body collider(s): {colliderNames}");

            // a Pokemon's meshes live under the body's animator.
            GameObject go = UnityEngine.Object.Instantiate(meshSource);
            // Read before the root is destroyed, for the log line only.
            float fbxScale = go.transform.localScale.y;
            // the model's top-level children move over; its root is dropped.
            List<Transform> parts = new List<Transform>();
            foreach (Transform t in go.transform) parts.Add(t);
            foreach (Transform p in parts)
            {
                // worldPositionStays false keeps each part's local pose under the new parent.
                p.SetParent(host, false);
                p.gameObject.AddComponent<ModelPart>();
            }
            host.gameObject.AddComponent<HideVanilla>();
            UnityEngine.Object.DestroyImmediate(go);

            // IsChildOf is also true for the part itself, so meshes on a part's own object count.
            List<SkinnedMeshRenderer> ours = host.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => parts.Exists(p => r.transform.IsChildOf(p))).ToList();
            // the model's own meshes only: LOD copies and hidden parts are switched off.
            foreach (SkinnedMeshRenderer r in ours)
            {
                string n = r.name.ToLowerInvariant();
                // (_lod variants would draw beside the originals)
                // hideMeshes: parts not to be drawn, by name
                if (n.Contains("_lod1") || n.Contains("_lod2") || (def.hideMeshes ?? new[] { "tuta", "vine" }).Any(h => n.Contains(h.ToLowerInvariant())))
                    r.gameObject.SetActive(false);
            }
            // Only meshes still switched on are counted.
            ours = ours.Where(r => r.gameObject.activeSelf).ToList();
            // Only meshes named with "body" count as torsos. With none, every mesh is used for the
            // fit.
            List<SkinnedMeshRenderer> torsos = ours.Where(r => r.name.ToLowerInvariant().Contains("body")).ToList();

            // A cobblemon model without a positive height in the data falls to the next branch.
            if (source == "cobblemon" && GameData.ModelSizes.TryGetValue(def.id, out ModelSize cobble) && cobble.height > 0f)
                CobbleSize(prefab, host, def, cobble);
            else if (def.modelHeight > 0f)
            {
                // The species carries the model's measured size: scale the Unity model directly
                // instead of trying to rediscover its size.
                // A species sized by length uses modelLength instead.
                float target = DisplayHeight(def.height) * Pokeheim.SizeScale.Value * def.modelScale;
                float s = target / ((def.sizeBy == "length" && def.modelLength > 0f) ? def.modelLength : def.modelHeight);
                float parentScale = host.lossyScale.y;
                // Dividing by the host's current world scale makes the host's world scale come out
                // as s. For example, a host at 0.5 with s = 2 multiplies the prefab by 4.
                prefab.transform.localScale *= s / parentScale;
                Logger.LogInfo($"[Pokeheim] {def.id}: rip scale x{s:0.000} (body scale {parentScale:0.000} -> {host.lossyScale.y:0.000}, fbx root {fbxScale:0.###})");
                // the capsule is the Pokemon's hit and ground collider: keep it around its model
                CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
                if (cap)
                {
                    Transform pt = prefab.transform;
                    // The model's height in the prefab's local units, which the capsule fields
                    // use.
                    float meters = def.modelHeight * s / pt.lossyScale.y;
                    cap.direction = 1;
                    // The radius can only shrink, to at most 45% of the model's height, so a short
                    // model gets no wide ball.
                    cap.radius = Mathf.Min(cap.radius, meters * 0.45f);
                    // A capsule's height must cover its two end caps, so it is never less than the
                    // diameter.
                    cap.height = Mathf.Max(meters, cap.radius * 2f);
                    // Puts the capsule's bottom at the host's origin, which the model stands on.
                    cap.center = new Vector3(cap.center.x, pt.InverseTransformPoint(host.position).y + cap.height * 0.5f, cap.center.z);
                }
                // a model whose feet sit below its origin is lifted so they rest on the ground,
                // unless the species lives in the ground.
                if (def.modelFeet < 0f && !def.inGround)
                {
                    // The offset is in the model's own units, so it is multiplied by the host's
                    // world scale to get metres.
                    host.position += prefab.transform.up * (-def.modelFeet * host.lossyScale.y);
                    Logger.LogInfo($"[Pokeheim] {def.id}: model lifted {-def.modelFeet * host.lossyScale.y:0.00} m (feet were under the ground)");
                }
            }
            else
            {
                // no measured size: ratio of the model to the vanilla body
                bool doScale = vanillaBounds.HasValue && def.height > 0 && vanillaBounds.Value.size.y > 0.01f;
                // When the prefab is scaled below, the fit itself uses 1 so modelScale is not
                // applied twice. Otherwise modelScale is applied here.
                FitTo(host, parts, torsos.Count > 0 ? torsos : ours, vanillaBounds, doScale ? 1f : def.modelScale);
                CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
                if (cap && vanillaBounds.HasValue)
                {
                    Transform pt = prefab.transform;
                    // The capsule is set in local units before the prefab is scaled, so the later
                    // scale grows it along with the model.
                    float meters = vanillaBounds.Value.size.y / Mathf.Max(0.0001f, pt.lossyScale.y);
                    float bottomMeters = pt.InverseTransformPoint(vanillaBounds.Value.min).y;
                    cap.height = Mathf.Max(meters, cap.radius * 2f);
                    cap.center = new Vector3(cap.center.x, bottomMeters + cap.height * 0.5f, cap.center.z);
                }
                // Scales the whole prefab so the vanilla body height becomes the display height.
                // The model was already fitted to that body height.
                if (doScale) prefab.transform.localScale *= DisplayHeight(def.height) * Pokeheim.SizeScale.Value * def.modelScale / vanillaBounds.Value.size.y;
            }
            Retexture(ours, vanillaMat);
            // With no clips at all, the vanilla controller is left in place and PokeRig animates
            // the parts. The renamed parts carry the PH_model_ prefix.
            if (clips.Count > 0)
            {
                OverrideClips(vanilla, clips, def.id);
            }
            else
            {
                foreach (Transform p in parts)
                    p.name = "PH_model_" + p.name;
                host.gameObject.AddComponent<PokeRig>();
            }
            // no vanilla ragdoll on death: drop the death effects that spawn one
            Character character = prefab.GetComponent<Character>();
            // Entries with no prefab are kept. Only prefabs carrying a Ragdoll are dropped.
            if (character) character.m_deathEffects.m_effectPrefabs = character.m_deathEffects.m_effectPrefabs
                .Where(e => !e.m_prefab || !e.m_prefab.GetComponent<Ragdoll>()).ToArray();

            Logger.LogInfo($"[Pokeheim] {def.id}: {source} model '{meshSource.name}' on body {def.body}, {ours.Count} meshes, "
                + (clips.Count > 0 ? $"{clips.Count} clips" : "procedural animation"));
            return true;
        }

        // a cobblemon species, scaled from its size in the game data.
        private static void CobbleSize(GameObject prefab, Transform host, SpeciesDef def, ModelSize size)
        {
            // Unlike the modelHeight path, def.modelScale is not applied here.
            float target = DisplayHeight(def.height) * Pokeheim.SizeScale.Value;
            float extent = Mathf.Max(size.width, size.length);
            float s = target / ((size.by == "length" && size.length > 0f) ? size.length : size.height);
            // Example: target 1.5 m, extent 2, height 0.5 gives s = 3. The body would then be 6 m
            // long, more than 2.5 * 1.5 = 3.75, so s drops to 3.75 / 2 = 1.875.
            if (extent * s > LongSide * target) s = LongSide * target / extent; // no body longer than LongSide times its target height
            float parentScale = host.lossyScale.y;
            prefab.transform.localScale *= s / parentScale;
            float meters = size.height * s;
            // the hit capsule: the target's own extent, min(width,length)/2, clamped to 0.2..3 m
            float radius = Mathf.Clamp(Mathf.Min(0.5f * Mathf.Min(size.width, size.length) * s, 0.5f * Mathf.Max(meters, MinHitHeight)), MinHitRadius, MaxHitRadius);
            // Read by other code as the species' sized height in metres.
            SizedHeight[def.id] = meters;
            CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
            if (cap)
            {
                Transform pt = prefab.transform;
                // The Y scale stands in for all axes: a non-uniform scale would make the radius
                // off by that ratio.
                float worldScale = Mathf.Max(0.0001f, pt.lossyScale.y);
                cap.direction = 1;
                cap.radius = radius / worldScale;
                // Height at least the model's height, at least 0.4 m, and at least the diameter.
                // Both values are divided by the world scale because the capsule fields are in
                // local units.
                cap.height = Mathf.Max(meters, MinHitHeight, 2f * radius) / worldScale;
                cap.center = new Vector3(cap.center.x, pt.InverseTransformPoint(host.position).y + cap.height * 0.5f, cap.center.z);
            }
            Logger.LogInfo($"[Pokeheim] {def.id}: cobblemon size x{s:0.000}: {meters:0.00} m tall, {size.width * s:0.00} wide, "
                + $"{size.length * s:0.00} long; hitbox radius {radius:0.00} m; capsule axis {(cap ? cap.direction.ToString() : "none")} (0 X, 1 Y, 2 Z)");
        }

        // Pin the species' hit radius to its model: the vanilla capsule keeps its torso girth,
        // but a wing, mane or tail spans metres across it.
        public static void FitHitbox(Character c, string speciesId)
        {
            CapsuleCollider cap = c ? c.GetComponent<CapsuleCollider>() : null;
            if (!cap) return;
            Transform self = c.transform;
            float scale = Mathf.Max(0.0001f, self.lossyScale.x);
            // The radius is measured once per species and cached in the character's local units.
            // Every later character of that species reuses it without measuring.
            if (!HitRadius.TryGetValue(speciesId, out float want)) // first hit after load: measure the meshes
            {
                // the meshes' local bounds, corner by corner, in the character's own frame
                Quaternion toLocal = Quaternion.Inverse(self.rotation);
                Bounds ball = default;
                bool any = false;
                foreach (SkinnedMeshRenderer r in c.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Only the model's own enabled meshes count. Hidden vanilla meshes are left
                    // out.
                    if (!r.enabled || !r.GetComponentInParent<ModelPart>()) continue;
                    Bounds lb = r.localBounds;
                    Matrix4x4 m = (r.rootBone ? r.rootBone : r.transform).localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Each bit of i picks one face of the box on one axis: i=0 gives
                        // (-1,-1,-1), i=3 gives (1,1,-1), i=7 gives (1,1,1). (i & 2) - 1 is -1 or
                        // 1, and (i & 4) / 2 - 1 is -1 or 1, so the eight values of i cover all
                        // eight corners.
                        Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                        // Rotated into the character's frame, so the box is measured along its own
                        // width and length.
                        Vector3 v = toLocal * (m.MultiplyPoint3x4(corner) - self.position); // from the vanilla root's origin
                        if (any) ball.Encapsulate(v); else { ball = new Bounds(v, Vector3.zero); any = true; }
                    }
                }
                if (!any) return;
                // Half the narrower horizontal side, so a long tail or wide wing does not set the
                // radius.
                want = 0.5f * Mathf.Min(ball.size.x, ball.size.z) / scale;
                HitRadius[speciesId] = want;
                Logger.LogInfo($"[Pokeheim] hitbox {speciesId}: model {ball.size.x:0.00} wide, {ball.size.z:0.00} long, {ball.size.y:0.00} m tall; "
                    + $"capsule radius {cap.radius * scale:0.00} -> {Mathf.Clamp(want, MinHitRadius / scale, cap.radius) * scale:0.00} m");
            }
            // The radius only ever shrinks from the capsule's current value, and never goes below
            // 0.2 m in world terms.
            cap.radius = Mathf.Clamp(want, MinHitRadius / scale, cap.radius);
        }

        // Y extent and larger X/Z extent of the posed skinned meshes drawn on a body:
        // our meshes alone, or all of them.
        public static bool PosedSize(GameObject go, bool onlyOurs, out float height, out float length)
        {
            height = length = 0f;
            Transform t = go.transform;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            // One mesh buffer is reused for every renderer and destroyed at the end.
            Mesh buffer = new Mesh();
            Bounds? ball = null;
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!(r.enabled && r.gameObject.activeInHierarchy) || (onlyOurs && !r.GetComponentInParent<ModelPart>())) continue;
                // Baked with the renderer's scale, so vertices only need its rotation and
                // position.
                r.BakeMesh(buffer, true); // posed, in the renderer's own space
                Transform bt = r.transform;
                foreach (Vector3 posed in buffer.vertices)
                {
                    Vector3 v = inv * (bt.position + bt.rotation * posed - t.position); // from the vanilla root's origin
                    if (ball.HasValue) { var b = ball.Value; b.Encapsulate(v); ball = b; }
                    else ball = new Bounds(v, Vector3.zero);
                }
            }
            UnityEngine.Object.Destroy(buffer);
            // Returns false when no mesh qualifies, with both values left at 0.
            if (!ball.HasValue) return false;
            height = ball.Value.size.y;
            length = Mathf.Max(ball.Value.size.x, ball.Value.size.z);
            return true;
        }

        // A species' height in meters to its height in the game: small ones grow (square root,
        // at least 0.65 m), big ones shrink (a 0.7 power of the part above 1 m).
        public static float DisplayHeight(float meters)
            => meters <= 1f
                ? Mathf.Max(0.65f, Mathf.Sqrt(meters))
                : 1f + 1.2f * Mathf.Pow(meters - 1f, 0.7f);

        // A material's main texture, whichever shader property holds it.
        private static Texture MainTexture(Material m)
        {
            if (!m) return null;
            // The first of these properties holding a texture wins. mainTexture is the last
            // resort.
            foreach (string prop in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                if (m.HasProperty(prop) && m.GetTexture(prop)) return m.GetTexture(prop);
            return m.mainTexture;
        }

        // Scales the model's parts to the vanilla body's height (times extraScale) and sets
        // the lowest point of our meshes on the vanilla body's lowest point.
        private static void FitTo(Transform host, List<Transform> parts, List<SkinnedMeshRenderer> ours, Bounds? vanilla, float extraScale)
        {
            Bounds? modelBounds = OursBounds();
            if (!modelBounds.HasValue) return;
            float scale = extraScale;
            // A near-flat model (under 0.0001) is not divided by. Only extraScale applies then.
            if (vanilla.HasValue && modelBounds.Value.size.y > 0.0001f) scale *= vanilla.Value.size.y / modelBounds.Value.size.y;
            foreach (Transform p in parts) p.localScale *= scale;
            // Measured again after scaling, because the lowest point moved.
            modelBounds = OursBounds();
            if (vanilla.HasValue && modelBounds.HasValue)
            {
                // The world offset is turned into the host's space before being added to the
                // parts.
                Vector3 lift = host.InverseTransformVector(new Vector3(0f, vanilla.Value.min.y - modelBounds.Value.min.y, 0f));
                foreach (Transform p in parts) p.localPosition += lift;
            }

            // world bounds of all our meshes
            Bounds? OursBounds()
            {
                Bounds? all = null;
                foreach (SkinnedMeshRenderer r in ours)
                {
                    Bounds? b = MeshBounds(r);
                    if (!b.HasValue) continue;
                    if (all.HasValue) { Bounds x = all.Value; x.Encapsulate(b.Value); all = x; }
                    else all = b;
                }
                return all;
            }
        }

        // Bounding box of a renderer's mesh in world space, corners transformed.
        private static Bounds? MeshBounds(Renderer r)
        {
            Mesh mesh = (r is SkinnedMeshRenderer skinned) ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) return null;
            Bounds lb = mesh.bounds;
            Matrix4x4 m = r.transform.localToWorldMatrix;
            // The box starts at the transformed centre. The corners then widen it, so rotation and
            // skew are included.
            Bounds ret = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                ret.Encapsulate(m.MultiplyPoint3x4(p));
            }
            return ret;
        }

        // ---------------- animation: clips straight from the FBX take names ----------------

        private static readonly (string clip, string[] keys)[] ClipMap =
        {
            ("death", new[] { "death", "die", "dead", "down", "faint", "ragdoll" }),
            ("hit", new[] { "hit", "stagger", "hurt", "flinch", "damage" }),
            ("attack", new[] { "attack", "bite", "bash", "slam", "throw", "punch", "smash", "stomp", "buturi", "tokusyu", "atk" }),
            ("run", new[] { "run", "gallop", "sprint", "dash" }),
            ("walk", new[] { "walk", "move", "jog" }),
            ("idle", new[] { "idle", "stand", "breath", "wait" }),
        };

        // Map a clip name (e.g. "#Armature|Claw_Attack") to a vanilla clip category, or null.
        private static string Classify(string clipName)
        {
            string n = clipName.ToLowerInvariant();
            // ClipMap order decides overlaps: a name holding both "attack" and "hit" is classed as
            // death, hit or attack, whichever comes first in the table.
            foreach (var (clip, keys) in ClipMap)
                if (keys.Any(k => n.Contains(k))) return clip;
            // Names matching no key return null here.
            return null; // posing / sit / sleep etc. - not used
        }

        // Replace the vanilla animator's clips with the Pokemon's own, keeping the vanilla states
        // and their animation events: each vanilla clip gets the Pokemon's clip of its category.
        private static void OverrideClips(Animator animator, List<AnimationClip> clips, string id)
        {
            // Per category the matching clip with the shortest name wins.
            Dictionary<string, AnimationClip> pool = new Dictionary<string, AnimationClip>();
            // Clips are sorted by name length, so the shortest matching name claims a category
            // first. Names of equal length keep their list order. A clip that fits several
            // categories only counts for the first one in ClipMap.
            foreach (var clip in clips.OrderBy(c => c.name.Length))
            {
                string cat = Classify(clip.name);
                if (cat != null && !pool.ContainsKey(cat)) pool[cat] = clip;
            }
            // A Pokemon must have an idle clip: without one its first clip stands in.
            if (!pool.ContainsKey("idle"))
            {
                // Nothing to override: the vanilla animator is left as it is.
                if (clips.Count == 0) { Logger.LogWarning("[Pokeheim] " + id + ": model has no animations (it will hold its pose)"); return; }
                // The first clip in list order stands in as idle when no name looks like idle.
                pool["idle"] = clips[0];
            }
            // Without a walk clip it glides on its idle; run falls back to walk, then to idle.
            Logger.LogInfo("[Pokeheim] " + id + " clips: " + string.Join(", ", pool.Select(kv => kv.Key + "=" + kv.Value.name)) + (pool.ContainsKey("walk") ? "" : " (no walk: glides on its idle)"));

            // Wrapping the vanilla controller keeps its states and transitions. Only the clips are
            // swapped.
            AnimatorOverrideController ov = new AnimatorOverrideController(animator.runtimeAnimatorController);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            foreach (AnimationClip vanillaClip in ov.animationClips)
            {
                // A vanilla clip that matches no category is treated as idle.
                string cat = Classify(vanillaClip.name) ?? "idle";
                // Fallback order: the clip of the same category, then walk for a run state only,
                // then idle. An idle always exists at this point.
                AnimationClip chosen = pool.TryGetValue(cat, out var c) ? c
                    : (pool.TryGetValue("walk", out var w) && cat == "run") ? w
                    : pool["idle"];
                // The edits go on a copy, so the bundle's clip keeps its own events. A clip chosen
                // for several vanilla states gets a separate copy for each.
                AnimationClip copy = UnityEngine.Object.Instantiate(chosen);
                copy.name = chosen.name;
                // The vanilla clip's events (FootL/FootR, attack hits) are moved over, rescaled to
                // this clip's length: events past its end would throw at Animator build
                // ("Keyframe time must ... within [0.000000, N]") and break the animator.
                AnimationEvent[] events = vanillaClip.events;
                // Events keep their relative place in the clip. An event at 0.5 s of a 2 s vanilla
                // clip lands at 0.25 s of a 1 s Pokemon clip. A zero-length vanilla clip puts
                // every event at 0.
                foreach (AnimationEvent e in events) e.time = vanillaClip.length > 0 ? e.time / vanillaClip.length * copy.length : 0f;
                copy.events = events;
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(vanillaClip, copy));
            }
            ov.ApplyOverrides(overrides);
            animator.runtimeAnimatorController = ov;
        }

        // Console helper (animinfo): logs clip names, lengths and loop flags for a "pokemon" prefab.
        public static void Describe(GameObject prefab, Terminal context)
        {
            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            // Guards both a missing animator and an animator with no controller.
            if (!animator || !animator.runtimeAnimatorController) { context.AddString("No animator."); return; }
            context.AddString(prefab.name + ": animator on '" + animator.name + "', avatar "
                + (animator.avatar ? animator.avatar.name : "none"));
            foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips)
            {
                string fns = string.Join(", ", c.events.Select(e => $"{e.functionName}@{e.time:0.00}"));
                string line = $"  clip {c.name} {c.length:0.00}s loop={c.isLooping} -> {Classify(c.name) ?? "idle"} events [{fns}]";
                context.AddString(line);
                Logger.LogInfo("[Pokeheim] animinfo " + prefab.name + line);
            }
        }
    }
}
