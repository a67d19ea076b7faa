namespace Bellanor
{
	public class ViewFusion : View
	{
		public FusionControl fusionPrefab;

		public Slot fusionSlot;
	
		protected override void OnViewShow()
		{
			base.OnViewShow();
			
			FusionControl control = Control.Clone<FusionControl>( fusionPrefab, false);
			control.slot = fusionSlot;
			
			// Block pooling until the end of the fusion animation
			WindowManager.instance.SetFullScreenWindow(control, false, true);
		}
	}
}
