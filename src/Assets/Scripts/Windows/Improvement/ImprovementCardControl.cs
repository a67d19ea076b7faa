/*
 * Fills an improvement card from the city's improvement lists, showing one of three states: an
 * unknown, greyed-out card when the improvement's uid is in neither the next nor the current list;
 * a capped card when it is current but not next; or an upgradeable card. The upgradeable card
 * shows level progress from the family's investment, the first unlock and a per-click gold amount.
 * OnUpdateUI rebuilds the visuals on each refresh, and Initialize and Shutdown pair the selection
 * listener with its removal.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace Bellanor {
public class ImprovementCardControl : CardControl {

	#region UI
	public RectTransform improvementImagePrefabRoot;
	public Image improvementImage;
	public TMPro.TextMeshProUGUI improvementName;

	public TMPro.TextMeshProUGUI levelProgressText;
	public Slider levelProgress;

	public RectTransform improvementContent;
	public RectTransform unavailableContent;
	public TMPro.TextMeshProUGUI unavailableText;
	public RectTransform unknownContent;

	public TMPro.TextMeshProUGUI goldText;
	public Image goldImage;

	public Material grayScale;
	public Image backgroundImage;
	#endregion //UI

	#region Private variables
	public ImprovementUnlockControl improvementUnlockPrefab;
	#endregion //Private variables

	#region Convenience accessors
	/// <summary>
	/// Null when the assigned data is not an ImprovementData.
	/// </summary>
	ImprovementData improvementData { get { return data as ImprovementData; } }
	#endregion //Convenience accessors

	#region Control lifecycle
	protected override void Initialize() {
		base.Initialize();
		selectionButton.onClick.AddListener(OnSelection);
	}

	protected override void Shutdown() {
		base.Shutdown();
		// Removing the listener added in Initialize keeps repeated lifecycles from stacking
		// OnSelection handlers.
		selectionButton.onClick.RemoveListener(OnSelection);
		Utils.DestroyChildren(improvementImagePrefabRoot);
		Utils.DestroyChildren(improvementContent);
	}

	protected override void OnUpdateUI() {
		// Clears earlier clones first, so repeated refreshes do not pile up card prefabs.
		Utils.DestroyChildren(improvementImagePrefabRoot);
		List<string> nextImprovements = Game.instance.user.City.nextImprovementsUid;
		List<string> currentImprovements = Game.instance.user.City.currentImprovementsUid;
		if (nextImprovements.Contains(improvementData.uid) || currentImprovements.Contains(improvementData.uid)) {
			backgroundImage.material = null;
			unknownContent.gameObject.SetActive(false);
			improvementImage.gameObject.SetActive(true);
			levelProgress.gameObject.SetActive(true);
			improvementImage.sprite = Game.instance.assets.GetTexture("building_" + improvementData.family);
			improvementName.text = Game.instance.data.FindImprovementName(improvementData);

			if(improvementImage.sprite != null) {
				// Only assigned when the sprite lookup found a texture; otherwise the material
				// keeps its previous texture.
				improvementImage.material.mainTexture = improvementImage.sprite.texture;
			}

			// A family-specific card prefab, when one exists, takes the place of the plain sprite
			// image.
			GameObject imagePrefab = Game.instance.assets.CloneGameObject(improvementData.family + "_Card");
			if (imagePrefab != null) {
				imagePrefab.transform.SetParent(improvementImagePrefabRoot, false);
				improvementImage.gameObject.SetActive(false);
			}
			else {
				improvementImage.gameObject.SetActive(true);
			}

			if (nextImprovements.Contains(improvementData.uid)) {
				improvementContent.gameObject.SetActive(true);
				unavailableContent.gameObject.SetActive(false);
				goldImage.gameObject.SetActive(true);
				selectionButton.interactable = true;
				ImprovementData previous = Game.instance.user.City.GetPreviousImprovementData(improvementData);
				levelProgress.minValue = 0;
				// The bar spans only this level's cost over the previous level; for example,
				// previous amount 500 and this amount 1200 give a maximum of 700.
				levelProgress.maxValue = (previous == null) ? improvementData.amount : improvementData.amount - previous.amount;

				Utils.DestroyChildren(improvementContent);
				var unlocksData = Game.instance.data.FindImprovementUnlocks(improvementData);
				// Only the first unlock entry is shown.
				if (unlocksData != null && unlocksData.Count > 0) {
					 ImprovementUnlockControl improvementUnlockControl = Control.Clone(improvementUnlockPrefab);
					 improvementUnlockControl.data = new ImprovementUnlockControl.UnlockInfo(unlocksData[0], true);
					 improvementUnlockControl.SetParent(improvementContent);
				}

				// Progress is the family investment minus the previous level's amount, so the bar
				// fills only with what was invested toward this level.
				if (previous != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family)) {
					//Current level progress
					levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family) - previous.amount;
				}
				else if (Game.instance.user.City.investments.ContainInvestment(improvementData.family)) {
					//First upgrade
					levelProgress.value = Game.instance.user.City.investments.GetInvestment(improvementData.family);
				}
				else {
					//First level
					levelProgress.value = 0;
				}

				// Gold per click is 2% of the level span, clamped to what remains; with a maximum
				// of 700 that is 14, but at value 690 it becomes 10.
				float progressGold = Mathf.Round(levelProgress.maxValue * .02f);
				progressGold = (levelProgress.value + progressGold > levelProgress.maxValue) ? levelProgress.maxValue - levelProgress.value : progressGold;
				goldText.text = Utils.FormatNumber(Mathf.RoundToInt(progressGold));
				// The displayed level is one below the data's level.
				levelProgressText.text = (improvementData.level - 1).ToString();
			}
			else {
				improvementContent.gameObject.SetActive(false);
				unavailableContent.gameObject.SetActive(true);
				selectionButton.interactable = false;
				levelProgress.minValue = 0;
				// A capped improvement shows a full bar.
				levelProgress.maxValue = 1;
				levelProgress.value = 1;
				levelProgressText.text = (improvementData.level - 1).ToString();
				goldText.text = string.Empty;
				goldImage.gameObject.SetActive(false);
				unavailableText.text = Game.instance.text.GetText("building_level_capped");
			}
		}
		else {
			selectionButton.interactable = false;
			// Unknown improvements are greyed out and hide every other section.
			backgroundImage.material = grayScale;
			unknownContent.gameObject.SetActive(true);
			improvementImage.gameObject.SetActive(false);
			levelProgress.gameObject.SetActive(false);
			unavailableContent.gameObject.SetActive(false);
			improvementContent.gameObject.SetActive(false);
			improvementName.text = string.Empty;
			goldText.text = string.Empty;
			goldImage.gameObject.SetActive(false);
		}
	}
	#endregion //Control lifecycle

	#region Private methods
	private void OnInfo() {
	}

	private void OnSelection() {
		// Only raises the inherited selected flag.
		selected = true;
	}

	#endregion //Private methods
}
}
