namespace Bellanor
{
	/// <summary>
	/// Opens ModuleControl as a fullscreen window; the view closes with it. A selected card opens its detail
	/// (DetailModuleControl: buy, place from limbo, upgrade); a shop floor or wall card opens the shop editor instead
	/// (ShopEditorControl.Close undoes that opening).
	/// </summary>
	public class ViewModules : View
	{
		public ModuleControl modulePrefab;
		public ShopEditorControl shopEditorPrefab;

		ModuleControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<ModuleControl>(modulePrefab, false);
			_control.onModuleCardSelected += OnModuleCardSelected;
			_control.Attach();
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		void OnModuleCardSelected(object data)
		{
			ShopCustomizationData customization = data as ShopCustomizationData;
			if (customization != null)
			{
				OpenShopEditor(customization);
				return;
			}

			ViewDetail detail = Game.instance.views.ViewCreate<ViewDetail>();
			detail.module = data;
			detail.ViewShow();
		}

		void OpenShopEditor(ShopCustomizationData customization)
		{
			ShopEditorControl editor = Control.Clone<ShopEditorControl>(shopEditorPrefab, false);
			ViewClose();

			Game.instance.views.GetLayoutView<ViewShop>().mode = ViewShop.ShopMode.eEditMode;
			Game.instance.playerHud.ShowUI(false, true);
			Game.instance.playerHud.shortMenu++;

			WindowManager.instance.AddUIHudControl(editor);
			editor.selectedData = customization;
		}

		protected override void OnViewShutdown()
		{
			if (_control != null)
			{
				_control.onModuleCardSelected -= OnModuleCardSelected;
			}
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
