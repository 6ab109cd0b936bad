using UnityEngine;

namespace Pokeheim
{
    // Rides on the in-flight rune: where it was thrown from, whether it has been used, and which rune
    // it is.
    public class RuneProjectile : MonoBehaviour
    {
        /// <summary>
        /// Not serialized: each thrown instance starts unused.
        /// </summary>
        [System.NonSerialized] public bool Used;
        [System.NonSerialized] public Vector3 Origin;
        public const string Suffix = "_projectile";

        private void Start() => Origin = transform.position;
        /// <summary>
        /// Cloned prefab name minus "(Clone)" and the suffix gives the rune id.
        /// </summary>
        public RuneDef Rune => GameData.Rune(name.Replace("(Clone)", "").Trim().Replace(Suffix, ""));
    }
}
