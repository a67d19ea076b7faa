/*
 * Holds a discipline image loader and a level text field, adding no behavior of its own.
 */
using UnityEngine;

namespace Bellanor
{
	public class WorkerDisciplineControl : Control
	{
		public ImageLoader disciplineImage;
		public TMPro.TextMeshProUGUI disciplineLevel;

		override protected void Initialize()
		{
			base.Initialize();
		}
		
		override protected void Shutdown()
		{
			base.Shutdown();
		}
	}
}
