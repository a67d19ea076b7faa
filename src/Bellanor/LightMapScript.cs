/*
 * Stores the lightmap assignments of child mesh renderers together with lightmap textures, and
 * reapplies them when the object wakes. Ticking FillData in the editor makes the next gizmo draw
 * capture each child MeshRenderer that has a lightmap, then clears the flag. Awake puts the stored
 * textures into the first slots of the scene lightmap array and restores each renderer's index and
 * scale-offset.
 */
using UnityEngine;

[ExecuteInEditMode]
public class LightMapScript : MonoBehaviour
{
	[System.Serializable]
	private struct RendererInfo
	{
		public Renderer renderer;
		public int lightmapIndex;
		public Vector4 lightmapOffsetScale;
	}
	
	public bool FillData;

	[SerializeField]
	private RendererInfo[] renderersInfo;
	[SerializeField]
	private Texture2D[] lightmaps;

	void OnDrawGizmos()
	{

		if(FillData)
		{

			MeshRenderer[] ts = transform.GetComponentsInChildren<MeshRenderer>();
			System.Collections.Generic.List<RendererInfo> infos = new System.Collections.Generic.List<RendererInfo>();
			foreach (MeshRenderer r in ts) {
				
				if(r.lightmapIndex != -1)
				{
					RendererInfo info;
					info = new RendererInfo();
					info.renderer = r;
					info.lightmapOffsetScale = r.lightmapScaleOffset;
					info.lightmapIndex = r.lightmapIndex;
					
					infos.Add(info);

				}

			}

			renderersInfo = infos.ToArray();
			FillData = false;
		}

	}

	void Awake()
	{
		if(renderersInfo == null || renderersInfo.Length == 0)
			return;
		
		// The array is as long as the larger of the two lists, so with 2 scene lightmaps and 3
		// stored ones, slots 0 to 2 all take stored textures.
		LightmapData[] lightmapDatas = new LightmapData[Mathf.Max(LightmapSettings.lightmaps.Length, lightmaps.Length)];
		LightmapSettings.lightmaps.CopyTo(lightmapDatas, 0);
		
		for (int i = 0; i < lightmaps.Length; i++) {
			
			lightmapDatas[i] = new LightmapData();
			lightmapDatas[i].lightmapColor = lightmaps[i];
			
		}
		
		ApplyLights(renderersInfo, lightmaps.Length);
		LightmapSettings.lightmaps = lightmapDatas;
		if(Application.isPlaying)
		{
			var lights = transform.GetComponentsInChildren<Light>();
			foreach (var light in lights) {
				if(light.bounceIntensity > 0)
					light.enabled = false;
			}
		}
	}
	
	static void ApplyLights(RendererInfo[] infos, int lightmapOffsetIndex)
	{
		for (int i=0;i<infos.Length;i++) {
			
			RendererInfo info = infos[i];
			info.renderer.lightmapIndex = info.lightmapIndex;
			info.renderer.lightmapScaleOffset = info.lightmapOffsetScale;
			
		}
		
	}
	
}
