/*
 * Shows one PvP power of a hero as a selectable card: its name with a tier numeral, a formatted
 * description, its activation chance, and the positions it targets. The card is drawn either as
 * locked, with what the hero still needs to unlock it, or as unlocked, with the hero's current
 * choice highlighted. The data setter moves a handler on the hero's PvpPower change event from the
 * old hero to the new one, so each change re-runs UpdateUI, which ends by redrawing the target
 * grid in UpdateGrid. Clicking only sends a server command; the highlight is refreshed through the
 * change event, not by the click itself.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using Bellanor;
using TMPro;

namespace Bellanor {
	public class DetailHeroPvpSkillControl : SelectableObjectControl {
		public ButtonController selectionButton;
		public ImageLoader image;
		public Image background;
		public TextMeshProControl skill;
		public TextMeshProControl skillLevel;
		public TextMeshProControl description;
		public TextMeshProUGUI triggerChance;
		public TextMeshProUGUI unlockLevel;
		public TextMeshProUGUI suggestedSlots;
		public Image lockedImage;
		public Image selectedImage;
		public Image selectedBackground;
		public RectTransform gridPanel;
		public DetailHeroPvpSkillGridBlockControl[] blocks;
		public Color grayColor;
		public Color unlockBackgroundColor;
		public Material grayMat;
		public Material lightMat;
		public Material selectedMat;
		public Material desaturate;

		private Material _powersDesaturate;

		/// <summary>
		/// When set, the card always draws as unlocked with the "unlock" styling and no selection
		/// highlight, and its button stays disabled whatever the story progress.
		/// </summary>
		public bool isUnlockMode;
		public override object data {
			get {
				return base.data;
			}
			// The unsubscribe reads hero from the old data, so it must run before base.data is
			// replaced; otherwise the handler would stay attached to the previous hero's event.
			set {
				if (data != null) {
					hero.PvpPower.onChange -= OnPvpPowerChange;
				}
				base.data = value;
				if (data != null) {
					hero.PvpPower.onChange += OnPvpPowerChange;
				}
			}
		}
		/// <summary>
		/// Payload expected in data; the hero and p accessors cast data to this type.
		/// </summary>
		public class HeroPvpSkillInfo {
			public Customer.PvpPowerInfo pvpPowerInfo;
			public Customer hero;

			public HeroPvpSkillInfo(Customer.PvpPowerInfo pi, Customer h) {
				pvpPowerInfo = pi;
				hero = h;
			}
		}
		private Customer hero {
			get {
				if (data != null) {
					return ((HeroPvpSkillInfo)data).hero;
				} else {
					return null;
				}
			}
		}
		private Customer.PvpPowerInfo p {
			get {
				if (data != null) {
					return ((HeroPvpSkillInfo)data).pvpPowerInfo;
				} else {
					return null;
				}
			}
		}


		protected override void Start() {
			base.Start();
			selectionButton.onClick.AddListener(OnSelectPower);
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			selectionButton.onClick.RemoveListener(OnSelectPower);
			// Assigning null goes through the setter, which detaches the PvpPower handler from the
			// hero.
			data = null;
			_powersDesaturate = null;
		}

		private void OnSelectPower() {
			if (data != null) {
				if (hero.Story >= p.storyReq) {
					// The power is identified to the server by its story requirement, the same
					// number the selected check compares against hero.PvpPower.
					Game.instance.ServerSend("command", "PvpSetHeroPower", "hero", hero.Uid, "power", p.storyReq);
				}
			}
		}

		private void OnPvpPowerChange(object sender, CallbackArg e) {
			UpdateUI();
		}

		protected override void OnUpdateUI() {
			if (data != null) {
				name = string.Format("{0}{1}", "DetailHeroPvpSkillControl", p.storyReq);
				selectionButton.interactable = hero.Story >= p.storyReq && !isUnlockMode;
				// Created lazily, once per control, so setting its glow color for locked cards
				// does not touch the shared desaturate material.
				if (_powersDesaturate == null) {
					_powersDesaturate = Instantiate<Material>(desaturate);
					_powersDesaturate.SetFloat("_Contrast", 0.5f);
				}
				string description_string = Game.instance.text.GetPvpPowerDescription(p.pvpPowerData);
				bool isPercentage = Utils.FastIndexOf(description_string, "%") >= 0;
				// Shows the size of the change from 1 as a whole percent: 1.25 gives 125 - 100 =
				// 25, and 0.8 gives 100 - 80 = 20.
				int intModifierValue = p.pvpPowerData.value > 1 ? Mathf.RoundToInt(p.pvpPowerData.value * 100) - 100 : 100 - Mathf.RoundToInt(p.pvpPowerData.value * 100);
				description.text = string.Format(description_string, (isPercentage ? intModifierValue.ToString() : p.pvpPowerData.value.ToString()));


				// A trailing digit is the tier: "abc3" loads the icon "abc1" and shows tier III.
				// Without a digit the full uid is used and TryParse leaves tier at 0.
				string lastChar = p.pvpPowerData.uid.Substring(p.pvpPowerData.uid.Length - 1);
				int tier = 0;
				bool isInt = System.Int32.TryParse(lastChar, out tier);
				image.LoadAsync(isInt ? p.pvpPowerData.uid.Substring(0, p.pvpPowerData.uid.Length - 1) + "1" : p.pvpPowerData.uid);
				string romanTier = Utils.FormatToRoman(tier);
				skillLevel.text = romanTier;
				skill.text = string.Format("{0} {1}", Game.instance.text.GetPvpPowerName(p.pvpPowerData), romanTier);
				selectedImage.gameObject.SetActive(false);
				selectedBackground.gameObject.SetActive(false);

				if (p.storyReq <= hero.Story || isUnlockMode) {
					triggerChance.text = string.Format("{0} {1}%", Game.instance.text.GetText("activation"), p.pvpPowerData.probability * 100f);
					unlockLevel.text = string.Empty;
					skill.SetMaterial(isUnlockMode ? "unlock" : "normal");
					skillLevel.SetMaterial(isUnlockMode ? "unlock" : "normal");
					description.SetMaterial(isUnlockMode ? "unlock" : "normal");
					image.SetMaterial(null);
					// This card is the hero's current choice when hero.PvpPower, cast to long,
					// equals this power's story requirement.
					background.material = isUnlockMode ? null : ((long)hero.PvpPower == p.storyReq ? selectedMat : lightMat);
					background.color = isUnlockMode ? unlockBackgroundColor : Color.white;
					skill.color = Color.white;
					gridPanel.gameObject.SetActive(true);
					suggestedSlots.gameObject.SetActive(true);
					lockedImage.gameObject.SetActive(false);
					selectedImage.gameObject.SetActive(!isUnlockMode && (long)hero.PvpPower == p.storyReq);
					selectedBackground.gameObject.SetActive(!isUnlockMode && (long)hero.PvpPower == p.storyReq);

				} else {
					_powersDesaturate.SetColor("_GlowColor", new Color(0f, 0f, 0f, 0f));
					gridPanel.gameObject.SetActive(false);
					suggestedSlots.gameObject.SetActive(false);
					lockedImage.gameObject.SetActive(true);
					triggerChance.text = string.Format("{0} {1}%", Game.instance.text.GetText("activation"), p.pvpPowerData.probability * 100f);
					// The unlocking quest id is the hero uid followed by the story requirement in
					// two digits, for example 3 becomes "03".
					QuestData unlockQuest = Game.instance.data.FindQuest(hero.Uid.value + string.Format("{0:00}", p.storyReq));
					// If the hero's level is still below the quest's level, the level is shown;
					// otherwise the mission number is shown as a Roman numeral.
					if (hero.Level < unlockQuest.level) {
						unlockLevel.text = string.Format(Game.instance.text.GetText("require_lv"), unlockQuest.level);
					} else {
						unlockLevel.text = string.Format(Game.instance.text.GetText("complete_character_mission"), Utils.FormatToRoman((int)p.storyReq));
					}
					skill.SetMaterial("disabled");
					skillLevel.SetMaterial("disabled");
					description.SetMaterial("disabled");
					image.SetMaterial(_powersDesaturate);
					background.material = grayMat;
					background.color = grayColor;
					skill.color = new Color(1f, 1f, 1f, .75f);
				}
				UpdateGrid();
			}
		}

		/// <summary>
		/// Lights the blocks for the hero's position and each target offset, then writes the range
		/// of slots the hero can stand in so that every offset stays on the grid (indices 0 to 4).
		/// </summary>
		private void UpdateGrid() {
			foreach (DetailHeroPvpSkillGridBlockControl block in blocks) {
				block.gameObject.SetActive(false);
			}
			bool enemies = p.pvpPowerData.targetTeam == "ally";
			// Offsets are a comma-separated list of integers relative to the hero; 0 means the
			// hero targets itself.
			string[] offsets = p.pvpPowerData.targetOffsets.Split(',');
			List<int> offsetsList = new List<int>();
			for(var i = 0; i < offsets.Length; i++){
				offsetsList.Add(Convert.ToInt32(offsets[i]));
			}
			int maxOneSide = 0;
			int maxPositive = 0;
			int maxNegative = 0;
			int startIndex = 2;
			bool selfTargeting = false;
			foreach(int num in offsetsList){
				if(num == 0){
					selfTargeting = true;
				}
				// Strictly greater, so of two offsets with equal magnitude the first one listed is
				// kept.
				if (Math.Abs(num) > Math.Abs(maxOneSide)) {
					maxOneSide = num;
				}
				if(num > maxPositive && num > 0){
					maxPositive = num;
				}
				if(num < maxNegative && num < 0){
					maxNegative = num;
				}
			}
			// The hero sits at index 2 unless an offset reaches past 2. Offset 3 moves it to 4 - 3
			// = 1, so the target lands on 4, and offset -3 moves it to 3, so the target lands on
			// 0.
			if (Math.Abs(maxOneSide) > 2) {
				if (maxOneSide > 0) {
					startIndex = 4 - maxOneSide;
				} else {
					startIndex = Math.Abs(maxOneSide);
				}
			}
			//logic for suggested slots
			string suggestedStringOptions = string.Empty;
			int minSuggestedSlot = 0;
			int maxSuggestedSlot = 4;
			// For "-1,1,3": min is 1 and max is 4 - 3 = 1, so a single slot, "2", is shown. For
			// "1,2" the range is 0 to 2, shown as "1-3". With no nonzero offsets it stays "1-5".
			if (maxPositive > 0) {
				minSuggestedSlot = maxNegative < 0? Math.Abs(maxNegative) : 0;
				maxSuggestedSlot = 4 - maxPositive;
			} else if (maxNegative < 0) {
				minSuggestedSlot = Math.Abs(maxNegative);
				maxSuggestedSlot = 4;
			}
			suggestedStringOptions = minSuggestedSlot != maxSuggestedSlot ? string.Format("{0}-{1}",minSuggestedSlot+1, maxSuggestedSlot+1) : (minSuggestedSlot+1).ToString();
			suggestedSlots.text = string.Format(Game.instance.text.GetText("suggested_slots"), suggestedStringOptions);

			//logic for positioning blocks in grid
			for(var i = 0; i < offsetsList.Count; i++){
				int blockIndex = startIndex + offsetsList[i];
				blocks[blockIndex].gameObject.SetActive(true);
				blocks[blockIndex].isAlly = enemies;
				blocks[blockIndex].isHero = false;
				blocks[blockIndex].disableHero = false;
			}
			// Set after the offset loop, so when offset 0 is listed the hero flags overwrite that
			// entry's settings.
			blocks[startIndex].gameObject.SetActive(true);
			blocks[startIndex].isHero = true;
			blocks[startIndex].disableHero = !selfTargeting;
			blocks[startIndex].isAlly = enemies;

			// Every block is refreshed, including the ones just hidden.
			for (var i = 0; i < blocks.Length; i++) {
				blocks[i].UpdateBlock();
			}
		}
	}
}
