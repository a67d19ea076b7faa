/*
 * Marks one point of a WaypointGroup and, in the editor, draws it as a sphere in the group's gizmo
 * color and size; it draws nothing when it has no group.
 */
using UnityEngine;

namespace Bellanor
{
    public class Waypoint : MonoBehaviour{

        public WaypointGroup Group;
        public IsoPlacement IsoPlacement;

        void OnDrawGizmos()
        {
            if (Group == null) {
                return;
			}
            Gizmos.color = Group.GizmoColor;
            Gizmos.DrawSphere(transform.position, Group.GizmoSize);
        }
    }
}
