using System.Linq;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Sets the z position from the local y position and applies a fixed sorting order to the sprite.
    /// </summary>
    public class YSorting : MonoBehaviour
    {
        private const int Y_SORTING_ORDER = -5000;
        void Start()
        {
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, transform.localPosition.y * 0.1f);
            SpriteRenderer renderer = GetComponent<SpriteRenderer>();

            renderer.sortingOrder = Y_SORTING_ORDER;
        }
    }
}
