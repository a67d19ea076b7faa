/*
 * A radial fill that grows over timeToFill seconds. StartTimer loads the inner image, moves the
 * timer under the mouse and enables it; OnEnable restarts the elapsed time and OnDisable empties
 * the fill.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class RoundTimer : MonoBehaviour
	{
		public Image imageToFill;
		public ImageLoader innerImage;
		public Camera popupCam;

		public float timeToFill = 1.0f;

		private float _totalTime;

		void OnEnable()
		{
			this._totalTime = 0f;
		}

		void OnDisable()
		{
			this.imageToFill.fillAmount = 0f;
		}

		void Update()
		{
			this._totalTime += Time.deltaTime;
			// The fill starts at 0.05; for example, with timeToFill 2 the fill is 0.55 after 1 s.
			this.imageToFill.fillAmount = (this._totalTime / this.timeToFill) + 0.05f;
		}

		public void PlaceOverMouse()
		{
			Vector3 newPos = popupCam.ScreenToWorldPoint(Input.mousePosition);
			this.transform.position = new Vector3(newPos.x, newPos.y, 0);
		}

		public void StartTimer(string imageToLoad, float time)
		{
			innerImage.LoadImmediate(imageToLoad);
			PlaceOverMouse();

			this.timeToFill = time;
			// If the object is already active, OnEnable does not run again, so the elapsed time
			// carries on from where it was.
			this.gameObject.SetActive(true);
		}
	}
}
