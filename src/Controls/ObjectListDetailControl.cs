/*
 * Holds scene references to a list view, three layout panels and a close button, and has no
 * behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ObjectListDetailControl : Control
    {
        public ListView listView;

        public RectTransform leftTopPanel;
        public RectTransform rigthTopPanel;
        public RectTransform rigthBottomPanel;

        public Button closeButton;
    }
}
