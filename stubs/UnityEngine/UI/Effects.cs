// Stand-in for UnityEngine.UI.BaseMeshEffect, Shadow and Outline: settings only, no mesh.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Shadow and Outline keep settings for a lazily cached Graphic; effectDistance stores any
    /// value, unlike Unity, which clamps each axis to ±600.
    /// </summary>
    public abstract class BaseMeshEffect : UIBehaviour
    {
        Graphic m_Graphic;

        protected Graphic graphic
        {
            get
            {
                if (m_Graphic == null)
                {
                    m_Graphic = GetComponent<Graphic>();
                }
                return m_Graphic;
            }
        }
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;

        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }
        public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; } }
        public bool useGraphicAlpha { get { return m_UseGraphicAlpha; } set { m_UseGraphicAlpha = value; } }
    }

    public class Outline : Shadow { }
}
