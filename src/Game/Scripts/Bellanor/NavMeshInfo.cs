/*
 * Updates a sprite marker every frame, in edit mode too. Spawnable markers are scaled to 3 and
 * others to 2, and the sprite is tinted yellow for eTavern, blue for eBarMan and green for any
 * other floor.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class NavMeshInfo : MonoBehaviour 
	{
		public bool spawnable;
		public eFloorId id = eFloorId.eTavern;

		public void Update()
		{
			var spriteRenderer = GetComponent<SpriteRenderer>();
			if(spawnable) transform.localScale = new Vector3(3,3);
			else transform.localScale = new Vector3(2,2);

			switch (id)
			{
				case eFloorId.eTavern:
				{
					spriteRenderer.color= Color.yellow;
					break;
				}
				case eFloorId.eBarMan:
				{
					spriteRenderer.color= Color.blue;
					break;
				}
				default:
				{
					spriteRenderer.color= Color.green;
					break;
				}
			}
		}
	}
}
