// Stand-in for UnityEngine.UI Graphic, MaskableGraphic, Image, RawImage, Shadow/Outline, RectMask2D and GraphicRaycaster (Unity UI): graphics hold what they would draw; nothing renders.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A drawable UI element: colour, material and whether it takes pointer hits.</summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public abstract partial class Graphic : UIBehaviour
    {
        static Material defaultMaterialInstance;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (defaultMaterialInstance == null)
                    defaultMaterialInstance = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return defaultMaterialInstance;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        /// <summary>The material set on the graphic, or the default UI material when none is.</summary>
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set => m_Material = value;
        }

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest canvas above the graphic (itself included).</summary>
        public Canvas canvas => gameObject != null ? gameObject.GetComponentInParent<Canvas>(true) : null;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    /// <summary>A sprite drawn simple, sliced, tiled or filled; to a layout it prefers its sprite's size.</summary>
    public partial class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] bool m_FillCenter = true;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;
        // The sprite a Selectable's sprite swap shows for its current state (null: the image's own sprite).
        [NonSerialized] internal Sprite swapSprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        /// <summary>What is drawn now: the state sprite of a sprite swap, else the sprite.</summary>
        internal Sprite activeSprite => swapSprite != null ? swapSprite : m_Sprite;

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }

        public bool fillCenter
        {
            get => m_FillCenter;
            set => m_FillCenter = value;
        }

        public float pixelsPerUnitMultiplier
        {
            get => m_PixelsPerUnitMultiplier;
            set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value);
        }

        /// <summary>Sprite pixels per canvas unit: the sprite's density over the canvas's reference density.</summary>
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePixelsPerUnit / reference;
            }
        }

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>The sprite's width in canvas units (sliced: its borders only).</summary>
        public virtual float preferredWidth
        {
            get
            {
                Sprite s = activeSprite;
                if (s == null)
                    return 0f;
                float ppu = pixelsPerUnit * m_PixelsPerUnitMultiplier;
                return (m_Type == Type.Sliced || m_Type == Type.Tiled ? s.border.x + s.border.z : s.rect.width) / ppu;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                Sprite s = activeSprite;
                if (s == null)
                    return 0f;
                float ppu = pixelsPerUnit * m_PixelsPerUnitMultiplier;
                return (m_Type == Type.Sliced || m_Type == Type.Tiled ? s.border.y + s.border.w : s.rect.height) / ppu;
            }
        }
    }

    /// <summary>A texture drawn with a uv rect.</summary>
    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set => m_Texture = value;
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set => m_UVRect = value;
        }
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
    }

    public partial class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor
        {
            get => m_EffectColor;
            set => m_EffectColor = value;
        }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set => m_EffectDistance = new Vector2(Mathf.Clamp(value.x, -600f, 600f), Mathf.Clamp(value.y, -600f, 600f));
        }
    }

    public partial class Outline : Shadow { }

    /// <summary>Clips the graphics below it to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
    }

    /// <summary>Lets the pointer hit the graphics of a canvas.</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : UIBehaviour
    {
    }
}
