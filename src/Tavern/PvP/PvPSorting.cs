/*
 * Each frame sets the object's z position to its y position plus offset.
 */
using UnityEngine;

namespace Bellanor
{
  public class PvPSorting : MonoBehaviour
  {
    public float offset = 0;

    void Update()
    {
		transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.y + offset);
    }
  }
}
