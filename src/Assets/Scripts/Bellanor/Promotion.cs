/*
 * Network-synced promotion with a display window, localized texts, images and a list of actions.
 * getText chooses a text entry for the game's current language and falls back to the default
 * language. isValid checks the begin/end strings against the local clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Promotion : NetworkObject
	{
		
		/// <summary>
		/// Not filled anywhere in this class. It starts empty for each instance.
		/// </summary>
		public Dictionary<String, Texture2D> textures = new Dictionary<String, Texture2D>();
		
		[NetworkObjectAttributeAlias("name")]
		public String name;

		[NetworkObjectAttributeAlias("order")]
		public Int64 order;

		[NetworkObjectAttributeAlias("region")]
		public String region;

		[NetworkObjectAttributeAlias("platform")]
		public String platform;

		[NetworkObjectAttributeAlias("begin")]
		public String begin;

		[NetworkObjectAttributeAlias("end")]
		public String end;

		[NetworkObjectAttributeAlias("texts")]
		public List<object> texts;

		[NetworkObjectAttributeAlias("images")]
		public List<object> images;

		[NetworkObjectAttributeAlias("actions")]
		public FieldList<PromotionAction> actions;
		
		public String getText(int index) {
			
			// An index at or past the end of the list yields an empty string instead of throwing.
			if (texts.Count <= index)
			{
				return String.Empty;
			}
			
			// Each entry is expected to be a dictionary keyed by upper-case language codes. An
			// entry of any other type yields an empty string.
			Dictionary<String, object> text = texts[index] as Dictionary<String, object>;
			
			if(text != null)
			{
				String textLanguageString = Game.instance.currentLanguage.ToUpper();

				if (text.ContainsKey(textLanguageString))
				{
					return text[textLanguageString] as String;
				}	
				else
				{
					// nothing available in desired language so just return the backup language string
					return text[Game.instance.defaultLanguage.ToUpper()] as String;		
				}
			}
			
			return String.Empty;
		}
		
		public Boolean isValid
		{
			get
			{
				// Both bounds are parsed with Convert.ToDateTime and converted to local time, then
				// compared strictly, so the exact begin and end instants count as invalid.
				DateTime startTime = Convert.ToDateTime(this.begin).ToLocalTime();
				DateTime endTime   = Convert.ToDateTime(this.end).ToLocalTime();
				return (startTime < DateTime.Now) && (DateTime.Now < endTime);
			}
		}
	}
}
