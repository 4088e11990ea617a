/*
 * Show goes through Set and then opens the tooltip at once, letting it appear with only a topic.
 */
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Sets the plain topic and text as the tooltip and attaches a structured document to it when one is given.
    public static class KitStructuredTip
    {
        public static void Set(GameObject control, KitTipDocument document, string fallbackTopic, string fallbackText)
        {
            KitTooltip.Set(control, fallbackTopic, fallbackText);
            KitControlTip tip = control != null ? control.GetComponent<KitControlTip>() : null;
            // The structured parts are attached only when the control has a KitControlTip after
            // KitTooltip.Set.
            if (tip == null) return;
            tip.Structured = document;
            KitStructuredTipScroll scroll = control.GetComponent<KitStructuredTipScroll>();
            // Reuses an existing scroll component, so repeated calls do not stack copies.
            if (scroll == null) scroll = control.AddComponent<KitStructuredTipScroll>();
            scroll.Owner = tip;
            // The scroll stays disabled when no document is given.
            scroll.enabled = document != null;
        }

        public static void Show(GameObject control, KitTipDocument document, string fallbackTopic, string fallbackText)
        {
            Set(control, document, fallbackTopic, fallbackText);
            KitControlTip tip = control != null ? control.GetComponent<KitControlTip>() : null;
            // AllowTopicOnly is set before Begin, so a tip with only a topic can still show.
            if (tip != null) { tip.AllowTopicOnly = true; tip.Begin(); }
        }
    }
}
