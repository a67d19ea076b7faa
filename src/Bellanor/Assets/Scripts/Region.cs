using System;
using UnityEngine;

namespace Bellanor
{
    public class Region : MonoBehaviour
    {
        public RegionPoint West;
        public RegionPoint North;
        public RegionPoint East;
        public RegionPoint South;

        public float RegionPointGizmoSize = 1f;
        public Color RegionPointGizmoColor = Color.yellow;

        void OnDrawGizmos()
        {
            // dont render anything if the regions havent been set up
            if (North == null)
                return;

            Gizmos.color = RegionPointGizmoColor;

            // draw line between the north and east point
            Gizmos.DrawLine(North.transform.position, East.transform.position);

            // draw line between the east and south point
            Gizmos.DrawLine(East.transform.position, South.transform.position);

            // draw line between the south and west point
            Gizmos.DrawLine(South.transform.position, West.transform.position);

            // draw line between the west and north point
            Gizmos.DrawLine(West.transform.position, North.transform.position);
    }

        public void GetRandomIsoPos (out int x, out int y)
        {
            x = UnityEngine.Random.Range(North.IsoPlacement.isoPos.x, East.IsoPlacement.isoPos.x);
            y = UnityEngine.Random.Range(North.IsoPlacement.isoPos.y, West.IsoPlacement.isoPos.y);
        }
    }
}
