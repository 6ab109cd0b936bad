using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// The master's camp clears its ground: every tree and rock standing inside the campsite's footprint goes.
    /// The sweep repeats a number of times, so what appears after Start is cleared as well.
    /// </summary>
    public class CampClearing : MonoBehaviour
    {
        int _checks;

        void Start()
        {
            // The camp's center is published first, so the clear-area check knows it before the sweeps run.
            var center = Center();
            FossilSites.CampCenter = center;
            Jotunn.Logger.LogInfo($"[Pokeheim] camp: keeping {FossilSites.ClearRadius:F0} m round {center:F0} clear of trees and rocks");
            // Trees and rocks may appear after Start as well, so the sweep keeps going.
            InvokeRepeating(nameof(Clear), 2f, 5f);
        }

        /// <summary>
        /// Falls back to the root when the no-build child is absent; Start and every sweep use the
        /// same center.
        /// </summary>
        Vector3 Center() => transform.Find("PH_camp_noBuild")?.position ?? transform.position;

        void Clear()
        {
            // Counted before the sweep, so the twelfth call still clears and then stops. With a 2
            // s delay and a 5 s period the last sweep runs at 57 s.
            if (++_checks >= 12) CancelInvoke(nameof(Clear));
            var r = FossilSites.ClearRadius;
            // Whole columns around the footprint, so high ground and pits are covered too.
            var clear = new HashSet<ZNetView>();
            foreach (var col in Physics.OverlapBox(Center(), new Vector3(r, 60f, r)))
            {
                var nv = col.GetComponentInParent<ZNetView>();
                // Built pieces and characters are never cleared, even inside the box.
                if (!nv || !nv.IsValid() || nv.GetComponent<Piece>() || nv.GetComponent<Character>()) continue;
                var go = nv.gameObject;
                // Only trees, logs, rocks and destructibles go; any other networked object is left
                // standing.
                if (!go.GetComponent<TreeBase>() && !go.GetComponent<TreeLog>()
                    && !go.GetComponent<MineRock>() && !go.GetComponent<MineRock5>()
                    && !go.GetComponent<Destructible>()) continue;
                clear.Add(nv);
            }
            foreach (var nv in clear)
            {
                Jotunn.Logger.LogInfo($"[Pokeheim] camp: cleared {Utils.GetPrefabName(nv.gameObject)} at {nv.transform.position:F0}");
                // Ownership is claimed first, since a networked object is destroyed through its
                // owner.
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
        }
    }
}
