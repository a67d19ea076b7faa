using UnityEngine;

namespace Bellanor
{
    public class RegionPoint : MonoBehaviour
    {
        public Region Region;            // the parent region object

        public IsoPlacement IsoPlacement;       // the iso placement we use to reference the floor

        void OnDrawGizmos ()
        {
            if (Region == null)
                return;

            Gizmos.color = Region.RegionPointGizmoColor;
            Gizmos.DrawSphere(transform.position, Region.RegionPointGizmoSize);
        }
    }
}
