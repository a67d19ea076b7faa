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
		this.verts = new Vector3[points.Length + 1];
		this.handles = new GameObject[points.Length + 1];
		Vector3 vector = new Vector3();
		int num = 0;
		foreach (Vector2 vector2 in points)
		{
			GameObject gameObject = new GameObject("handle");
			gameObject.transform.parent = base.transform;
			gameObject.transform.localPosition = vector2;
			gameObject.tag = "handle";
			this.handles[num] = gameObject;
			this.verts[num++] = new Vector3(vector2.x, vector2.y);
			vector += this.verts[num - 1];
		}
		vector /= (float)points.Length;
		int num2 = points.Length;
		this.verts[num2] = vector;
		GameObject gameObject2 = new GameObject("handle");
		gameObject2.transform.parent = base.transform;
		gameObject2.transform.localPosition = vector;
		gameObject2.tag = "handle";
		this.handles[num2] = gameObject2;
		List<int> list = new List<int>();
		num = 0;
		while (num < num2 - 1)
		{
			list.Add(num2);
			list.Add(num + 1);
			list.Add(num);
			num++;
		}
		list.Add(num2);
		list.Add(0);
		list.Add(num2 - 1);
		base.GetComponent<MeshFilter>().mesh = this.mesh;
		this.mesh.vertices = this.verts;
		this.mesh.triangles = list.ToArray();
		Vector3[] array = new Vector3[num2 + 1];
		num = 0;
		while (num < num2)
		{
			Vector3 vector3;
			Vector3 vector4;
			if (num == 0)
			{
				vector3 = (this.verts[num2 - 1] - this.verts[0]).normalized;
				vector4 = (this.verts[1] - this.verts[0]).normalized;
			}
			else if (num == num2 - 1)
			{
				vector3 = (this.verts[num2 - 2] - this.verts[num2 - 1]).normalized;
				vector4 = (this.verts[0] - this.verts[num2 - 1]).normalized;
			}
			else
			{
				vector3 = (this.verts[num - 1] - this.verts[num]).normalized;
				vector4 = (this.verts[num + 1] - this.verts[num]).normalized;
			}
			Vector3 vector5 = ((vector3 + vector4) / 2f).normalized;
			Vector3 lhs = this.verts[num] - vector;
			bool flag = Vector3.Dot(vector5, lhs) < 0f;
			if (flag)
			{
				vector5.Scale(new Vector3(-1f, -1f, -1f));
			}
			array[num] = vector5;
			num++;
		}
		this.mesh.normals = array;
		Vector2[] array2 = new Vector2[num2 + 1];
		array2[num2] = new Vector2(0.5f, 0.5f);
		num = 0;
		while (num < num2)
		{
			Vector2 a = new Vector2(this.verts[num].x * 10f, this.verts[num].y * 10f);
			array2[num] = a + array2[num2];
			array2[num].x = Mathf.Clamp(array2[num].x, 0f, 1f);
			array2[num].y = Mathf.Clamp(array2[num].y, 0f, 1f);
			Vector3 vector6 = this.verts[num] * 0.396f + new Vector3(0.5f, 0.5f, 0.5f);
			array2[num] = vector6;
			num++;
		}
		this.mesh.uv = array2;
	}

	private void OnDisable()
	{
		GameObject[] array = this.handles;
		GameObject[] array2 = array;
		for (int i = 0; i < array2.Length; i++)
		{
			GameObject obj = array2[i];
			UnityEngine.Object.DestroyImmediate(obj);
		}
	}

	private void Update()
	{
		for (int i = 0; i < this.verts.Length; i++)
		{
			this.verts[i] = this.handles[i].transform.localPosition;
		}
		this.mesh.vertices = this.verts;
		this.mesh.RecalculateBounds();
		for (int j = 0; j < this.verts.Length - 1; j++)
		{
			this.verts[j] += this.mesh.normals[j] * 0.05f;
		}
		this.mesh.vertices = this.verts;
		this.mesh.RecalculateBounds();
	}
}
