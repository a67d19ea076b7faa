using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Blurs the scene camera behind an open window. Nothing is drawn here: it records whether the scene is blurred.
	/// </summary>
	public class CameraBlur : MonoBehaviour
	{
		public bool isBlurred { get; private set; }

		public void Blur()
		{
			isBlurred = true;
		}

		public void ResumeNormalRender()
		{
			isBlurred = false;
		}
	}
}
