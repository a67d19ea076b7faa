namespace Bellanor
{
	/// <summary>
	/// Opens WorkerControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewWorkers : View
	{
		public WorkerControl workerPrefab;

		WorkerControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<WorkerControl>(workerPrefab, false);
			_control.onWorkerSelected += OnWorkerSelected;
			_control.Attach();
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			if (_control != null)
			{
				_control.onWorkerSelected -= OnWorkerSelected;
			}
			_control = null;
		}

		// a selected worker card shows the worker's detail (as WorkerCardControl's info does)
		void OnWorkerSelected(object selected)
		{
			Worker worker = selected as Worker;
			if (worker != null)
			{
				ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
				viewDetail.worker = worker;
				viewDetail.ViewShow();
			}
		}
	}
}
