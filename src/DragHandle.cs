using UnityEngine;
using UnityEngine.EventSystems;

namespace FarmHand
{
    // Dragging this graphic moves Target, in canvas units, so a window follows the pointer.
    internal class DragHandle : MonoBehaviour, IDragHandler
    {
        public RectTransform Target;
        public Canvas Canvas;

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) return;
            float scale = Canvas != null && Canvas.scaleFactor > 0f ? Canvas.scaleFactor : 1f;
            Target.anchoredPosition += eventData.delta / scale;
        }
    }
}
