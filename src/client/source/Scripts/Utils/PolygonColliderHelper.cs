/*
 * Runs in edit mode as well as play mode. Each Update shifts every point of the collider's first
 * path by how far this transform's localPosition moved since the last frame; a move from (1,0) to
 * (3,0) adds (2,0) to each point. When selected, it draws that path as a closed green outline,
 * scaled by the collider object's localScale and offset by its world position.
 */
using UnityEngine;

namespace Bellanor
{
	[ExecuteInEditMode]
	public class PolygonColliderHelper : MonoBehaviour
	{
		public PolygonCollider2D collider;

		private Vector3 _lastFramePos;

		// Use this for initialization
		void Start()
		{
			_lastFramePos = transform.localPosition;
		}

		// Update is called once per frame
		void Update()
		{
			Vector2 movenent = ( Vector2 )( transform.localPosition - _lastFramePos );
			_lastFramePos = transform.localPosition;

			Vector2[] vertices = collider.GetPath( 0 );
			for( int i = 0; i < vertices.Length; i++ ) {
				vertices[ i ] += movenent;
			}

			collider.SetPath( 0, vertices );
		}

		private void OnDrawGizmosSelected()
		{
			if( collider == null )
				return;

			Gizmos.color = Color.green;
			Vector2[ ] vertices = collider.GetPath( 0 );
			Vector3 position = collider.gameObject.transform.position;
			Vector3 scale = collider.gameObject.transform.localScale;

			for( int i = 0; i < vertices.Length; i++ ) {
				Vector3 pos = Vector3.Scale( vertices[ i ], scale );
				if( i < vertices.Length - 1 ) {
					Vector3 posNext = Vector3.Scale( vertices[ i + 1 ], scale );
					Gizmos.DrawLine( pos + position, position + posNext );
				}
				else {
					Vector3 firstPos = Vector3.Scale( vertices[ 0 ], scale );
					Gizmos.DrawLine( pos + position, position + firstPos );
				}
			}
		}
	}
}
