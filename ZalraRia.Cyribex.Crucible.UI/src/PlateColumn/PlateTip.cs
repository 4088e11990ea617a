using UnityEngine;
using UnityEngine.EventSystems;

namespace ZalraRia.Cyribex.Crucible.UI.PlateColumn
{
    /// <summary>
    /// The plate column's own hover presenter: while the pointer rests on a plate, the plate's
    /// tooltip shows as the game's text box beside it. KitControlTip removes it where it takes over.
    /// </summary>
    public sealed class PlateTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private GameObject box;

        public void OnPointerEnter(PointerEventData eventData)
        {
            Hide();
            UITooltip tip = GetComponent<UITooltip>();
            if (tip == null || string.IsNullOrEmpty(tip.m_text)) return;
            box = TipBox.Show(tip.m_tooltipPrefab, (RectTransform)transform, tip.m_topic, tip.m_text);
        }

        public void OnPointerExit(PointerEventData eventData) { Hide(); }

        private void OnDisable() { Hide(); }

        private void Hide()
        {
            if (box != null) Destroy(box);
            box = null;
        }
    }
}
