/*
 * Holds the scene references for a ground layout and gives bounds-checked access to the waypoint
 * groups for wandering NPCs.
 */
using UnityEngine;

namespace Bellanor
{
	public class Ground : MonoBehaviour 
	{
		public Transform NavMeshRoot;
		public string JsonLayoutsFilename;
		public Material debugMaterial;
        public WaypointGroup[] WaypointGroupsForWanderingNPCs;

        public WaypointGroup GetWaypointGroupForWanderingNPCs(int index)
        {
            // An index below 0 or at or past Length, such as -1, yields null instead of throwing.
            return index >= 0 && index < WaypointGroupsForWanderingNPCs.Length ? WaypointGroupsForWanderingNPCs[index] : null;
        }
	}
}
