using UnityEngine;

/// Scrolls the UVs of one material on the renderer; the target material index can be set (for when a mesh has multiple materials).

public class AnimatedUvs : MonoBehaviour
{
	public int materialIndex = 0;
	public Vector2 uvAnimationRate = new Vector2(1.0f, 0.0f);
	public string textureName = "_MainTex";
	public float alpha = 1.0f;

	Vector2 uvOffset = Vector2.zero;
	
	void LateUpdate()
	{
		// The offset keeps growing while the renderer is disabled, so scrolling resumes where it
		// would have been, not where it stopped.
		uvOffset += (uvAnimationRate * Time.deltaTime);
		
		if ( GetComponent<Renderer>().enabled )
		{
			GetComponent<Renderer>().materials[materialIndex].SetTextureOffset( textureName, uvOffset );
			GetComponent<Renderer>().materials[materialIndex].color = new Vector4(1,1,1,alpha);
			GetComponent<Renderer>().material.color = new Vector4(1,1,1,alpha);
		}
	}
}
