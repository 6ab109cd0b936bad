using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Carried by every planted fossil. Monuments use their own position; other sites read theirs from the ZDO's
    /// "ph_site" vector.
    /// </summary>
    public class FossilMark : MonoBehaviour
    {
        // Every live mark in the world; its Since is when it woke.
        public static readonly List<FossilMark> All = new List<FossilMark>();
        /// <summary>
        /// Set on the monument's own prefab; when false, Site comes from the ZDO instead of the
        /// transform.
        /// </summary>
        public bool m_monument;
        public float Since { get; private set; }
        private Vector3 _site;

        void Awake()
        {
            Since = Time.time;
            All.Add(this);
        }
        void OnDestroy() => All.Remove(this);

        // Monuments carry their mark on their own root, so their own position is it.
        public Vector3 Site
        {
            get
            {
                if (m_monument) return transform.position;
                // Zero doubles as "not read yet", so a stored zero site, or a view whose ZDO is
                // not ready, is looked up again on every call.
                if (_site == Vector3.zero)
                    _site = GetComponent<ZNetView>()?.GetZDO()?.GetVec3(FossilSites.SiteKey, Vector3.zero) ?? Vector3.zero;
                return _site;
            }
        }
    }
}
