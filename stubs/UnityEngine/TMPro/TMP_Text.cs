// Stand-in for TMPro text (TextMesh Pro): TMP_Text/TextMeshProUGUI hold their settings and lay their text out with a plain metric (no glyph data): character and line info, preferred sizes, auto-sizing and text bounds.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    /// <summary>A font asset: a name and the material its text is drawn with.</summary>
    public partial class TMP_FontAsset : Object
    {
        public TMP_FontAsset()
        {
            material = new Material(Shader.Find("TextMeshPro/Distance Field"));
        }

        public Material material { get; set; }
    }

    /// <summary>TextMesh Pro's settings asset; the instance exists once asked for.</summary>
    public partial class TMP_Settings : Object
    {
        static TMP_Settings settings;
        bool modernHangul;

        public static TMP_Settings instance
        {
            get
            {
                // This stub makes a new settings object with default values, while TextMesh Pro
                // loads its settings asset from the project's resources.
                if (settings == null)
                    settings = new TMP_Settings { name = "TMP Settings" };
                return settings;
            }
        }

        /// <summary>Hangul breaks at spaces (between words) when true, and between any two syllables when false.</summary>
        public static bool useModernHangulLineBreakingRules
        {
            get => instance.modernHangul;
            set => instance.modernHangul = value;
        }
    }

    public partial struct TMP_CharacterInfo
    {
        public char character;
        /// <summary>Index of the character in the text as set (rich-text tags skipped).</summary>
        public int index;
        public int lineNumber;
        public bool isVisible;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public partial struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float width;
        public float lineHeight;
    }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];

        public TMP_Text textComponent;

        internal void Clear()
        {
            characterCount = 0;
            lineCount = 0;
        }
    }

    /// <summary>
    /// A text. Layout uses a plain metric in place of glyph data: a character is half the font size wide (a
    /// space a quarter, a CJK or Hangul character the full size), a line 1.2 times the size high. Lines break at
    /// '\n' and, when wrapping, before a word that would pass the width (CJK anywhere, Hangul anywhere unless the
    /// modern rules are on). Rich-text tags take no room. The layout is brought up to date by ForceMeshUpdate,
    /// by the size queries and at the end of each frame.
    /// </summary>
    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        static readonly List<TMP_Text> dirtyTexts = new List<TMP_Text>();
        static bool hooked;

        [SerializeField] protected string m_text = "";
        [SerializeField] TMP_FontAsset m_fontAsset;
        [SerializeField] Material m_sharedMaterial;
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] float m_fontSizeBase = 36f;
        [SerializeField] float m_fontSizeMin = 18f;
        [SerializeField] float m_fontSizeMax = 72f;
        [SerializeField] bool m_enableAutoSizing;
        [SerializeField] TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] bool m_isRichText = true;
        [SerializeField] FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] Vector4 m_margin;
        [SerializeField] int m_maxVisibleLines = 99999;
        [NonSerialized] TMP_TextInfo m_textInfo;
        [NonSerialized] bool dirty = true;
        [NonSerialized] Bounds m_bounds;

        public virtual string text
        {
            get => m_text;
            set
            {
                string v = value ?? "";
                if (v == m_text)
                    return;
                m_text = v;
                SetDirty();
            }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set
            {
                if (m_fontAsset == value)
                    return;
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
                SetDirty();
            }
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set => m_sharedMaterial = value;
        }

        public override Material material
        {
            get => fontSharedMaterial;
            set => fontSharedMaterial = value;
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                m_fontSize = value;
                m_fontSizeBase = value;
                SetDirty();
            }
        }

        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; SetDirty(); } }

        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; SetDirty(); } }

        public bool enableAutoSizing { get => m_enableAutoSizing; set { m_enableAutoSizing = value; SetDirty(); } }

        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; SetDirty(); } }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        /// <summary>
        /// The overflow mode is only stored. Layout here never truncates the text or adds an
        /// ellipsis, as TextMesh Pro does for those modes.
        /// </summary>
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; SetDirty(); } }

        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetDirty(); } }

        public bool richText { get => m_isRichText; set { m_isRichText = value; SetDirty(); } }

        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; SetDirty(); } }

        /// <summary>Space kept inside the rect: left, top, right, bottom.</summary>
        public Vector4 margin { get => m_margin; set { m_margin = value; SetDirty(); } }

        public int maxVisibleLines { get => m_maxVisibleLines; set { m_maxVisibleLines = value; SetDirty(); } }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null)
                {
                    m_textInfo = new TMP_TextInfo { textComponent = this };
                    Layout();
                }
                return m_textInfo;
            }
        }

        public Bounds textBounds
        {
            get
            {
                if (dirty)
                    ForceMeshUpdate();
                return m_bounds;
            }
        }

        public float preferredWidth => Preferred(m_text, WrapWidth(), -1f).x;

        public float preferredHeight => Preferred(m_text, WrapWidth(), -1f).y;

        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);

        public virtual void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            if (!ignoreActiveState && (gameObject == null || !gameObject.activeInHierarchy))
                return;
            // forceTextReparsing is ignored, because every layout in this stub parses the text
            // again anyway.
            if (m_textInfo == null)
                m_textInfo = new TMP_TextInfo { textComponent = this };
            Layout();
        }

        public Vector2 GetPreferredValues(float width, float height) => Preferred(m_text, width, height);

        public Vector2 GetPreferredValues(string text) => Preferred(text, -1f, -1f);

        public Vector2 GetPreferredValues(string text, float width, float height) => Preferred(text, width, height);

        protected void SetDirty()
        {
            dirty = true;
            lock (dirtyTexts)
            {
                if (!hooked)
                {
                    hooked = true;
                    EngineLoop.AfterFrame += UpdateDirty;
                }
                if (!dirtyTexts.Contains(this))
                    dirtyTexts.Add(this);
            }
        }

        /// <summary>Texts changed this frame are laid out at its end, as the engine does before drawing.</summary>
        static void UpdateDirty()
        {
            TMP_Text[] texts;
            lock (dirtyTexts)
            {
                texts = dirtyTexts.ToArray();
                dirtyTexts.Clear();
            }
            foreach (TMP_Text t in texts)
                if (Object.IsAlive(t) && t.dirty && t.gameObject != null && t.gameObject.activeInHierarchy)
                    t.ForceMeshUpdate();
        }

        // ---- layout ------------------------------------------------------------------

        /// <summary>The width lines wrap at: the rect's width less the margins, or none (-1) when not wrapping.</summary>
        float WrapWidth()
        {
            if (!enableWordWrapping)
                return -1f;
            return AvailableWidth();
        }

        float AvailableWidth()
        {
            RectTransform rt = rectTransform;
            float w = rt != null ? rt.rect.width : 0f;
            return Mathf.Max(0f, w - m_margin.x - m_margin.z);
        }

        float AvailableHeight()
        {
            RectTransform rt = rectTransform;
            float h = rt != null ? rt.rect.height : 0f;
            return Mathf.Max(0f, h - m_margin.y - m_margin.w);
        }

        static bool IsWide(char c)
            => (c >= 0x1100 && c <= 0x11FF) || (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF)
               || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60);

        static bool IsHangul(char c) => (c >= 0x1100 && c <= 0x11FF) || (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0x3130 && c <= 0x318F);

        float Advance(char c, float size)
        {
            if (c == ' ' || c == '\u00A0')
                return size * 0.25f;
            if (c == '\t')
                return size * 1f;
            float w = IsWide(c) ? size : size * 0.5f;
            // Of the font styles, only Bold changes the layout here. UpperCase, LowerCase and
            // SmallCaps don't change the characters as they do in TextMesh Pro.
            if ((m_fontStyle & FontStyles.Bold) != 0)
                w *= 1.05f;
            return w;
        }

        static float LineHeight(float size) => size * 1.2f;

        struct Glyph
        {
            public char Character;
            public int Index;
            public float Width;
        }

        /// <summary>The characters that take room, with their index in the source (rich-text tags left out).</summary>
        List<Glyph> Parse(string source, float size)
        {
            var glyphs = new List<Glyph>(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Any <...> span with no '<' inside it is skipped as a tag, even if it names no
                // known tag. TextMesh Pro shows an unrecognised tag as plain text.
                if (m_isRichText && c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i + 1 && source.IndexOf('<', i + 1, close - i - 1) < 0)
                    {
                        i = close;
                        continue;
                    }
                }
                if (c == '\r')
                    continue;
                glyphs.Add(new Glyph { Character = c, Index = i, Width = c == '\n' ? 0f : Advance(c, size) });
            }
            return glyphs;
        }

        bool BreaksAnywhere(char c)
        {
            if (IsHangul(c))
                return !TMP_Settings.useModernHangulLineBreakingRules;
            return IsWide(c);
        }

        /// <summary>Splits the glyphs into lines: (first, last) glyph index pairs, and the width of each line.</summary>
        List<(int first, int last, float width)> Lines(List<Glyph> glyphs, float wrapWidth)
        {
            var lines = new List<(int, int, float)>();
            int start = 0;
            float width = 0f;
            int lastBreak = -1;
            float widthAtBreak = 0f;
            for (int i = 0; i < glyphs.Count; i++)
            {
                Glyph g = glyphs[i];
                if (g.Character == '\n')
                {
                    lines.Add((start, i, width));
                    start = i + 1;
                    width = 0f;
                    lastBreak = -1;
                    continue;
                }
                bool space = char.IsWhiteSpace(g.Character);
                if (wrapWidth >= 0f && !space && width + g.Width > wrapWidth + 0.001f && i > start)
                {
                    if (lastBreak >= start && !BreaksAnywhere(g.Character))
                    {
                        lines.Add((start, lastBreak, widthAtBreak));
                        start = lastBreak + 1;
                        width = 0f;
                        for (int k = start; k < i; k++)
                            width += glyphs[k].Width;
                    }
                    else
                    {
                        lines.Add((start, i - 1, width));
                        start = i;
                        width = 0f;
                    }
                    lastBreak = -1;
                }
                if (space)
                {
                    lastBreak = i;
                    widthAtBreak = width;
                }
                width += g.Width;
            }
            if (start < glyphs.Count || lines.Count == 0 || (glyphs.Count > 0 && glyphs[glyphs.Count - 1].Character == '\n'))
                lines.Add((start, glyphs.Count - 1, width));
            return lines;
        }

        static float TrimmedWidth(List<Glyph> glyphs, int first, int last)
        {
            float w = 0f;
            int end = last;
            while (end >= first && char.IsWhiteSpace(glyphs[end].Character))
                end--;
            for (int i = first; i <= end; i++)
                w += glyphs[i].Width;
            return w;
        }

        Vector2 Measure(string source, float size, float wrapWidth, out int lineCount)
        {
            List<Glyph> glyphs = Parse(source ?? "", size);
            var lines = Lines(glyphs, wrapWidth);
            float widest = 0f;
            foreach (var line in lines)
                widest = Mathf.Max(widest, line.last >= line.first ? TrimmedWidth(glyphs, line.first, line.last) : 0f);
            lineCount = string.IsNullOrEmpty(source) ? 0 : lines.Count;
            return new Vector2(widest, lineCount * LineHeight(size));
        }

        /// <summary>Preferred size for a text: width unconstrained unless given (wrapping then holds it), plus the margins.</summary>
        Vector2 Preferred(string source, float width, float height)
        {
            float wrap = width > 0f && enableWordWrapping ? Mathf.Max(0f, width - m_margin.x - m_margin.z) : -1f;
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSizeBase;
            Vector2 measured = Measure(source, size, wrap, out _);
            return new Vector2(measured.x + m_margin.x + m_margin.z, measured.y + m_margin.y + m_margin.w);
        }

        /// <summary>Picks the font size (auto-sizing: the largest in range whose text fits the rect) and fills textInfo.</summary>
        void Layout()
        {
            dirty = false;
            float size = m_fontSizeBase;
            float wrap = WrapWidth();
            if (m_enableAutoSizing)
            {
                float availableW = AvailableWidth(), availableH = AvailableHeight();
                size = m_fontSizeMax;
                while (size > m_fontSizeMin)
                {
                    Vector2 m = Measure(m_text, size, wrap, out _);
                    if (m.x <= availableW + 0.001f && m.y <= availableH + 0.001f)
                        break;
                    size = Mathf.Max(m_fontSizeMin, size - 0.5f);
                }
            }
            m_fontSize = size;

            TMP_TextInfo info = m_textInfo ?? (m_textInfo = new TMP_TextInfo { textComponent = this });
            info.Clear();
            List<Glyph> glyphs = Parse(m_text, size);
            var lines = string.IsNullOrEmpty(m_text) ? new List<(int first, int last, float width)>() : Lines(glyphs, wrap);
            if (info.characterInfo.Length < glyphs.Count)
                info.characterInfo = new TMP_CharacterInfo[Mathf.Max(glyphs.Count, info.characterInfo.Length * 2)];
            if (info.lineInfo.Length < lines.Count)
                info.lineInfo = new TMP_LineInfo[Mathf.Max(lines.Count, info.lineInfo.Length * 2)];

            float lineHeight = LineHeight(size);
            Rect r = rectTransform != null ? rectTransform.rect : default;
            float top = r.yMax - m_margin.y;
            float left = r.xMin + m_margin.x;
            float innerWidth = Mathf.Max(0f, r.width - m_margin.x - m_margin.z);
            float horizontal = HorizontalAlignment();
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;

            for (int l = 0; l < lines.Count; l++)
            {
                var (first, last, _) = lines[l];
                float width = last >= first ? TrimmedWidth(glyphs, first, last) : 0f;
                float x = left + (innerWidth - width) * horizontal;
                // Lines always start at the top of the rect. The vertical part of the alignment
                // (Center, Bottom, Baseline and the like) is ignored here, while TextMesh Pro
                // moves the whole block.
                float y = top - (l + 1) * lineHeight;
                int visible = 0;
                for (int i = first; i <= last && i < glyphs.Count; i++)
                {
                    Glyph g = glyphs[i];
                    bool shown = !char.IsWhiteSpace(g.Character) && l < m_maxVisibleLines;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = g.Character,
                        index = g.Index,
                        lineNumber = l,
                        isVisible = shown,
                        bottomLeft = new Vector3(x, y, 0f),
                        topRight = new Vector3(x + g.Width, y + lineHeight, 0f)
                    };
                    if (shown)
                    {
                        visible++;
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x + g.Width);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y + lineHeight);
                    }
                    x += g.Width;
                }
                info.lineInfo[l] = new TMP_LineInfo
                {
                    firstCharacterIndex = first,
                    lastCharacterIndex = Mathf.Max(first, last),
                    characterCount = last >= first ? last - first + 1 : 0,
                    visibleCharacterCount = visible,
                    width = width,
                    lineHeight = lineHeight
                };
            }
            info.characterCount = glyphs.Count;
            info.lineCount = lines.Count;
            m_bounds = minX <= maxX
                ? new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f), new Vector3(maxX - minX, maxY - minY, 0f))
                : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Justified alignments (low byte 8) give 0 here, so they are laid out as left-aligned. No
        /// space is spread between words as TextMesh Pro does.
        /// </summary>
        float HorizontalAlignment()
        {
            int a = (int)m_textAlignment & 0xFF;
            if ((a & 2) != 0)
                return 0.5f;
            if ((a & 4) != 0)
                return 1f;
            return 0f;
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
