// Stand-in for UnityEngine.UI.CanvasScaler (Unity UI): sets its root canvas's scale factor from the screen size (constant pixel size, or scaled against a reference resolution).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] float m_MatchWidthOrHeight;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        protected virtual void OnEnable() => Handle();

        /// <summary>
        /// There is no OnDisable here, so the canvas keeps its last scale factor after the scaler
        /// is disabled; Unity resets it to 1.
        /// </summary>
        protected virtual void Update() => Handle();

        /// <summary>The factor for the current screen, as the engine computes it (log-space blend for width/height matching).</summary>
        float Factor()
        {
            // ConstantPhysicalSize falls through to the fixed factor here, while Unity derives
            // that mode's factor from the screen DPI.
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize || m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f)
                return m_ScaleFactor;
            float w = Screen.width / m_ReferenceResolution.x, h = Screen.height / m_ReferenceResolution.y;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(w, h);
                default:
                    float logW = Mathf.Log(w, 2f), logH = Mathf.Log(h, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(logW, logH, m_MatchWidthOrHeight));
            }
        }

        void Handle()
        {
            if (!isActiveAndEnabled)
                return;
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas)
                return;
            float factor = Factor();
            if (canvas.scaleFactor != factor)
                canvas.scaleFactor = factor;
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
        }
    }
}
