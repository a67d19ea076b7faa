using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Keeps a camera at the aspect ratio WindowManager forces (0 = the screen's own ratio). Nothing is drawn here:
	/// the camera keeps the ratio it is given. Registers itself with Bootstrap while enabled so WindowManager finds it.
	/// </summary>
	[RequireComponent(typeof(Camera))]
	public class CameraAspectRatio : MonoBehaviour
	{
		public float forcedRatio { get; private set; }

		void OnEnable()
		{
			Bootstrap.RegisterObject(Bootstrap.ObjectCacheType.ActiveCameraApsectRatio, this);
		}

		void OnDisable()
		{
			Bootstrap.UnRegisterObject(Bootstrap.ObjectCacheType.ActiveCameraApsectRatio, this, false);
		}

		public void UpdateRatio(float ratio)
		{
			forcedRatio = ratio;
		}
	}
}
