/*
 * Rotates the object every frame, including in edit mode, so its forward axis points opposite the
 * camera's forward and its up matches the camera's up. Nothing happens while no camera is
 * assigned.
 */
using UnityEngine;

namespace Bellanor
{

    [ExecuteInEditMode]
    public class CameraFacingBillboard : UnityEngine.MonoBehaviour
    {
        public Camera m_Camera;

        void Update()
        {
            if (m_Camera == null)
            {
                return;
            }

            transform.LookAt(transform.position + m_Camera.transform.rotation * Vector3.back,
                m_Camera.transform.rotation * Vector3.up);
        }
    }
}
