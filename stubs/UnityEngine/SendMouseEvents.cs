// Stand-in for Unity's SendMouseEvents: each frame, before Update, the mouse messages of the left button (OnMouseDown,
// OnMouseDrag, OnMouseUp, OnMouseUpAsButton; OnMouseEnter, OnMouseOver, OnMouseExit) are sent to the object whose 2D collider
// is under the mouse, as Unity sends them. The stand-in lays nothing out and draws nothing: the object under the mouse is the one
// the player stand-in (the screen) puts the finger on, where Unity's raycast from the cameras would find its collider.

namespace UnityEngine
{
    internal static class SendMouseEvents
    {
        const int IgnoreRaycastLayer = 2;
        static GameObject s_LastHit, s_MouseDownHit;
        internal static GameObject over;

        internal static void Reset() { s_LastHit = null; s_MouseDownHit = null; over = null; }

        internal static void DoSendMouseEvents()
        {
            GameObject hit = HitUnderMouse();
            if (Input.GetMouseButtonDown(0))
            {
                if (hit != null)
                {
                    s_MouseDownHit = hit;
                    Send(hit, "OnMouseDown");
                }
            }
            else if (!Input.GetMouseButton(0))
            {
                if (Alive(s_MouseDownHit))
                {
                    // button-like: only on the object that the button went down on
                    if (hit == s_MouseDownHit) Send(s_MouseDownHit, "OnMouseUpAsButton");
                    Send(s_MouseDownHit, "OnMouseUp");
                }
                s_MouseDownHit = null;
            }
            else if (Alive(s_MouseDownHit))
            {
                Send(s_MouseDownHit, "OnMouseDrag");
            }

            if (hit == s_LastHit)
            {
                if (hit != null) Send(hit, "OnMouseOver");
            }
            else
            {
                if (Alive(s_LastHit)) Send(s_LastHit, "OnMouseExit");
                if (hit != null)
                {
                    Send(hit, "OnMouseEnter");
                    Send(hit, "OnMouseOver");
                }
            }
            s_LastHit = hit;
        }

        static bool Alive(GameObject go) => go != null && go.IsAlive;

        static void Send(GameObject go, string message)
        {
            if (Alive(go)) go.SendMessage(message, null, SendMessageOptions.DontRequireReceiver);
        }

        // The object under the mouse if its collider can be hit: active, an enabled 2D collider, not on the Ignore Raycast layer.
        static GameObject HitUnderMouse()
        {
            if (!Alive(over) || !over.activeInHierarchy || over.layer == IgnoreRaycastLayer) return null;
            foreach (var c in over.GetComponents<Collider2D>())
                if (c.enabled) return over;
            return null;
        }
    }
}
