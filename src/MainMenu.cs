using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    // On the title screen the menu seal is hidden and Xerneas stands in front of the menu camera instead, looping its idle clip.
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    internal static class MainMenu
    {
        /// <summary>
        /// Scaled by height: 3.5 / 4.9423 ≈ 0.708, divided by the parent's world scale so that
        /// scale is cancelled out.
        /// </summary>
        private const float XerneasHeight = 3.5f;            // its height in the menu
        private const float XerneasAhead = 23f;              // in front of the menu camera
        private const float XerneasRight = -8.5f;            // and to its left
        private const float XerneasModelHeight = 4.9423f;    // the model's own height

        private static void Postfix()
        {
            // Any error is logged and the normal title screen stays, seal and all, unless the
            // error comes after the parent has been created.
            try { SwapSeal(); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"[Pokeheim] menu Xerneas: {e.Message}"); }
        }

        private static void SwapSeal()
        {
            // If there is no seal or no xerneas model, nothing changes.
            Transform seal = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Menu_Seal");
            if (!seal || !Models.FindModel("xerneas", out GameObject prefab, out List<AnimationClip> clips)) return;
            AnimationClip idle = clips.FirstOrDefault(c => c.name.ToLowerInvariant().Contains("idle"));
            Material skin = seal.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial;     // the seal's material
            var parent = new GameObject("PH_MenuXerneas").transform;
            parent.SetParent(seal.parent, false);
            // In front of the menu camera, on the ground under that point, facing the camera and turned a little.
            Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Transform cam = all.FirstOrDefault(t => t.name == "CameraMarker_Main") ?? (Camera.main ? Camera.main.transform : null);
            Vector3 pos = seal.position;
            if (cam)
            {
                Vector3 forward = cam.forward;
                forward.y = 0f; forward.Normalize();
                // The horizontal right vector is (z, 0, -x); XerneasRight is negative, so it goes
                // left.
                Vector3 right = new Vector3(forward.z, 0f, -forward.x);
                pos = cam.position + forward * XerneasAhead + right * XerneasRight;
                // The ray is cast from 30 m above, 60 m long, so ground within 30 m either way is
                // found; without a hit, the seal's height is used.
                pos.y = Physics.Raycast(pos + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 60f) ? hit.point.y : seal.position.y;
                Vector3 toward = cam.position - pos;
                toward.y = 0f;
                // The extra -35° turns the model a little away from straight toward the camera.
                parent.rotation = Quaternion.LookRotation(toward) * Quaternion.Euler(0f, -35f, 0f);
            }
            parent.position = pos;
            parent.localScale = Vector3.one * (XerneasHeight / XerneasModelHeight) / (parent.parent ? parent.parent.lossyScale.y : 1f);
            GameObject clone = Object.Instantiate(prefab);                                              // its children move over, the clone itself goes
            // The list is copied first, since moving children changes the transform being
            // enumerated.
            foreach (Transform t in clone.transform.Cast<Transform>().ToList()) t.SetParent(parent, false);
            Object.Destroy(clone);
            List<SkinnedMeshRenderer> meshes = parent.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToList();
            foreach (SkinnedMeshRenderer r in meshes)                          // the lower LODs are switched off
            {
                string n = r.name.ToLowerInvariant();
                if (n.Contains("_lod1") || n.Contains("_lod2")) r.gameObject.SetActive(false);
            }
            Models.Retexture(meshes.Where(r => r.gameObject.activeSelf), skin);
            if (idle)
            {
                var animator = parent.gameObject.AddComponent<Animator>();
                parent.gameObject.AddComponent<MenuIdle>().Play(animator, idle);
            }
            // A failure in the effects still lets the seal be hidden and the model stay.
            try { parent.gameObject.AddComponent<MenuXerneasFx>().Setup(parent, pos, XerneasHeight, meshes.Where(r => r.gameObject.activeSelf)); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning($"[Pokeheim] menu Xerneas fx: {e}"); }
            seal.gameObject.SetActive(false);
            Jotunn.Logger.LogInfo($"[Pokeheim] menu seal replaced by Xerneas at {parent.position} ({meshes.Count} meshes, idle {(idle ? idle.name : "none")})");
        }
    }

    // Loops a clip through a playable graph it owns (not an Animator controller); destroying it stops and releases it.
    internal class MenuIdle : MonoBehaviour
    {
        private UnityEngine.Playables.PlayableGraph _graph;
        /// <summary>
        /// The graph is stored so OnDestroy can release it.
        /// </summary>
        public void Play(Animator animator, AnimationClip clip) => UnityEngine.Playables.AnimationPlayableUtilities.PlayClip(animator, clip, out _graph);
        private void OnDestroy() { if (_graph.IsValid()) _graph.Destroy(); }
    }
}
