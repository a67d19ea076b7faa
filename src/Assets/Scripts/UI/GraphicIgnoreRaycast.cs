/*
 * Rejects every canvas raycast, so this object's graphics never catch pointer events.
 */
using UnityEngine;
using UnityEngine.UI;

public class GraphicIgnoreRaycast : MonoBehaviour, ICanvasRaycastFilter {
	public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) {
        return false;
    }
}
