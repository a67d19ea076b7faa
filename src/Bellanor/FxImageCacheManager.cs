/*
 * Renders queued sprite and material pairs into a ring of render textures, one per frame, through
 * a camera that stays active only while there is work. UpdateCache queues a request and returns
 * the texture it is expected to land in. Update takes the oldest request, advances the ring and
 * points the camera at that texture.
 */
using System.Collections.Generic;
using UnityEngine;

public class FxImageCacheManager : MonoBehaviour
{
	public Camera cam;
	public SpriteRenderer spriteRenderer;
	public RenderTexture[] renderTextures;
	
	private int _currentCacheId = 0;
	private List<RenderInfo> _imagesToRender = new List<RenderInfo>();
	private int _numFrameToStopRender;
	
	private struct RenderInfo
	{
		public string renderId;
		public Material mat;
		public Sprite sprite;

		public RenderInfo(string id, Material material, Sprite inSprite)
		{
			renderId = id;
			mat = material;
			sprite = inSprite;
		}
	}
	
	private void Start () {
		
	}
	
	private void Update () {
		if (_imagesToRender.Count > 0)
		{
			var temp = _imagesToRender[0];
			cam.gameObject.SetActive(true);
			_currentCacheId++;
			if (_currentCacheId >= renderTextures.Length)
				_currentCacheId = 0;
			cam.targetTexture = renderTextures[_currentCacheId];
			spriteRenderer.sprite = temp.sprite;
			spriteRenderer.material = temp.mat;

			_imagesToRender.Remove(temp);
			_numFrameToStopRender = 3;
		}
		else
		{
			_numFrameToStopRender--;
			if (_numFrameToStopRender < 0)
				cam.gameObject.SetActive(false);
		}
	}

	public RenderTexture UpdateCache(string imageId, Material mat, Sprite sprite)
	{
		_imagesToRender.Add(new RenderInfo(imageId, mat, sprite));
		// With 4 textures, index 1 and an empty queue, the new entry is first in line and gets
		// texture 2, which is the one Update picks next.
		return renderTextures[(_currentCacheId + _imagesToRender.Count) % renderTextures.Length];
	}
	
}
