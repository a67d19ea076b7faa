/*
 * Shows one regular hero power as a card: icon, name, tier numeral, formatted description, and a
 * label for leader or unique powers. The card is drawn normally once the hero's level reaches the
 * power's level requirement; until then it is grayed out and shows that level. It reads a
 * HeroSkillInfo pair from data and subscribes to no events.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;
using TMPro;

namespace Bellanor {
	public class DetailHeroSkillControl : SelectableObjectControl {
		public ImageLoader image;
		public Image panel;
		public TextMeshProControl skill;
		public TextMeshProControl skillDescription;
		public TextMeshProControl skillLevel;
		public TextMeshProControl description;
		public TextMeshProUGUI unlockLevel;
		public Material grayMat;
		public Material lightMat;
		public Material desaturate;

		private Material _powersDesaturate;
		public class HeroSkillInfo {
			public Customer.PowerInfo powerInfo;
			public Customer hero;

			public HeroSkillInfo(Customer.PowerInfo pi, Customer h) {
				powerInfo = pi;
				hero = h;
			}
		}
		private Customer hero {
			get {
				if (data != null) {
					return ((HeroSkillInfo)data).hero;
				} else {
					return null;
				}
			}
		}
		private Customer.PowerInfo p {
			get {
				if (data != null) {
					return ((HeroSkillInfo)data).powerInfo;
				} else {
					return null;
				}
			}
		}


		protected override void OnDestroy() {
			base.OnDestroy();
			data = null;
			_powersDesaturate = null;
		}

		protected override void OnUpdateUI() {
			if (data != null) {
				// Copied once per control, so the glow color set below does not change the shared
				// desaturate material.
				if (_powersDesaturate == null) {
					_powersDesaturate = Instantiate<Material>(desaturate);
					_powersDesaturate.SetFloat("_Contrast", 0.5f);
				}
				string description_string = Game.instance.text.GetPowerDescription(p.power);
				bool isPercentage = Utils.FastIndexOf(description_string, "%") >= 0;
				// Percent descriptions show the magnitude as a whole number, for example -0.15
				// becomes 15; others show the raw value.
				description.text = string.Format(description_string, (isPercentage ? Mathf.Abs(Mathf.RoundToInt((float)p.power.modifierValue * 100)).ToString() : p.power.modifierValue.ToString()));

				string lastChar = p.power.uid.Substring(p.power.uid.Length - 1);
				int tier = 0;
				bool isInt = System.Int32.TryParse(lastChar, out tier);
				// A trailing digit gives the tier and selects the tier-1 icon, for example "abc2"
				// loads "abc1".
				image.LoadAsync(isInt ? p.power.uid.Substring(0, p.power.uid.Length - 1) + "1" : p.power.uid);

				// The leader check runs first, so a leader power never gets the unique label; a
				// uid with no trailing digit counts as unique.
				if (p.power.condition == "leader") {
					skillDescription.text = Game.instance.text.GetText("power_condition_leader");
					skillDescription.SetMaterial("leader");
				} else if (!isInt) {
					skillDescription.text = Game.instance.text.GetText("power_condition_unique");
					skillDescription.SetMaterial("unique");
				} else {
					skillDescription.text = string.Empty;
				}
				skill.text = Game.instance.text.GetPowerName(p.power);
				skillLevel.text = Utils.FormatToRoman(tier);

				if (p.levelReq <= hero.Level) {
					unlockLevel.text = string.Empty;
					skill.SetMaterial("normal");
					skillLevel.SetMaterial("normal");
					description.SetMaterial("normal");
					image.SetMaterial(null);
					panel.material = lightMat;
				} else {
					_powersDesaturate.SetColor("_GlowColor", new Color(0f, 0f, 0f, 0f));
					// Label and level are joined with no separator, so any spacing must come from
					// the text itself.
					unlockLevel.text = string.Format("{0}{1}", Game.instance.text.GetText("skill_unlock_level"), p.levelReq.ToString());
					skill.SetMaterial("disabled");
					skillLevel.SetMaterial("disabled");
					description.SetMaterial("disabled");
					image.SetMaterial(_powersDesaturate);
					panel.material = grayMat;
				}
			}
		}
	}
}
