/*
 * Shows one improvement unlock as an icon, a title and a detail line, all built from the
 * UnlockInfo held in data. OnUpdateUI branches on the unlock type, and each branch reads a
 * different source: modifier rates, the user's workers or customers, adventure data, improvement
 * families or the PvP hero. Detail text places TextMeshPro color tags inside localized format
 * strings. Initialize draws at once, and Shutdown points the image at the "invisible" key.
 */
using UnityEngine;
using System;

namespace Bellanor {
public class ImprovementUnlockControl : ObjectControl {

	#region UI
	public ImageLoader unlockImage;
	public TMPro.TextMeshProUGUI unlockTitleText;
	public TMPro.TextMeshProUGUI unlockDetailText;
	#endregion //UI

	#region Convenience accessors
	/// <summary>
	/// Null when data is not an UnlockInfo, in which case OnUpdateUI changes nothing.
	/// </summary>
	UnlockInfo unlockInfo { get { return data as UnlockInfo; } }
	#endregion //Convenience accessors

	#region Control lifecycle
	protected override void Initialize() {
		base.Initialize();
		UpdateUI();
	}

	protected override void Shutdown() {
		base.Shutdown();
		unlockImage.LoadAsync("invisible");
	}

	protected override void OnUpdateUI() {
		if (unlockInfo != null) {
			ImprovementUnlockData improvementUnlock = unlockInfo.improvementUnlock;
			if (improvementUnlock.type == ImprovementUnlockData.Type.Resource) {
				// The modifier key is the unlock id plus "_rate", so an unlock "stone" reads
				// "stone_rate", cast to long.
				long rate = (long) Game.instance.user.Modifier.value[improvementUnlock.unlock + "_rate"];
				unlockTitleText.text = Utils.FormatTitle(Game.instance.data.GetText(improvementUnlock.unlock));
				// For the current improvement, the existing hourly rate comes first in gray and
				// then the gain in green, as "(40/h) +10" for rate 40 and max 10; otherwise only
				// "+10" is shown.
				if (unlockInfo.isCurrentImprovement) {
					unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_rate"), "<#808080>(" + rate.ToString() + "/h)</color><color=green> +" + improvementUnlock.max.ToString());
				} else {
					unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_rate"), "<color=green> +" + improvementUnlock.max.ToString());	
				}
				unlockImage.LoadAsync(improvementUnlock.unlock);
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Worker) {
				// The worker is looked up among the user's own workers and is used without a null
				// check, so it must exist.
				Worker worker = Game.instance.user.FindWorkerByUid(improvementUnlock.unlock);
				unlockTitleText.text = Utils.FormatTitle(Game.instance.text.GetWorkerText(worker.data));
				unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), "<color=green>" + improvementUnlock.max);
				unlockImage.LoadAsync((string)worker.Uid + "_head");
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Customer) {
				Customer customer = Game.instance.user.FindCustomerByUid(improvementUnlock.unlock);
				unlockTitleText.text = Utils.FormatTitle(customer.data.name);
				unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_max_level"), "<color=green>" + improvementUnlock.max);
				unlockImage.LoadAsync(customer.data.hdAsset + "_head");
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Adventure) {
				AdventureData adventure = Game.instance.data.FindAdventure(improvementUnlock.unlock);
				unlockTitleText.text = Utils.FormatTitle(adventure.name);
				unlockDetailText.text = Game.instance.text.GetText("improvement_unlock_unlock");
				unlockImage.LoadAsync("adventure");
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Building) {
				// The first entry of the building's family list supplies its display name.
				ImprovementData building = Game.instance.data.ImprovementFamilies[improvementUnlock.unlock][0];
				unlockTitleText.text = Utils.FormatTitle(building.name);
				// Only the max value is shown, in green, with no localized wording.
				unlockDetailText.text = string.Format("<color=green>{0}</color>", improvementUnlock.max);
				unlockImage.LoadAsync("building_" + improvementUnlock.unlock);
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Population) {
				unlockTitleText.text = Game.instance.text.GetText("improvement_unlock_city");
				unlockDetailText.text = string.Format(Game.instance.text.GetText("improvement_unlock_capacity"), "<color=green>+" + improvementUnlock.max.ToString());
				unlockImage.LoadAsync("population");
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Pve) {
				unlockTitleText.text = Game.instance.text.GetText("city_raid");
				unlockDetailText.text = Game.instance.text.GetText("improvement_unlock_max_level");
				unlockImage.LoadAsync("icon_operations");
			} else if (improvementUnlock.type == ImprovementUnlockData.Type.Pvp) {
				unlockTitleText.text = improvementUnlock.pvpHero.name;
				unlockDetailText.text = Game.instance.text.GetText("improvement_unlock");
				unlockImage.LoadAsync(improvementUnlock.pvpHero.hdAsset + "_head");
            }
        }
	}
	#endregion //Control lifecycle

	/// <summary>
	/// Pairs the unlock data with a flag that changes only the resource branch's text.
	/// </summary>
	public class UnlockInfo {
		public ImprovementUnlockData improvementUnlock;
		public bool isCurrentImprovement;
		public UnlockInfo(ImprovementUnlockData improvementUnlock, bool isCurrentImprovement) {
			this.improvementUnlock = improvementUnlock;
			this.isCurrentImprovement = isCurrentImprovement;
		}
	}
}
}
