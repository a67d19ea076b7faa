/*
 * Shows one text tooltip anchored to a parent rect and moves it in screen space as that parent
 * moves. A static reference keeps only one tooltip alive, since Init destroys the previous one.
 * Init must run before Update can position anything, because it sets the parent and both cameras.
 * The tooltip hangs below the parent's bottom-left corner with a top-left pivot, or is pinned to
 * the right screen edge with a top-right pivot when it would overflow. Any held primary mouse
 * button destroys it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
public class TooltipControl : Control
{
	public TMPro.TextMeshProUGUI tooltip;

    private Camera _parentCamera = null;
    private Camera _camera = null;

    private RectTransform _parent = null;

    private Vector3 _lastParentPos = Vector3.zero;
    private Vector3 _lastPos = Vector3.one;

    private bool initOffset = false;

    /// <summary>
    /// Shared by all instances; Init replaces it and destroys the tooltip it held before.
    /// </summary>
    private static TooltipControl _activeTooltip = null;

    public void Init(RectTransform parent, string text, Material material = null)
    {
        if (_activeTooltip != null)
            Control.Destroy(_activeTooltip);
        _activeTooltip = this;

        tooltip.text = text;
        if (material != null)
            tooltip.fontSharedMaterial = material;

        // Rebuilds the text mesh now so the new text is in place before positioning.
        tooltip.ForceMeshUpdate();

        _parent = parent;

        WindowManager.instance.AddUIHudControl(this);
        _parentCamera = WindowManager.FindCamera(parent.transform);
        _camera = WindowManager.FindCamera(transform);

        // Set so the first positioning pass skips the left-edge clamp.
        initOffset = true;
    }

    void Update()
    {
        if (Input.GetMouseButton(0))
        {
            Control.Destroy(this);
        }
        else if (_parent != null)
        {
            if (tooltip != null)
            {
                UpdatePosition();
            }
        }
    }

    private void UpdatePosition()
    {
        // Recomputing is skipped unless the parent or the tooltip has moved by more than 0.001.
        if (Utils.InaccurateEquals(_lastParentPos, _parent.position, 0.001f)
            && Utils.InaccurateEquals(_lastPos, rectTransform.position, 0.001f))
        {
            return;
        }

        _lastParentPos = _parent.position;
        _lastPos = rectTransform.position;

        // Unity fills corners as bottom-left, top-left, top-right, bottom-right, so [0] and [2]
        // are the opposite corners.
        Vector3[] corners = new Vector3[4];
        _parent.GetWorldCorners(corners);
        Vector3 p = corners[0];
        Vector3 p2 = corners[2];

        Vector3 screenPoint = _parentCamera.WorldToScreenPoint(p);
        Vector3 screenPoint2 = _parentCamera.WorldToScreenPoint(p2);

        Vector3 viewportPoint = _parentCamera.ScreenToViewportPoint(screenPoint);
        Vector3 viewportPoint2 = _parentCamera.ScreenToViewportPoint(screenPoint2);

        rectTransform.GetWorldCorners(corners);
        p = corners[0];
        p2 = corners[2];

        Vector3 sreenPoint_1 = _camera.WorldToScreenPoint(p);
        Vector3 sreenPoint_2 = _camera.WorldToScreenPoint(p2);

        Vector3 viewportPoint_1 = _camera.ScreenToViewportPoint(sreenPoint_1);
        Vector3 viewportPoint_2 = _camera.ScreenToViewportPoint(sreenPoint_2);

        Vector3 outPos = Vector3.zero;
        Vector2 defaultPivot = Vector2.zero;
        // Tooltip width in screen pixels, used for the right-edge overflow test below.
        float width = sreenPoint_2.x - sreenPoint_1.x;

        // Overflow on the right, by the tooltip or the parent, pins it to the screen's right edge
        // at the parent's bottom y.
        if (viewportPoint_2.x > 1 || viewportPoint2.x > 1)
        {
            outPos = new Vector3(_camera.pixelWidth, screenPoint.y, screenPoint.z);
            defaultPivot = new Vector2(1, 1);
        }
        else if ((viewportPoint_1.x < 0 || viewportPoint.x < 0) && !initOffset)
        {
            outPos = new Vector3(0, screenPoint.y, screenPoint.z);
            defaultPivot = new Vector2(0, 1);
        }
        else
        {
            outPos = screenPoint;
            defaultPivot = new Vector2(0, 1);

            // On a 1080-pixel-wide camera, a tooltip 300 wide starting at x 900 would end at 1200,
            // so it is right-pinned instead.
            if ((outPos.x + width) > _camera.pixelWidth)
            {
                outPos = new Vector3(_camera.pixelWidth, screenPoint.y, screenPoint.z);
                defaultPivot = new Vector2(1, 1);
            }
        }

        // The screen point is mapped back to world space through the tooltip's own camera, and z
        // is forced to -1.
        outPos = _camera.ScreenToWorldPoint(outPos);
        rectTransform.pivot = defaultPivot;
        this.transform.position = new Vector3(outPos.x, outPos.y, -1);

        initOffset = false;
    }
}
}
