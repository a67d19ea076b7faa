/*
 * Captures the current screen as a JPEG under the persistent data path and passes it with a
 * localized caption to BellanorNative.ShareImage, reporting the outcome through
 * OnShareScreenshotDone. Share starts a coroutine when sharing is supported and otherwise reports
 * false at once. Success sets a flag that Update turns into a callback with true on a later frame.
 * An exception while capturing or sharing is logged and reported as false.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Bellanor
{
	public class ScreenshotHelper : MonoBehaviour
	{
		public Action<bool>	OnShareScreenshotDone;
		
		public static ScreenshotHelper instance	{ get; private set; }
		
		public static bool	SupportShare
		{
			get
			{	
				return BellanorNative.SupportShareImage;
			}
		}
		
		private bool	_shareScreenshotDone = false;
		
		private void Awake()
		{
			instance = this;
		}
		
		public void Share()
		{
			if (SupportShare)
			{
				StartCoroutine(ShareCoroutine());
			}
			else
			{
				OnShareScreenshotDone(false);
			}
		}
		
		private void Update()
		{
			if (_shareScreenshotDone)
			{
				_shareScreenshotDone = false;
				Utils.Fire(OnShareScreenshotDone, true);
			}
		}
		
		private	IEnumerator ShareCoroutine()
		{
			// ReadPixels must run after the frame has finished rendering, so the capture waits for
			// end of frame.
			yield return new WaitForEndOfFrame();
			try
			{
				string fileName = "shopheroes.jpg";
				string path = Path.Combine(Application.persistentDataPath, fileName);
				string text = Game.instance.text.GetText("share_screenshot");
				Logger.Log(LogCategory.Game, "screenshot file: {0}", path);
			
				Texture2D screenImage = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
				screenImage.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
				
				byte[] bytes = screenImage.EncodeToJPG();
				// The texture is destroyed once its JPEG bytes exist, so it is not kept after the
				// capture.
				Destroy(screenImage);
				screenImage = null;
				
				File.WriteAllBytes(path, bytes);
				
				BellanorNative.ShareImage(path, text);
			
				_shareScreenshotDone = true;
			}
			catch (Exception e)
			{
				Logger.Log(LogCategory.Game, "screenshot exeception: {0}", e.ToString());
				OnShareScreenshotDone(false);
			}
		}
	}
}
