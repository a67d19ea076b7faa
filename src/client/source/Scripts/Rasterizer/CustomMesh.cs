/*
 * Rebuilds this object's mesh from the public vertex, uv and triangle arrays and applies the
 * material, at Start, also in edit mode, or on UpdateMesh, then turns the parent off and on.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class CustomMesh : MonoBehaviour
	{
		public Vector3[] vertices;
		public Vector2[] uvs;
		public int[] tris;
		public Material material;

		// Use this for initialization
		void Start ()
		{
			UpdateMesh();
		}

		public void UpdateMesh()
		{
			MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();
			Mesh mesh = meshFilter.mesh;
	
			// Clearing first and setting vertices before triangles lets triangle indices be
			// checked against the new vertex count; uvs must match that count.
			mesh.Clear();
			mesh.vertices = vertices;
			mesh.triangles = tris;
			mesh.uv = uvs;

			GetComponent<Renderer>().sharedMaterial = material;

			gameObject.transform.parent.gameObject.SetActive( false );
			gameObject.transform.parent.gameObject.SetActive( true );
		}
	}
}
