/*
 * Holds a group's waypoints as child objects. AddWaypoint builds each one with a Waypoint and an
 * IsoPlacement snapped to the grid, and SnapWaypoints snaps them all again. SelectRandomWaypoint
 * picks a waypoint away from a given tile.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine.Unity;

namespace Bellanor
{
	public class WaypointGroup : MonoBehaviour
	{

		public List<Waypoint> Waypoints = new List<Waypoint>();

		public float GizmoSize = 1;
		public Color GizmoColor = Color.yellow;

		public Waypoint AddWaypoint()
		{
			var go = new GameObject();
			// The count is read before the Add, so names run "Waypoint 0", "Waypoint 1" and so on.
			go.name = "Waypoint " + Waypoints.Count;
			var waypoint = go.AddComponent<Waypoint>();
			waypoint.Group = this;
			Waypoints.Add(waypoint);

			waypoint.transform.parent = transform;
			waypoint.transform.localPosition = Vector3.zero;
			waypoint.IsoPlacement = waypoint.gameObject.AddComponent<IsoPlacement>();
			waypoint.IsoPlacement.Snap();
			return waypoint;
		}

		public void SnapWaypoints()
		{
			for(int i = 0; i < Waypoints.Count; i++)
			{
				Waypoints[i].IsoPlacement.Snap();
			}
		}

		public Waypoint SelectRandomWaypoint(Vector2i bannedCoordinates)
		{
			// Requires a non-empty list. The scan starts at a random index and moves forward with
			// wraparound; for example, with 4 waypoints, starting at 3 and 3 on the banned tile,
			// the next check is index 0.
			int index = Random.Range(0, Waypoints.Count);
			for(int i = 0; i < Waypoints.Count; ++i)
			{
				Waypoint w = Waypoints[index];
				if( w.IsoPlacement.isoPos.x != bannedCoordinates.x || w.IsoPlacement.isoPos.y != bannedCoordinates.y)
				{
					return w;
				}
				++index;
				if(index >= Waypoints.Count)
				{
					index = 0;
				}
			}
				
			// Reached only when every waypoint sits on the banned tile, so this random pick is on
			// that tile.
			return Waypoints[Random.Range(0, Waypoints.Count)];
		}
	}
}
