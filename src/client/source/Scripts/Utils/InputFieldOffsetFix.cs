/*
 * Receives select events through an empty OnSelect; the up and right fields are not read here.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class InputFieldOffsetFix : MonoBehaviour, ISelectHandler
    {
        public float up = 0f;
        public float right = 0f;

        #region ISelectHandler implementation

        public void OnSelect(BaseEventData eventData)
        {
        }

        #endregion
    }
}
