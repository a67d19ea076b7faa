/*
 * Every frame, in edit mode too, sets this object's Canvas sorting order to the fixed
 * sortingOffset.
 */
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode]
    public class CanvasIsoSorting : MonoBehaviour
    {
        public int sortingOffset = 1000;

        void Start ()
        {
        
        }
	
        void Update () {
            GetComponent<Canvas>().sortingOrder = sortingOffset;
        }
    }
}
