/*
 * Draws one trade-category button from a Filter held in the base control's data. Initialize and
 * Shutdown pair up the click listener, OnUpdateUI paints icon, tint and enabled state, and OnClick
 * selects the button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class TradeFilterControl : SelectableObjectControl
	{
		public Image filterImage;
		public ButtonController selectionButton;
		public Color transparent;
		public Material desaturate;

		private Material _desaturate;

		private bool _isStarted;
		public enum Mode
		{
			Recent = 0,
			Popular = 1,
			Item = 2,
		}

		public class Filter
		{
			public Mode mode;
			public string type;
			public bool isEnabled = true;

			public Filter() {}
			public Filter(Mode mode, string type) {
				this.mode = mode;
				this.type = type;
			}
		}

		public Filter filter
		{
			get {
				return (Filter)data;
			}
		}

		protected override void Initialize ()
		{
			base.Initialize ();

			selectionButton.onClick.AddListener (OnClick);

			// The tinted copy of the desaturate material is made only once and kept across
			// Initialize/Shutdown cycles, so only this control's copy carries the transparent
			// colour.
			if (_desaturate == null) {
				_desaturate = Instantiate (desaturate) as Material;
				_desaturate.SetColor("_Color", transparent);
			}
		}

		protected override void Shutdown ()
		{
			base.Shutdown ();

			selectionButton.onClick.RemoveListener (OnClick);

			_isStarted = false;
			filterImage.sprite = null;
		}

		protected override void OnUpdateUI ()
		{
			_isStarted = true;
			filterImage.sprite = Game.instance.assets.GetTexture("itemtype_" + filter.type);
			filterImage.color = selected ? Color.green : Color.white;
			filterImage.material = filter.isEnabled ? null : _desaturate;
			selectionButton.interactable = filter.isEnabled;
			this.name = "filter_" + filter.type;
		}

		protected override void OnSelectedChange ()
		{
			base.OnSelectedChange ();

			// Redraws only after OnUpdateUI has run at least once; Shutdown clears the flag, so a
			// selection change on a pooled control with no filter yet does nothing.
			if (!_isStarted) {
				return;
			}

			UpdateUI ();
		}

		private void OnClick() {
			// Clicking an already selected filter does nothing, so a filter can't be deselected
			// from here; another choice must replace it.
			if (!selected) {
				selected = true;
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
			}
		}
	}
}
