using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // One popup, found and remembered by its transform. A destroyed panel is looked up again.
    public sealed class PanelFind
    {
        private readonly string name;
        private Transform foundIn;
        private RectTransform found;

        public PanelFind(string name)
        {
            this.name = name;
        }

        public RectTransform In(InventoryGui gui)
        {
            return gui == null ? null : In(gui.m_player);
        }

        public RectTransform In(Transform parent)
        {
            if (parent == null)
                return null;
            // Unity's overloaded `!=` treats a destroyed panel as null while ReferenceEquals does
            // not, so only a destroyed panel triggers a new search. A miss is remembered too: the
            // same parent is not searched again until Made is called or the parent changes.
            if (ReferenceEquals(parent, foundIn) && (ReferenceEquals(found, null) || found != null))
                return found;

            foundIn = parent;
            // Finds only a direct child or path by this name under the parent.
            found = parent.Find(name) as RectTransform;
            return found;
        }

        // After a build, so the next In returns the new panel without a find.
        public void Made(InventoryGui gui, RectTransform panel)
        {
            Made(gui != null ? gui.m_player : null, panel);
        }

        public void Made(Transform parent, RectTransform panel)
        {
            foundIn = parent;
            found = panel;
        }
    }
}
