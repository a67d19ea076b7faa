/*
 * Clones dialogPrefab at init and shows it full screen; the write-only visitor setter forwards to
 * that clone.
 */
namespace Bellanor
{
	public class ViewDialog : View
	{
		public DialogControl dialogControl { get; set; }

		public Visitor visitor
		{
			set
			{
				// A visitor assigned while dialogControl is null is discarded.
				if (dialogControl != null)
				{
					dialogControl.visitor = value;
				}
			}
		}

		public DialogControl dialogPrefab;

		protected override void OnViewInit()
		{
			base.OnViewInit();

			dialogControl = Control.Clone<DialogControl>(dialogPrefab, false);
			WindowManager.instance.SetFullScreenWindow(dialogControl, false, false);
		}
	}
}
