using System;
using System.Collections;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Decorates the master's camp: the master's wagon creature is set before the trader wagon and harnessed to it
    /// with rope loops around its body and shafts from the wagon's pole tips, and the camp's runners circle the
    /// playground.
    /// </summary>
    public class CampDecor : MonoBehaviour
    {
        const float PoleTipZ = -6.4f, PoleMidZ = -4.6f, PoleHalfGap = 0.59f;
        const float PoleTipY = 1.5f, PoleMidY = 1.25f;
        const float RumpGap = 0.1f;

        void Start()
        {
            var m = GameData.Items.master;
            var wagon = transform.Find("PH_camp_trader_wagon");
            var bodyMesh = wagon ? wagon.GetComponentInChildren<MeshFilter>(true) : null;
            if (bodyMesh) Harness(m, bodyMesh.transform);
            else Jotunn.Logger.LogWarning("[Pokeheim] camp: no wagon mesh, no wagon Runemon");
            // The runners circle the playground.
            var pg = transform.Find("PH_camp_playground");
            if (!pg) { Jotunn.Logger.LogWarning("[Pokeheim] camp: no playground, no runners"); return; }
            // A null list means no runners, and the log then reports zero.
            var ps = m.circling ?? new string[0];
            for (int i = 0; i < ps.Length; i++)
            {
                var go = MasterDecor.Make(ps[i], pg, Vector3.zero, Quaternion.identity, 1f);
                if (!go) continue;
                var d = go.AddComponent<DecorCircle>();
                // Runners are spread evenly around the circle, e.g. four start at 0, 90, 180 and
                // 270 degrees.
                d.Center = pg; d.Radius = m.circleRadius; d.Angle = i * 2 * Mathf.PI / ps.Length;
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] camp: {ps.Length} runners circling the Fossil Map at {pg.position:F1}");
        }

        void Harness(MasterDef m, Transform wagon)
        {
            var mon = MasterDecor.Make(m.wagon, transform, Vector3.zero, Quaternion.identity, 1f);
            if (!mon) return;
            // The rotation is reset so the bounds are axis-aligned with the creature's own axes
            // before they are measured.
            mon.transform.rotation = Quaternion.identity;  // measured upright
            var b = Bounds(mon);
            var o = b.min - mon.transform.position;        // the bounds' low corner, relative to the creature
            var back = Flat(-wagon.forward).normalized;    // the wagon's back
            var look = Quaternion.LookRotation(back);
            // Centered on the pole tips, its rear RumpGap past them.
            float cx = b.center.x - mon.transform.position.x;
            // Moves the creature back from the tip by its low z plus RumpGap, in its turned frame,
            // and centers it sideways on the tip.
            var site = wagon.TransformPoint(0, 0, PoleTipZ) - look * new Vector3(cx, 0, (o.z - RumpGap));
            // The camp root's height is used, not the tip's, so the creature stands on the camp
            // floor.
            site.y = transform.position.y;
            mon.transform.SetPositionAndRotation(site, look);
            Jotunn.Logger.LogInfo($"[Pokeheim] camp: {m.wagon} harnessed at {site:F1} ({b.size.x:F1} m wide, {b.size.y:F1} m tall, {b.size.z:F1} m long)");
            // The box and low corner are measured upright, before the turn, and are therefore in
            // the creature's local frame, as Ropes expects.
            StartCoroutine(Ropes(mon, wagon, b.size, o));
        }

        IEnumerator Ropes(GameObject mon, Transform wagon, Vector3 size, Vector3 o)
        {
            // The skinned renderers are posed a few frames after spawning, so the ropes wait.
            for (int i = 0; i < 3; i++) yield return null;
            // The creature may be destroyed during the wait.
            if (!mon) yield break;
            var t = mon.transform;
            var verts = new System.Collections.Generic.List<Vector3>();
            // One mesh is reused for every bake and destroyed afterwards.
            var mesh = new Mesh();
            foreach (var r in mon.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!r.enabled) continue;
                r.BakeMesh(mesh, true);
                var w = r.transform;
                foreach (var v in mesh.vertices)  // the renderer's own space, turned into the creature's
                    verts.Add(Quaternion.Inverse(t.rotation) * (w.position + w.rotation * v - t.position));
            }
            Destroy(mesh);
            if (verts.Count == 0) yield break;
            var len = size.z; var h = size.y;
            // Loop points are never placed below this height, 30% up the body, so no rope passes
            // under the belly.
            var belly = o.y + h * 0.3f;
            var rope = RopeMaterial(wagon);
            var yard = wagon.GetComponent<Renderer>()?.sharedMaterial ?? rope;  // the wagon's own material
            var set = new GameObject("PH_camp_harness").transform;
            set.SetParent(transform, false);
            Vector3 World(Vector3 local) => t.position + t.rotation * local;
            (Vector3[] loop, Vector3 left, Vector3 right, Vector3 top) CrossSection(float at)
            {
                // at runs from 0 at the low-z end to 1 at the high-z end, e.g. 0.5 is mid-length.
                float z = o.z + len * at;
                var slab = len * 0.04f;
                var ring = verts.Where(v => Mathf.Abs(v.z - z) < slab && v.y > belly).ToList();
                // A thin slab can catch too few vertices, so it widens threefold; if that also
                // fails, a synthetic ellipse is used.
                if (ring.Count < 8) ring = verts.Where(v => Mathf.Abs(v.z - z) < slab * 3 && v.y > belly).ToList();
                if (ring.Count < 8) ring = Enumerable.Range(0, 32).Select(i => new Vector3(o.x + size.x * 0.5f + Mathf.Cos(i * Mathf.PI / 16) * size.x * 0.35f, o.y + h * 0.6f + Mathf.Sin(i * Mathf.PI / 16) * h * 0.35f, z)).ToList();
                // The farthest vertex in each of 32 facets around the middle; empty facets take their neighbours',
                // and each is then smoothed to the median of three.
                var mid = new Vector2((ring.Min(v => v.x) + ring.Max(v => v.x)) / 2, (ring.Min(v => v.y) + ring.Max(v => v.y)) / 2);
                var far = new float[32]; // the farthest vertex around each facet
                foreach (var v in ring)
                {
                    var off = new Vector2(v.x, v.y) - mid;
                    // Adding 32 before the modulo keeps negative angles positive, e.g. -pi/2 gives
                    // facet 24.
                    var f = Mathf.RoundToInt(Mathf.Atan2(off.y, off.x) / (2 * Mathf.PI) * 32 + 32) % 32;
                    far[f] = Mathf.Max(far[f], off.magnitude);
                }
                // A single pass: a gap wider than two facets can still leave zeros here.
                for (int i = 0; i < 32; i++) if (far[i] == 0) far[i] = Mathf.Max(far[(i + 32 - 1) % 32], far[(i + 1) % 32]);
                // The median of three drops single spikes, such as a stray horn or tail vertex.
                var smoothed = far.Select((_, i) => new[] { far[(i + 32 - 1) % 32], far[i], far[(i + 1) % 32] }.OrderBy(x => x).ElementAt(1)).ToArray();
                var pts = new Vector3[32];
                for (int i = 0; i < 32; i++)
                {
                    float a = i * 2 * Mathf.PI / 32;
                    // The 0.03 m lifts the rope slightly off the skin.
                    var p = mid + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (smoothed[i] + 0.03f);
                    // Kept above the belly.
                    pts[i] = World(new Vector3(p.x, Mathf.Max(p.y, belly), z));
                }
                // Facet 16 faces -x, 0 faces +x and 8 faces +y; the tuple names left, right and
                // top keep this order.
                return (pts, pts[16], pts[0], pts[8]);
            }
            var rump = CrossSection(0.74f);  // the strap across the quarters
            var barrel = CrossSection(0.55f);// the rope around the barrel
            var head = CrossSection(0.2f);   // the breast harness
            foreach (var sl in new[] { rump, barrel, head })
                Rope(set, rope, sl.loop, true);
            Rope(set, rope, new[] { rump.top, barrel.top, head.top }, false);  // the three tops along the back
            // Only the first half of the ring, facets 0 to 16, which runs over the top.
            for (int i = 0; i < rump.loop.Length / 2; i++) Beam(set, yard, rump.loop[i], rump.loop[i + 1], 0.08f); // a wooden rump strap
            // Two shafts, each from its pole tip along the creature's left or right side, whichever the tip is on.
            foreach (float s in new[] { -1f, 1f })
            {
                var tip = wagon.TransformPoint(s * PoleHalfGap, PoleTipY, PoleTipZ);
                var mid = wagon.TransformPoint(s * PoleHalfGap, PoleMidY, PoleMidZ);
                // The side is picked from where the tip lies, so shafts never cross the body
                // whatever way the wagon faces.
                bool right = Vector3.Dot(tip - t.position, t.right) > 0;
                Vector3 Side((Vector3[] loop, Vector3 left, Vector3 right, Vector3 top) sl) => right ? sl.right : sl.left;
                Beam(set, yard, tip, Side(head), 0.06f);
                Beam(set, yard, Side(head), Side(barrel), 0.06f);
                Beam(set, yard, Side(barrel), Side(rump), 0.06f);
                // A coil of rope around the pole tip.
                var back = (tip - mid).normalized;
                // Perpendicular to the pole and the creature's right, so the coil stays round
                // about the pole axis.
                var sideN = Vector3.Cross(back, t.right).normalized;
                var up = Vector3.Cross(sideN, back);
                var ring = new Vector3[16];
                for (int i = 0; i < ring.Length; i++)
                {
                    float a = i * Mathf.PI * 6 / ring.Length;     // three turns around the pole
                    // Each turn steps back along the pole, so the coil spirals over 0.25 m instead
                    // of overlapping itself.
                    ring[i] = tip - back * (RumpGap + 0.25f * i / ring.Length) + (sideN * Mathf.Cos(a) + up * Mathf.Sin(a)) * 0.07f;
                }
                Rope(set, rope, ring, false);
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] camp: harness ropes from {verts.Count} vertices (x {verts.Min(v => v.x):F1}..{verts.Max(v => v.x):F1}, y {verts.Min(v => v.y):F1}..{verts.Max(v => v.y):F1}, z {verts.Min(v => v.z):F1}..{verts.Max(v => v.z):F1}; box from {o:F1} size {size:F1})");
        }

        static Bounds Bounds(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r is SkinnedMeshRenderer).ToList();
            // A unit box at the pivot stands in when there is no enabled skinned renderer.
            if (rs.Count == 0) return new Bounds(go.transform.position, Vector3.one);
            var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        // The wagon's own material, tinted, so the harness reads as part of it.
        static Material RopeMaterial(Transform wagon)
        {
            var wagonMat = wagon.GetComponent<Renderer>()?.sharedMaterial;
            // A copy, so the tint does not change the wagon's shared material.
            var m = wagonMat ? new Material(wagonMat) : new Material(Shader.Find("Sprites/Default"));
            m.color = new Color(0.62f, 0.5f, 0.34f);
            return m;
        }

        static void Rope(Transform parent, Material mat, Vector3[] pts, bool loop)
        {
            var l = new GameObject("rope").AddComponent<LineRenderer>();
            l.transform.SetParent(parent, false);
            l.sharedMaterial = mat;
            l.useWorldSpace = true;
            l.loop = loop; l.widthMultiplier = 0.05f;
            l.numCornerVertices = 2; l.numCapVertices = 2;
            l.textureMode = LineTextureMode.Tile;
            l.generateLightingData = true;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.positionCount = pts.Length;
            l.SetPositions(pts);
        }

        static void Beam(Transform parent, Material mat, Vector3 a, Vector3 b, float radius)
        {
            var shaft = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // DestroyImmediate, so the collider is gone before any physics step; the shafts must
            // not block anything.
            UnityEngine.Object.DestroyImmediate(shaft.GetComponent<Collider>());
            shaft.name = "beam";
            shaft.transform.SetParent(parent, false);
            shaft.transform.SetPositionAndRotation((a + b) / 2, Quaternion.FromToRotation(Vector3.up, b - a));
            // Only x is read, so this assumes a uniform parent scale.
            float sx = 1f / Mathf.Max(0.001f, parent.lossyScale.x);  // the parent's scale, divided back out
            // The cylinder primitive is 2 units tall, so y is half the length; the extra radius
            // lets joined beams overlap.
            shaft.transform.localScale = new Vector3(radius * 2, (Vector3.Distance(a, b) + radius) / 2, radius * 2) * sx;
            shaft.GetComponent<MeshRenderer>().sharedMaterial = mat;
        }

        static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);
    }
}
