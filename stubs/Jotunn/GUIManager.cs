// Stand-in for Jotunn's GUIManager (Jotunn mod library): the two custom GUI roots that mods parent their UI to.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public static partial class GUIManager
    {
        /// <summary>Root canvas drawn in front of the game's UI; null on a host with no UI (batch mode).</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>Root canvas drawn behind the game's UI; null on a host with no UI (batch mode).</summary>
        public static GameObject CustomGUIBack { get; private set; }

        internal static void Create()
        {
            if (Application.isBatchMode || CustomGUIFront != null)
                return;
            CustomGUIBack = Root("CustomGUIBack", 0);
            CustomGUIFront = Root("CustomGUIFront", 1);
        }

        internal static void Destroy()
        {
            if (CustomGUIFront != null) Object.Destroy(CustomGUIFront);
            if (CustomGUIBack != null) Object.Destroy(CustomGUIBack);
            CustomGUIFront = CustomGUIBack = null;
        }

        static GameObject Root(string name, int order)
        {
            var root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            return root;
        }
    }
}
