/*
 * Marks a scene object as the source transform for effects.
 */
using UnityEngine;

namespace Bellanor
{
    public class FxSource : MonoBehaviour
    {
        public Transform fxSource;
    }
}
