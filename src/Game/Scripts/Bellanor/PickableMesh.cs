using UnityEngine;

namespace Bellanor
{
	[RequireComponent (typeof (MeshFilter))]
	[ExecuteInEditMode]
	//This is an abstract class that will hold references to the Mesh, the Material, and the polygon collider
	//It also defines the texture used by the mesh, and allows the texture to be updated at runtime
	public abstract class PickableMesh : MonoBehaviour {
		
		protected PolygonCollider2D _collider;
		protected Mesh _mesh;

		private Material _material;

		public string textureName 
		{ 
			get
			{
				if(_material == null)
				{
					_material = GetComponent<Renderer>().material;
				}
				return _material.mainTexture.name;
			}
		}
	
		protected abstract void UpdateMesh();
		protected abstract void UpdateCollider();

		void OnEnable()
		{
			UpdateMeshAndCollider ();
		}

		public void SetTexture(Texture tex)
		{
			_material = GetComponent<Renderer>().material;
			_material.mainTexture = tex;
		}
		
		public void UpdateMeshAndCollider()
		{
			UpdateMesh ();
			UpdateCollider ();
		}
		
	}
}
