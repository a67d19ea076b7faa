/*
 * Builds a flat four-vertex diamond mesh along the iso floor axes, sized in tiles, and fits a
 * PolygonCollider2D to its outline. UpdateMesh and UpdateCollider are the PickableMesh hooks and
 * run in that order, so the collider reads the mesh just built. GetIsoMesh is static and can be
 * called without a component.
 */
using UnityEngine;

namespace Bellanor
{
	[RequireComponent (typeof (MeshFilter))]
	[ExecuteInEditMode]
	public class IsoMesh : PickableMesh 
	{
		public int sizeX = 0;
		public int sizeY = 0;
		public float meshSizeOffset = 0f;
		public Vector2 uvScale = new Vector2 (1f, 1f);
		public Vector2 uvOffset = new Vector2 (0f, 0f);
		public Vector2 meshScale = new Vector2 (1f, 1f);
		public bool repeatUv = true;

		protected override void UpdateMesh()
		{
			// The UV scale passed in is the tile counts swapped, (sizeY, sizeX), times uvScale.
			// For sizeX 2, sizeY 3 and uvScale (1,1), the texture repeats 3 times along u, which
			// runs along the y axis, and 2 times along v.
			_mesh = GetIsoMesh (sizeX, sizeY, Vector2.Scale (new Vector2 (sizeY, sizeX), uvScale), meshScale, uvOffset, meshSizeOffset, repeatUv);
			GetComponent<MeshFilter> ().mesh = _mesh;
		}

		protected override void UpdateCollider()
		{
			if(_mesh!= null)
			{
				_collider = gameObject.GetComponent<PolygonCollider2D>();
				if(_collider == null)
				{
					// Nothing is created when the object has no PolygonCollider2D; the collider
					// step is simply skipped.
					return;
				}
				//We assume that the last 4 vertices in the mesh are the corners of our isorectangle
				Vector2[] points = new Vector2[4];
				// The points go top, right, bottom, left (vertices 0, 3, 1, 2), so the polygon
				// walks around the diamond's rim instead of crossing it.
				points[0] = new Vector2(_mesh.vertices[0].x,_mesh.vertices[0].y);
				points[1] = new Vector2(_mesh.vertices[3].x,_mesh.vertices[3].y);
				points[2] = new Vector2(_mesh.vertices[1].x,_mesh.vertices[1].y);
				points[3] = new Vector2(_mesh.vertices[2].x,_mesh.vertices[2].y);
				_collider.points = points;
			}
		}

		public static Mesh GetIsoMesh(int sizeX, int sizeY, Vector2 uvScale, Vector2 meshScale, Vector2 uvOffset, float meshSizeOffset, bool repeatUv)
		{
			Mesh mesh = new Mesh ();

			Vector3[] vertices = new Vector3[4];
			Vector2[] uv = new Vector2[4];
			// The two triangles share the diagonal from top to bottom, between vertices 0 and 1.
			int[] triangles = new int[] {0, 1, 2, 0, 3, 1};

			// Each side spans its tile count times meshScale, plus meshSizeOffset; sizeX 2,
			// meshScale.x 1.5 and an offset of 0.1 give 3.1 graphic units.
			float scaleX = meshScale.x * sizeX + meshSizeOffset;
			float scaleY = meshScale.y * sizeY + meshSizeOffset;
			vertices [0] = scaleX * Floor.xGraphicUnitVector + scaleY * Floor.yGraphicUnitVector; //top 
			vertices [1] = Vector3.zero;  								                          //bottom 
			vertices [2] = scaleX * Floor.xGraphicUnitVector;  							          //left
			vertices [3] = scaleY * Floor.yGraphicUnitVector;  						              //right

			if (repeatUv) 
			{	
				uv [0] = Vector2.Scale (new Vector2 (1f, 1f), uvScale) + uvOffset;
				uv [1] = Vector2.Scale (new Vector2 (0f, 0f), uvScale) + uvOffset;
				uv [2] = Vector2.Scale (new Vector2 (0f, 1f), uvScale) + uvOffset;
				uv [3] = Vector2.Scale (new Vector2 (1f, 0f), uvScale) + uvOffset;
			}
			else 
			{
				// Without repeat, the texture is stretched once over the quad and uvScale is
				// ignored.
				uv [0] = new Vector2 (1f, 1f) + uvOffset;
				uv [1] = new Vector2 (0f, 0f) + uvOffset;
				uv [2] = new Vector2 (0f, 1f) + uvOffset;
				uv [3] = new Vector2 (1f, 0f) + uvOffset;
			}

			mesh.vertices = vertices;

			mesh.uv = uv;

			mesh.triangles = triangles;

			return mesh;
		}
	}
}
