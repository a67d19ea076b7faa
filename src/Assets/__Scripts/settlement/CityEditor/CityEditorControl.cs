using System;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The city editor window: customization cards of the city's buildings, filtered by kind.
	/// </summary>
	public class CityEditorControl : Control
	{
		/// <summary>
		/// True while the editor is open (the city map then focuses the building being changed).
		/// </summary>
		public static bool IS_VISIBLE;

		/// <summary>
		/// Fired when a selected customization card is unselected.
		/// </summary>
		public static Action<CityCustomizationData> onUnselect;

		public CityEditorFiltersControl filters;
		public CityEditorCardsControl cards;
		public ButtonController exitButton;
		public TextMeshProUGUI emptyText;

		int _cardsInCategory;

		public int cardsInCategory
		{
			get { return _cardsInCategory; }
			set
			{
				_cardsInCategory = value;
				if (emptyText != null)
				{
					emptyText.gameObject.SetActive(value == 0);
				}
			}
		}

		protected override void Initialize()
		{
			base.Initialize();
			IS_VISIBLE = true;
			cards.editorControl = this;
			filters.RefreshCallback += OnRefresh;
			exitButton.onClick.AddListener(OnExit);
		}

		protected override void Start()
		{
			base.Start();
			cards.RefreshItems();
		}

		protected override void Shutdown()
		{
			IS_VISIBLE = false;
			filters.RefreshCallback -= OnRefresh;
			exitButton.onClick.RemoveListener(OnExit);

			ViewCityEditor view = Game.instance.views.GetView<ViewCityEditor>();
			if (view != null)
			{
				view.ViewClose();
			}
			base.Shutdown();
		}

		void OnRefresh()
		{
			cards.RefreshItems();
		}

		void OnExit()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}
	}
}
