using UnityEngine;
using UnityEngine.EventSystems;

namespace Pokeheim
{
    // Shows a target while the pointer is over this, on top of its siblings; hides it on exit or when this is disabled.
    public class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public GameObject Target;
        /// <summary>
        /// Moving the target to the last sibling draws it above the others.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { if (Target) { Target.transform.SetAsLastSibling(); Target.SetActive(true); } }
        public void OnPointerExit(PointerEventData e) { if (Target) Target.SetActive(false); }
        /// <summary>
        /// Hides the target when this is disabled, so it cannot stay open after its panel closes
        /// and no exit event arrives.
        /// </summary>
        private void OnDisable() { if (Target) Target.SetActive(false); }
    }
}
