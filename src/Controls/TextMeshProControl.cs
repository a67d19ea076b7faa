/*
 * Wraps the TextMeshProUGUI on the same object with lazy setup. The first access to any wrapper
 * member calls Init, which caches the component and indexes materialsInfo by name so SetMaterial
 * can switch between those materials. Setters write only when the value differs.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	[RequireComponent(typeof(TextMeshProUGUI))]
	public class TextMeshProControl : Control
	{
		[Serializable]
		public struct MaterialInfo
		{
			public Material mat;
			public string name;
		}

		public MaterialInfo[] materialsInfo;

		private bool _hasBeenInit;

		private TextMeshProUGUI _textMeshPro;
		private Dictionary<string, MaterialInfo> _dict = new Dictionary<string, MaterialInfo>();

		public TextMeshProUGUI textMeshProUGUI
		{
			get
			{
				if (!this._hasBeenInit)
				{
					this.Init();
				}

				return this._textMeshPro;
			}
		}

		public string text
		{
			// The getters go through textMeshProUGUI, so they also trigger Init.
			get { return this.textMeshProUGUI.text; }
			set
			{
				if (!this._hasBeenInit)
				{
					this.Init();
				}

				if (this._textMeshPro.text != value)
				{
					this._textMeshPro.text = value;
				}
			}
		}

		public Color color
		{
			get { return this.textMeshProUGUI.color; }
			set
			{
				if (!this._hasBeenInit)
				{
					this.Init();
				}

				if (this._textMeshPro.color != value)
				{
					this._textMeshPro.color = value;
				}
			}
		}

		public float fontSize
		{
			get { return this.textMeshProUGUI.fontSize; }
			set
			{
				if (!this._hasBeenInit)
				{
					this.Init();
				}

				if (this._textMeshPro.fontSize != value)
				{
					this._textMeshPro.fontSize = value;
				}
			}
		}

		public void ForceMeshUpdate()
		{
			if (!this._hasBeenInit)
			{
				this.Init();
			}

			this._textMeshPro.ForceMeshUpdate();
		}

		public void SetMaterial(string name)
		{
			if (!this._hasBeenInit)
			{
				this.Init();
			}

			// Unknown names and entries with no material are ignored; the assignment goes to
			// fontSharedMaterial, not to an instanced copy.
			if (this._dict.ContainsKey(name))
			{
				if (this._textMeshPro.fontSharedMaterial != this._dict[name].mat)
				{
					if (this._dict[name].mat != null)
					{
						this._textMeshPro.fontSharedMaterial = this._dict[name].mat;
					}
				}
			}
		}

		protected override void Start()
		{
			base.Start();
		}

		private void Init()
		{
			if (!this._hasBeenInit)
			{
				this._hasBeenInit = true;

				this._textMeshPro = this.GetComponent<TextMeshProUGUI>();
				// Dictionary.Add throws on a duplicate key, so each entry in materialsInfo needs a
				// distinct name.
				foreach (MaterialInfo info in this.materialsInfo)
				{
					this._dict.Add(info.name, info);
				}
			}
		}
	}
}
