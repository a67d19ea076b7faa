// Stand-in for TextMeshPro (namespace TMPro): TMP_Text and its UI (TextMeshProUGUI) and 3D (TextMeshPro)
// forms keep their text and settings; `text` is a plain string property; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }

    /// <summary>The project-wide TextMeshPro settings; the stand-in ships no fallback fonts, so the list starts empty.</summary>
    public class TMP_Settings : ScriptableObject
    {
        static readonly List<TMP_FontAsset> s_FallbackFontAssets = new List<TMP_FontAsset>();

        public static List<TMP_FontAsset> fallbackFontAssets
        {
            get { return s_FallbackFontAssets; }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static Material s_DefaultFontMaterial;

        /// <summary>The material of TextMeshPro's default font (used when neither a material nor a font asset was set).</summary>
        static Material defaultFontMaterial
        {
            get
            {
                if (s_DefaultFontMaterial == null)
                {
                    s_DefaultFontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return s_DefaultFontMaterial;
            }
        }

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        protected Material m_fontMaterial;
        [SerializeField] protected float m_fontSize = 36;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected bool m_enableWordWrapping = true;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                if (m_text == value)
                {
                    return;
                }
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            // This stub only stores the asset. TextMeshPro also loads the font's material as the
            // shared material and marks the text dirty. Here a shared material already resolved by
            // fontSharedMaterial stays in place after the font changes.
            set { m_fontAsset = value; }
        }

        /// <summary>The material shared by the texts using it (the font asset's material, or the default font's, when none was set).</summary>
        public virtual Material fontSharedMaterial
        {
            get
            {
                if (m_sharedMaterial == null)
                {
                    m_sharedMaterial = m_fontAsset != null && m_fontAsset.material != null ? m_fontAsset.material : defaultFontMaterial;
                }
                return m_sharedMaterial;
            }
            set
            {
                if (m_sharedMaterial == value)
                {
                    return;
                }
                m_sharedMaterial = value;
                m_fontMaterial = null;
                SetMaterialDirty();
            }
        }

        /// <summary>This text's own instance of its material (made on first use, as TextMeshPro does).</summary>
        public virtual Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null)
                {
                    m_fontMaterial = new Material(fontSharedMaterial);
                    m_sharedMaterial = m_fontMaterial;
                }
                return m_fontMaterial;
            }
            set
            {
                m_fontMaterial = value;
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// These setters only store the value. TextMeshPro also marks the vertices and layout dirty
        /// when the font size, alignment, rich-text or word-wrapping setting changes.
        /// </summary>
        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; }
        }

        public bool richText
        {
            get { return m_isRichText; }
            set { m_isRichText = value; }
        }

        public bool enableWordWrapping
        {
            get { return m_enableWordWrapping; }
            set { m_enableWordWrapping = value; }
        }

        /// <summary>
        /// Empty in this stub, so no mesh or text info is generated. TextMeshPro regenerates the
        /// text mesh immediately when this is called.
        /// </summary>
        public virtual void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer
        {
            get { return GetComponent<Renderer>(); }
        }
    }
}
