// Stand-in for the UnityEngine.UI graphics (Graphic, Image, RawImage, Text) and layout components:
// they keep the values the code and the prefabs set (Unity's serialized m_ names); nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;
        static Material defaultMaterial;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        // As in Unity, the default UI material when none is set.
        public virtual Material material { get { return m_Material != null ? m_Material : defaultMaterial ??= new Material(); } set { m_Material = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
        public bool fillClockwise { get { return m_FillClockwise; } set { m_FillClockwise = value; } }
        public int fillOrigin { get { return m_FillOrigin; } set { m_FillOrigin = value; } }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private bool m_RichText = true;
        private TextGenerator generator;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; } }
        public int resizeTextMinSize { get { return m_MinSize; } set { m_MinSize = value; } }
        public int resizeTextMaxSize { get { return m_MaxSize; } set { m_MaxSize = value; } }
        public bool supportRichText { get { return m_RichText; } set { m_RichText = value; } }

        // No text is laid out: the best-fit size is the font size.
        public TextGenerator cachedTextGenerator
        {
            get
            {
                generator ??= new TextGenerator();
                generator.fontSizeUsedForBestFit = m_FontSize;
                return generator;
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private float m_VerticalNormalizedPosition = 1f;

        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public float scrollSensitivity { get { return m_ScrollSensitivity; } set { m_ScrollSensitivity = value; } }
        public float verticalNormalizedPosition
        {
            get { return m_VerticalNormalizedPosition; }
            // Stored and clamped to 0..1 in this stub, unlike Unity, which derives the value from
            // the content's place in the viewport and moves the content when it is set.
            set { m_VerticalNormalizedPosition = Mathf.Clamp01(value); }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;

        public float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; } }
        public float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
    }

    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] private float m_MatchWidthOrHeight;

        /// <summary>
        /// Only the value is kept and nothing is scaled, unlike Unity, where the scaler sets the
        /// root canvas's scale.
        /// </summary>
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = value; } }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
    }
}
