using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Gives a Kit control the game's native tooltip.
    /// </summary>
    public static class KitTooltip
    {
        private static GameObject fallback;

        /// <summary>
        /// Sourced templates keyed by the exact prefab the game handed us, so
        /// a replaced tooltip style earns a matching native box rather than
        /// keeping a stale copy.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<GameObject, GameObject> marked =
            new System.Collections.Generic.Dictionary<GameObject, GameObject>();

        /// <summary>
        /// Returns null, adding nothing, when the control is null or the UI is not allowed;
        /// otherwise reuses any UITooltip and KitControlTip already on the control, so repeated
        /// calls never stack components.
        /// </summary>
        public static UITooltip Attach(GameObject control)
        {
            if (control == null || !CyribexHeadless.AllowsUi)
            {
                return null;
            }

            var tooltip = control.GetComponent<UITooltip>();
            if (tooltip == null)
            {
                tooltip = control.AddComponent<UITooltip>();
            }

            // Dressing runs on every attach, so a control picks up a newer inventory banner or a
            // replaced style each time.
            Dress(tooltip);

            var behaviour = control.GetComponent<KitControlTip>();
            if (behaviour == null)
            {
                behaviour = control.AddComponent<KitControlTip>();
            }

            behaviour.Bind(tooltip);
            return tooltip;
        }

        public static void Set(GameObject control, string topic, string text)
        {
            var tip = Attach(control);
            if (tip != null)
            {
                // Null topic or text becomes an empty string before it reaches the tooltip.
                tip.Set(topic ?? "", text ?? "");
                // Plain text replaces any structured content the behaviour held, so only one kind
                // is shown.
                control.GetComponent<KitControlTip>()?.ClearStructured();
            }
        }

        [System.Obsolete("The prefab fails without a placed InventoryGui banner; use Set.", true)]
        public static void SetMenu(GameObject control, string topic, string text) => Set(control, topic, text);

        public static void Show(GameObject control, string topic, string text)
        {
            if (Attach(control) == null)
            {
                return;
            }

            // Set attaches again; the earlier Attach only guards the null and no-UI cases, so the
            // component lookup below always finds a behaviour.
            Set(control, topic, text);
            var behaviour = control.GetComponent<KitControlTip>();
            // Lets a tip with a topic and empty text still open when shown on demand.
            behaviour.AllowTopicOnly = true;
            behaviour.Begin();
        }

        public static void Hide(GameObject control)
        {
            if (control != null)
            {
                control.GetComponent<KitControlTip>()?.Hide();
            }
        }

        /// <summary>
        /// Adopts a live inventory banner when one is placed, otherwise fits a
        /// retained one.
        /// </summary>
        public static void Dress(UITooltip tip)
        {
            if (tip == null)
            {
                return;
            }

            // The order of preference is a live inventory banner, then the tooltip's own framed
            // prefab, then the craft button's, then the retained fallback; each result goes
            // through Mark.
            var ui = InventoryGui.instance;
            if (ui != null && PlateColumn.Column.DressTooltip(ui, tip))
            {
                tip.m_tooltipPrefab = Mark(tip.m_tooltipPrefab);
                return;
            }
            if (tip.m_tooltipPrefab != null && Framed(tip.m_tooltipPrefab))
            {
                tip.m_tooltipPrefab = Mark(tip.m_tooltipPrefab);
                return;
            }
            if (ui != null && ui.m_craftButton != null)
            {
                var craft = ui.m_craftButton.GetComponent<UITooltip>();
                if (craft != null && Framed(craft.m_tooltipPrefab))
                {
                    tip.m_tooltipPrefab = Mark(craft.m_tooltipPrefab);
                    return;
                }
            }
            tip.m_tooltipPrefab = Mark(Fallback());
        }


        /// <summary>
        /// Clones a source template under the holder and tags the copy with a
        /// dormant "Scroll View" child. Keeping this as a per-source marker
        /// also lets a same-name style replacement win without inheriting
        /// stale art.
        /// </summary>
        private static GameObject Mark(GameObject source)
        {
            // A source that already carries the marker child is a copy, or already counts as one,
            // and is returned as is, so copies are never copied again.
            if (source == null || source.transform.Find("Scroll View") != null)
            {
                return source;
            }
            // A cached copy that Unity destroyed compares equal to null and is rebuilt here.
            if (marked.TryGetValue(source, out var cached) && cached != null)
            {
                return cached;
            }

            EnsureHolder();
            // Parenting to the inactive holder keeps the copy hidden and alive across scene loads.
            cached = Object.Instantiate(source, holder.transform, false);
            cached.name = "Crucible_" + source.name;
            // Dormant marker: its presence is what counts.
            var marker = new GameObject("Scroll View");
            marker.SetActive(false);
            marker.transform.SetParent(cached.transform, false);
            marked[source] = cached;
            return cached;
        }

        /// <summary>
        /// Whether a template is one of the copies held here.
        /// </summary>
        internal static bool OwnsTemplate(GameObject candidate)
        {
            if (candidate == null)
            {
                return false;
            }
            foreach (var pair in marked)
            {
                // Entries whose source has been destroyed no longer count as owned, even while
                // their copy survives.
                if (pair.Key != null && pair.Value != null && ReferenceEquals(pair.Value, candidate))
                {
                    return true;
                }
            }
            return false;
        }


        // The holder outlives scenes and stays inactive, so its templates
        // never show on their own.
        private static GameObject holder;

        private static void EnsureHolder()
        {
            if (holder != null)
            {
                return;
            }

            // The holder is deactivated before any template goes under it, so no copy ever runs
            // while active.
            holder = new GameObject("Crucible_tooltip_templates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }

        private static bool Framed(GameObject source)
        {
            // A template with no children has no frame and is rejected.
            if (source == null || source.transform.childCount == 0)
            {
                return false;
            }

            // The first child is the frame; it needs both text slots and a
            // visible plate.
            var frame = source.transform.GetChild(0) as RectTransform;
            if (frame == null)
            {
                return false;
            }

            bool topicSlot = false, textSlot = false, plate = false;
            foreach (var text in frame.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (text.name == "Topic") topicSlot = true;
                if (text.name == "Text") textSlot = true;
            }
            foreach (var image in frame.GetComponentsInChildren<Image>(true))
            {
                // A plate counts only when an enabled image with a sprite is above 20% opacity, so
                // a transparent or blank image does not pass as a box.
                plate |= image.enabled && image.color.a > 0.2f && image.sprite != null;
            }
            return topicSlot && textSlot && plate;
        }

        /// <summary>
        /// Main-menu-safe box, built when no framed game template is found.
        /// </summary>
        private static GameObject MainMenuTemplate()
        {
            EnsureHolder();
            var source = new GameObject("Crucible_menu_tooltip", typeof(RectTransform), typeof(CanvasGroup));
            source.transform.SetParent(holder.transform, false);
            ((RectTransform)source.transform).sizeDelta = Vector2.zero;
            var group = source.GetComponent<CanvasGroup>();
            // The box never catches pointer events, so it cannot steal the hover that keeps it
            // open.
            group.blocksRaycasts = false;
            group.interactable = false;

            // If the panel cannot be built, the half-made root is destroyed and null is returned,
            // so Dress then assigns a null prefab.
            var frame = KitPanel.Create(source.transform, "Frame", new Vector2(400f, 0f), circle: false);
            if (frame == null)
            {
                Object.Destroy(source);
                return null;
            }
            KitForged.SidePlate(frame);
            // Anchored at the bottom left and offset by 12 units on each axis from the tooltip
            // origin.
            frame.anchorMin = frame.anchorMax = frame.pivot = Vector2.zero;
            frame.anchoredPosition = new Vector2(12f, 12f);
            var plate = KitPanel.Background(frame);
            plate.raycastTarget = false;
            // The plate stays out of the layout the text slots use.
            plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var vertical = frame.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(14, 14, 12, 12);
            vertical.spacing = 6f;
            vertical.childAlignment = TextAnchor.UpperLeft;
            vertical.childControlWidth = vertical.childControlHeight = true;
            vertical.childForceExpandWidth = true;
            vertical.childForceExpandHeight = false;
            frame.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Children named "Topic" and "Text" match the slot names Framed looks for, so this box
            // passes Framed on later calls.
            KitCanvas.Text(frame, "Topic", "", 20f, KitAppearance.Color(KitColorRole.Warning), TMPro.TextAlignmentOptions.TopLeft, true);
            KitCanvas.Text(frame, "Text", "", 18f, KitAppearance.Color(KitColorRole.Text), TMPro.TextAlignmentOptions.TopLeft, true);
            return source;
        }

        internal static void Shutdown()
        {
            // Behaviours shut down first, then the caches clear, and destroying the holder takes
            // every copy with it.
            KitControlTip.Shutdown();
            marked.Clear();
            fallback = null;
            if (holder != null)
            {
                Object.Destroy(holder);
            }
            holder = null;
        }

        /// <summary>
        /// Drops templates whose source or copy was destroyed, destroying the
        /// surviving copy, so the next Set builds them again.
        /// </summary>
        internal static void Prune()
        {
            // Iterates over a copy of the keys because entries are removed during the loop.
            foreach (var source in new System.Collections.Generic.List<GameObject>(marked.Keys))
            {
                if (source == null || marked[source] == null)
                {
                    // This branch also covers a destroyed source whose copy is still alive; that
                    // copy is destroyed so it does not linger under the holder.
                    if (marked[source] != null)
                    {
                        Object.Destroy(marked[source]);
                    }
                    marked.Remove(source);
                }
            }
            if (fallback == null)
            {
                fallback = null;
            }
        }

        private static GameObject Fallback()
        {
            // A cached fallback is reused only while it still passes Framed; otherwise the search
            // runs again.
            if (fallback != null && Framed(fallback))
            {
                return fallback;
            }

            // Any loaded tooltip with a framed prefab will do; failing that,
            // build the retained menu-safe box.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<UITooltip>())
            {
                if (candidate != null && Framed(candidate.m_tooltipPrefab))
                {
                    return fallback = candidate.m_tooltipPrefab;
                }
            }
            return fallback = MainMenuTemplate();
        }
    }
}
