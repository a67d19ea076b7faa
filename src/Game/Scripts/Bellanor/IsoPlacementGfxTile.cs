/*
 * Places a floor graphic tile on the iso grid using the graphic unit vectors, and can swap its
 * texture at runtime. LoadTextureAsync loads a prefab named from a texture key. The callback
 * copies that prefab's TextureReference texture onto this object's PickableMesh, then destroys the
 * temporary instance.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class IsoPlacementGfxTile : MonoBehaviour 
	{
		public Vector3 positionOffset = Vector3.zero;
		public Vector2i isoPos;
		public int sizeX = 1;
		public int sizeY = 1;

		public void Snap()
		{
			isoPos = Floor.GetFloorIsoPosFromLocalPos(transform.localPosition);
			transform.localPosition = isoPos.x * Floor.xGraphicUnitVector + isoPos.y * Floor.yGraphicUnitVector + positionOffset;
		}

		public void PlaceFromIsoPos()
		{
			float placeZ = transform.localPosition.z;
			transform.localPosition = (isoPos.x * Floor.xGraphicUnitVector) + (isoPos.y * Floor.yGraphicUnitVector);
			transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, placeZ) + positionOffset;
		}

		private LoadingReference _loadRef;
		public void LoadTextureAsync(string texture)
		{
			// A pending load is detached first, so only the latest request can change the texture.
			if(_loadRef != null)
			{
				_loadRef.OnAsyncResult -= OnAsyncTextureLoad;
				_loadRef = null;
			}

			_loadRef = new LoadingReference();
            _loadRef.OnAsyncResult += OnAsyncTextureLoad;
			// The asset name is the key with the prefix shop, so a key of grass loads shopgrass.
			_loadRef.LoadAsync(string.Format("shop{0}", texture), typeof(GameObject));
		}

		private void OnAsyncTextureLoad(LoadResult result)
		{
			// The handler is unhooked before the result check, so the callback runs once whether
			// the load succeeds or fails.
			_loadRef.OnAsyncResult -= OnAsyncTextureLoad;

			if (result != LoadResult.Success)
			{
				return;
			}

			var assetDefinition = _loadRef.Instanciate<GameObject>();
			Texture texture = assetDefinition.GetComponent<TextureReference>().texture;

			PickableMesh mesh = gameObject.GetComponent<PickableMesh>();
			mesh.SetTexture(texture);

			Game.Destroy(assetDefinition);
		}
	}
}
