/*
 * Builds a triangle-fan mesh from this object's PolygonCollider2D, using the collider points plus
 * their average as vertices. Create adds a new child CustomMesh placed at that average;
 * UpdateTargetMesh refills an existing CustomMesh. Both then call UpdateMesh.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class CreateMesh : MonoBehaviour
	{
		public Vector3[] verts;
		public CustomMesh meshToUpdateTarget;

		public void Create()
		{
			PolygonCollider2D collider = GetComponent<PolygonCollider2D>();
			if( collider == null )
				return;

			GameObject meshObject = new GameObject();

			CustomMesh customMesh = meshObject.AddComponent<CustomMesh>();
			Vector3 pos = CreateVertices( customMesh, collider );

			customMesh.material = GetComponent<Renderer>().sharedMaterial;

			customMesh.gameObject.AddComponent<MeshRenderer>();
			customMesh.gameObject.AddComponent<MeshFilter>();

			meshObject.transform.parent = transform;
			// The vertices are centred on the average point, so placing the child there keeps the
			// mesh over the collider.
			meshObject.transform.localPosition = pos;
			meshObject.transform.localScale = Vector3.one;

			customMesh.UpdateMesh();

		}

		public void UpdateTargetMesh()
		{			
			if( meshToUpdateTarget ) {
				PolygonCollider2D collider = GetComponent<PolygonCollider2D>();
				if( collider == null )
					return;

				CreateVertices( meshToUpdateTarget, collider );
				meshToUpdateTarget.UpdateMesh();

			}
		}

		private Vector3 CreateVertices( CustomMesh mesh, PolygonCollider2D poly )
		{
			Vector2[] pts = poly.points;

			verts = new Vector3[pts.Length + 1];

			Vector3 center = new Vector3();

			int index = 0;
			foreach( Vector2 pt in pts ) {
				verts[ index++ ] = new Vector3( pt.x, pt.y );
				center += verts[ index - 1 ];
			}

			// The centre is the plain average of the points, and it becomes the extra last vertex.
			center /= pts.Length;
			
			int centerIndex = pts.Length;
			int lastIndex = centerIndex + 1;
			verts[ centerIndex ] = center;

			List<int> tris = new List<int>();

			// With 4 points the centre is index 4, giving (4,0,1), (4,1,2), (4,2,3); the line
			// after the loop closes the fan with (4,3,0).
			for( index = 0; index < centerIndex - 1; index++ ) {
				tris.Add( centerIndex );
				tris.Add( index );
				tris.Add( index + 1);
			}	
			tris.Add( centerIndex );
			tris.Add( centerIndex - 1 );
			tris.Add( 0 );

			Vector2 offset = new Vector2( 0.5f, 0.5f );

			Vector2[] uvs = new Vector2[ lastIndex ];
			for( index = 0; index < lastIndex; index++ ) {

				// UVs are taken before centring: point (-0.5,-0.5) maps to UV (0,0).
				uvs[ index ] = verts[ index ];
				uvs[ index ] += offset;

				verts[ index ] -= center;
			}

			mesh.vertices = verts;
			mesh.tris = tris.ToArray();
			mesh.uvs = uvs;

			return center;

		}

	}
}
