/*
 * Builds a flat quad for an isometric wall and keeps a 2D collider matching it. UpdateMesh
 * rebuilds the quad from the public fields and assigns it to the MeshFilter. UpdateCollider then
 * reads that stored mesh, so it must run after UpdateMesh. The quad has one vertical edge at the
 * local origin and the other offset along Floor.yGraphicUnitVector.
 */
using UnityEngine;

namespace Bellanor
{
	[RequireComponent(typeof(MeshFilter))]
	[ExecuteInEditMode]
	public class WallMesh : PickableMesh
	{
		public float meshSizeOffset = 0;
		public float height = 5;
		public int isoWidth = 1;

		public Vector2 uvScale = Vector2.one;
		public Vector2 uvOffset = Vector2.zero;

		protected override void UpdateMesh()
		{
			_mesh = GetWallMesh(height, isoWidth, uvScale, uvOffset, meshSizeOffset);
			GetComponent<MeshFilter>().mesh = _mesh;
		}
			
		Mesh GetWallMesh(float wallHeight, float wallIsoWidth, Vector2 walluvScale, Vector2 wallUvOffset, float wallSizeOffset)
		{
			var newMesh = new Mesh();
			Vector3[] vertices = new Vector3[4];
			Vector2[] uv = new Vector2[4];
			int[] triangles = new int[] { 0, 1, 2, 0, 3, 1 };

			// meshSizeOffset adds 0.3 of itself to the width and all of itself to the height. For
			// example, offset 1 with width 1 and height 5 gives 1.3 by 6.
			wallIsoWidth += wallSizeOffset * 0.3f;
			wallHeight += wallSizeOffset;

			vertices[0] = (wallIsoWidth * Floor.yGraphicUnitVector) + new Vector3(0, wallHeight, 0);
			vertices[1] = Vector3.zero;
			vertices[2] = new Vector3(0, wallHeight, 0);
			vertices[3] = wallIsoWidth * Floor.yGraphicUnitVector;

			// U spans 0 to the unadjusted isoWidth field, while V keeps the given scale.
			walluvScale = new Vector2(isoWidth, walluvScale.y) ;

			uv[0] = Vector2.Scale(new Vector2(1, 1), walluvScale) + wallUvOffset;
			uv[1] = Vector2.Scale(new Vector2(0, 0), walluvScale) + wallUvOffset;
			uv[2] = Vector2.Scale(new Vector2(0, 1), walluvScale) + wallUvOffset;
			uv[3] = Vector2.Scale(new Vector2(1, 0), walluvScale) + wallUvOffset;

			newMesh.vertices = vertices;
			newMesh.uv = uv;
			newMesh.triangles = triangles;
			return newMesh;
		}
		
		protected override void UpdateCollider()
		{
			if (_mesh != null)
			{
				_collider = gameObject.GetComponent<PolygonCollider2D>();
				if(_collider == null) return;
				// Mesh vertices 0,3,1,2 walk the quad's perimeter in order. Using the raw vertex
				// order would make the polygon self-intersect.
				var points = new Vector2[4];
				points[0] = new Vector2(_mesh.vertices[0].x, _mesh.vertices[0].y);
				points[1] = new Vector2(_mesh.vertices[3].x, _mesh.vertices[3].y);
				points[2] = new Vector2(_mesh.vertices[1].x, _mesh.vertices[1].y);
				points[3] = new Vector2(_mesh.vertices[2].x, _mesh.vertices[2].y);
				_collider.points = points;
			}
		}
	}
}
