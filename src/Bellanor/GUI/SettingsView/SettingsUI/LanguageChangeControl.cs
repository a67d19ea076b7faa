/*
 * Fills a scrollable list with one LanguageButtonControl per language known to Bootstrap. Start
 * sizes the scroll content from the prefab's slab height before AddLanguages clones and parents
 * the buttons. OnDestroy drops the list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Bellanor
{
	public class LanguageChangeControl :Control 
	{
		public VerticalLayoutGroup parentLayoutGroup;
		public LanguageButtonControl languageButtonPrefab;
		public RectTransform contentPanel;
		public ScrollRect scrollRect;
		
		private float _languageSlabHeight;
		private List<LanguageButtonControl> _languageButtons;

		protected override void Start ()
		{
			base.Start ();
			// Capacity is set to the language count, and because the list is still empty here, the
			// sizing below uses Capacity as the number of buttons to come.
			_languageButtons = new List<LanguageButtonControl>(Bootstrap.instance.languages.Count);

			_languageSlabHeight = languageButtonPrefab.languageBG.rectTransform.sizeDelta.y;
			// Content height = (slab height + spacing) * count. For example, a height of 80,
			// spacing of 10 and 5 languages give 450.
			scrollRect.content.sizeDelta = new Vector2(scrollRect.content.sizeDelta.x,
													   (_languageSlabHeight + parentLayoutGroup.spacing) * _languageButtons.Capacity);

			AddLanguages();
		}

		private void AddLanguages()
		{
			foreach(var lan in Bootstrap.instance.languages as IEnumerable<string>)
			{
				var box = Control.Clone(languageButtonPrefab);
				box.SetParent(contentPanel);
				box.language = lan;
				// Each flag sprite is looked up by the "icon_lang_" prefix plus the language code,
				// so every language needs a matching texture.
				box.languageText.sprite = Game.instance.assets.GetTexture("icon_lang_" + lan);
				_languageButtons.Add(box);
			}
		}

		
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			_languageButtons.Clear();
			_languageButtons = null;
		}
	}
}
