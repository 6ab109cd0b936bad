using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// A Runemon just sent out grows from a speck to its full size; the component goes once it is
    /// there, so others can tell it is still appearing.
    /// </summary>
    public class SummonTween : MonoBehaviour
    {
        private const float Seconds = 0.5f, From = 0.05f;
        private Vector3 _full;
        private float _t;

        // Added right after the spawn, so the scale read here is the body's own.
        private void Awake()
        {
            _full = transform.localScale;
            transform.localScale = _full * From;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float k = Mathf.Clamp01(_t / Seconds);
            // Eased out: quick at first, settling into the full size.
            transform.localScale = _full * Mathf.Lerp(From, 1f, k * (2f - k));
            if (k >= 1f) Destroy(this);
        }
    }
}
