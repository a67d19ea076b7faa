/*
 * Keeps an object on the iso grid. Snap turns its local position into a rounded cell from Floor,
 * moves it there and stores the cell in isoPos. PlaceFromIsoPos moves it back onto the stored
 * cell.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class IsoPlacement : MonoBehaviour {

		public Vector3 positionOffset = Vector3.zero;
		public Vector2i isoPos;
		public bool lockPosition;
		public int sizeX = 1;
		public int sizeY = 1;

		public void Snap()
		{
			int roundedX = 0;
			int roundedY = 0;
			Floor.GetRoundIsoPosFromLocalPos(transform.localPosition, out roundedX, out roundedY);
			transform.localPosition = (roundedX * Floor.xUnitVector) + (roundedY * Floor.yUnitVector) + positionOffset;
			isoPos.x = roundedX;
			isoPos.y = roundedY;
		}

		public void PlaceFromIsoPos()
		{
			// Unlike Snap, this keeps the current z before adding positionOffset.
			float placeZ = transform.localPosition.z;
			transform.localPosition = (isoPos.x * Floor.xUnitVector) + (isoPos.y * Floor.yUnitVector);
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, placeZ) + positionOffset;
		}
	}
}
