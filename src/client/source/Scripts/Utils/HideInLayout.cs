/*
 * Hiding through visible keeps the larger of the current sizeDelta and the stored size on each
 * axis, then sets sizeDelta to zero, so stored sizes only grow. Showing restores the stored size
 * if both axes are positive, and otherwise uses the rect's current width and height. For example,
 * hiding at (200,50) and then showing gives back (200,50).
 */
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Hides an element in its layout by collapsing its size,
    /// and restores the size when it is shown again
    /// </summary>
    public class HideInLayout : MonoBehaviour
    {
        public RectTransform rectTransform;

        float _oldWidth;
        float _oldHeight;
        bool _visible = false;

        public bool visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                if (!_visible)
                {
                    _oldWidth = rectTransform.sizeDelta.x > _oldWidth ? rectTransform.sizeDelta.x : _oldWidth;
                    _oldHeight = rectTransform.sizeDelta.y > _oldHeight ? rectTransform.sizeDelta.y : _oldHeight;
                    rectTransform.sizeDelta = new Vector2(0, 0);
                }
                else
                {
                    if (_oldWidth > 0 && _oldHeight > 0)
                        rectTransform.sizeDelta = new Vector2(_oldWidth, _oldHeight);
                    else
                        rectTransform.sizeDelta = new Vector2(rectTransform.rect.width, rectTransform.rect.height);
                }
            }
        }
    }
}
