using System.Linq;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Blurs the scene camera behind an open window. Nothing is drawn here: it records whether the scene is blurred, and the
	/// world's cameras stop while a window blurs it (the world views read it: the shop hides its customers, who walk out after a sale).
	/// </summary>
	public class CameraBlur : MonoBehaviour
	{
		public bool isBlurred { get; private set; }

		public void Blur()
		{
			isBlurred = true;
			UpdateWorldCameras();
		}

		public void ResumeNormalRender()
		{
			isBlurred = false;
			UpdateWorldCameras();
		}

		static void UpdateWorldCameras()
		{
			bool render = !FindObjectsOfType<CameraBlur>().Any(b => b.isBlurred);
			foreach (IsoCamera iso in FindObjectsOfType<IsoCamera>())
			{
				Camera camera = iso.GetComponent<Camera>();
				if (camera != null)
				{
					camera.enabled = render;
				}
			}
		}
	}
}
