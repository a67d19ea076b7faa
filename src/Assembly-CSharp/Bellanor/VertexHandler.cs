/*
 * Builds an editable fan mesh from the parent PolygonCollider2D and runs in edit mode as well.
 * `OnEnable` creates one tagged "handle" child per polygon point plus one at the points' average,
 * then fills vertices, fan triangles, normals and UVs. `Update` copies each handle's local
 * position back into its vertex every frame, then pushes the border vertices outward along the
 * mesh normals. `OnDisable` destroys the handles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class VertexHandler : MonoBehaviour
{
	private Mesh mesh;

	private Vector3[] verts;

	private GameObject[] handles;

	private void OnEnable()
	{
		this.mesh = new Mesh();
		Vector2[] points = base.GetComponentInParent<PolygonCollider2D>().points;
		// The extra slot at index `points.Length` holds the center vertex and its handle.
		this.verts = new Vector3[points.Length + 1];
		this.handles = new GameObject[points.Length + 1];
		Vector3 center = new Vector3();
		int index = 0;
		foreach (Vector2 point in points)
		{
			GameObject handle = new GameObject("handle");
			handle.transform.parent = base.transform;
			handle.transform.localPosition = point;
			handle.tag = "handle";
			this.handles[index] = handle;
			this.verts[index++] = new Vector3(point.x, point.y);
			center += this.verts[index - 1];
		}
		// The center is the plain average of the points: square corners (0,0), (1,0), (1,1), (0,1)
		// give (0.5, 0.5).
		center /= points.Length;
		int centerIndex = points.Length;
		this.verts[centerIndex] = center;
		GameObject centerHandle = new GameObject("handle");
		centerHandle.transform.parent = base.transform;
		centerHandle.transform.localPosition = center;
		centerHandle.tag = "handle";
		this.handles[centerIndex] = centerHandle;
		List<int> triangles = new List<int>();
		index = 0;
		// Each triangle is (center, i+1, i), and the triangle added after the loop closes the fan
		// from the last point back to point 0. With 4 points the triangles are (4,1,0), (4,2,1),
		// (4,3,2), (4,0,3).
		while (index < centerIndex - 1)
		{
			triangles.Add(centerIndex);
			triangles.Add(index + 1);
			triangles.Add(index);
			index++;
		}
		triangles.Add(centerIndex);
		triangles.Add(0);
		triangles.Add(centerIndex - 1);
		base.GetComponent<MeshFilter>().mesh = this.mesh;
		this.mesh.vertices = this.verts;
		this.mesh.triangles = triangles.ToArray();
		Vector3[] normals = new Vector3[centerIndex + 1];
		index = 0;
		while (index < centerIndex)
		{
			Vector3 toPrevious;
			Vector3 toNext;
			if (index == 0)
			{
				toPrevious = (this.verts[centerIndex - 1] - this.verts[0]).normalized;
				toNext = (this.verts[1] - this.verts[0]).normalized;
			}
			else if (index == centerIndex - 1)
			{
				toPrevious = (this.verts[centerIndex - 2] - this.verts[centerIndex - 1]).normalized;
				toNext = (this.verts[0] - this.verts[centerIndex - 1]).normalized;
			}
			else
			{
				toPrevious = (this.verts[index - 1] - this.verts[index]).normalized;
				toNext = (this.verts[index + 1] - this.verts[index]).normalized;
			}
			// The normal bisects the directions to both neighbours and is flipped when it points
			// toward the center. The center vertex keeps a zero normal.
			Vector3 normal = ((toPrevious + toNext) / 2f).normalized;
			Vector3 fromCenter = this.verts[index] - center;
			bool pointsInward = Vector3.Dot(normal, fromCenter) < 0f;
			if (pointsInward)
			{
				normal.Scale(new Vector3(-1f, -1f, -1f));
			}
			normals[index] = normal;
			index++;
		}
		this.mesh.normals = normals;
		Vector2[] uvs = new Vector2[centerIndex + 1];
		uvs[centerIndex] = new Vector2(0.5f, 0.5f);
		index = 0;
		while (index < centerIndex)
		{
			Vector2 scaledVert = new Vector2(this.verts[index].x * 10f, this.verts[index].y * 10f);
			uvs[index] = scaledVert + uvs[centerIndex];
			uvs[index].x = Mathf.Clamp(uvs[index].x, 0f, 1f);
			uvs[index].y = Mathf.Clamp(uvs[index].y, 0f, 1f);
			// The final UV maps position linearly, scaled by 0.396 and offset by 0.5, so x = 1
			// gives 0.896. The center UV stays (0.5, 0.5).
			Vector3 uv = this.verts[index] * 0.396f + new Vector3(0.5f, 0.5f, 0.5f);
			uvs[index] = uv;
			index++;
		}
		this.mesh.uv = uvs;
	}

	private void OnDisable()
	{
		foreach (GameObject handle in this.handles)
		{
			UnityEngine.Object.DestroyImmediate(handle);
		}
	}

	private void Update()
	{
		for (int i = 0; i < this.verts.Length; i++)
		{
			// `verts` and `handles` have the same length from `OnEnable`, so each vertex follows
			// its handle, including the center.
			this.verts[i] = this.handles[i].transform.localPosition;
		}
		this.mesh.vertices = this.verts;
		this.mesh.RecalculateBounds();
		// The center vertex is left out of the offset. Because `verts` was just reloaded from the
		// handles, the 0.05 push along each normal does not build up from frame to frame.
		for (int j = 0; j < this.verts.Length - 1; j++)
		{
			this.verts[j] += this.mesh.normals[j] * 0.05f;
		}
		this.mesh.vertices = this.verts;
		this.mesh.RecalculateBounds();
	}
}
