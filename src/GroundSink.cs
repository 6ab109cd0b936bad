using System.Linq;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Settles the fossil on the terrain: the renderers' lowest point rests m_sink below the ground. Keeps trying
    /// each Update until the ground height is known, then turns itself off.
    /// </summary>
    public class GroundSink : MonoBehaviour
    {
        public float m_sink;
        void Update()
        {
            // The ground height can be unknown while the zone is still loading; returning here
            // retries next frame rather than moving the fossil to a wrong height.
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(transform.position, out var ground)) return;
            var rs = GetComponentsInChildren<MeshRenderer>();
            // With no mesh renderers the pivot stands in for the lowest point. Example: ground 10,
            // m_sink 0.2, low 11 moves the fossil by -1.2.
            var low = rs.Length > 0 ? rs.Min(r => r.bounds.min.y) : transform.position.y;
            transform.position += Vector3.up * (ground - m_sink - low);
            // Runs once only; a later terrain change does not move the fossil again.
            enabled = false;
        }
    }
}
