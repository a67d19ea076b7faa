/*
 * A panel button whose selected state drives its font size, background material and a select or
 * deselect animation. Clicking selects it; nothing in this class clears it except the public
 * Deselect.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class PanelButtonControl : Control
	{
		public TextMeshProUGUI buttonText;
		public Image backgroundImage;
		public Material uiSelectedMaterial;
		public Material uiDeselectedMaterial;

		public Animation anim;
		public AnimationClip selectAnim;
		public AnimationClip deselectAnim;

		public Button panelButton;

		private bool _selected;
		public bool preSelected;

		public bool selected
		{
			get { return _selected; }
			set
			{
				_selected = value;

				if (_selected)
				{
					this.buttonText.fontSize = 24;
					this.backgroundImage.material = this.uiSelectedMaterial;

					this.anim.Play(this.selectAnim.name);
				}
				else
				{
					this.buttonText.fontSize = 18;
					this.backgroundImage.material = this.uiDeselectedMaterial;

					this.anim.Play(this.deselectAnim.name);
				}
			}
		}

		protected override void Start()
		{
			base.Start();

			this.panelButton.onClick.AddListener(this.Select);

			// For a pre-selected button, the select clip's state is moved to its end with speed
			// zero before the setter plays it, and then speed goes back to 1. This shows the
			// selected pose without running the transition. The flag is cleared, so this happens
			// once.
			if (this.preSelected)
			{
				this.preSelected = false;

				float endTime = this.selectAnim.length;
				this.GetComponent<Animation>()[this.selectAnim.name].time = endTime;
				this.GetComponent<Animation>()[this.selectAnim.name].speed = 0.0f;
				this.selected = true;
				this.GetComponent<Animation>()[this.selectAnim.name].speed = 1.0f;
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			this.panelButton.onClick.RemoveListener(this.Select);
		}

		private void Select()
		{
			// The guards keep a repeated click from replaying the select animation.
			if (!this.selected)
			{
				this.selected = true;
			}
		}

		public void Deselect()
		{
			if (this.selected)
			{
				this.selected = false;
			}
		}
	}
}
