/*
 * Keeps a list of suggested improvement slots for the player's city and rebuilds it whenever the
 * city reports changes. UpdateUI scores each next improvement that already has investment. It puts
 * the mayor's pick first, fills up to maxSlots from the lowest scores, removes stale items and
 * adds missing ones. If too few items remain, it tops the list up to minSlots from current
 * improvements, then sorts it and shows the city name and banner. Each name change spawns a copy
 * of the particle effect under fxLocation.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;

namespace Bellanor {
	public class CitySlotsControl : Control {
		public ListView listView;

		public TextMeshProUGUI nameTxt;
		public Image banner;

		public Transform fxLocation;
		public ParticleSystem effect;
		public int maxSlots = 3;
		public int minSlots = 2;

		protected override void Start() {
			base.Start();
			Game.instance.user.City.name.onChange += OnNameChange;
			Game.instance.user.City.callbackContext.onChanges += OnCityChange;

			// The serialized effect is kept stopped because it serves only as the template that
			// OnNameChange clones.
			effect.Stop();
			UpdateUI();
		}

		protected override void OnDestroy() {
			base.OnDestroy();
			Game.instance.user.City.name.onChange -= OnNameChange;
			Game.instance.user.City.callbackContext.onChanges -= OnCityChange;
		}

		private void OnCityChange(object sender, EventArgs e) {
			UpdateUI();
		}

		private void OnNameChange(object sender, CallbackArg e) {
			ParticleSystem particle = (ParticleSystem)Instantiate(effect);
			// The false argument keeps the clone's local transform, so it sits relative to
			// fxLocation.
			particle.transform.SetParent(fxLocation, false);
		}

		private void UpdateUI() {
			List<KeyValuePair<ImprovementData, long>> sortedByImpact = new List<KeyValuePair<ImprovementData, long>>();
			foreach (string uid in Game.instance.user.City.nextImprovementsUid) {
				ImprovementData improvementData = Game.instance.data.Improvements[uid];
				ImprovementData prevImprovementData = Game.instance.user.City.GetPreviousImprovementData(improvementData);
				// Benefit is the gain over the previous level. For example, an amount of 500 over
				// a previous 300 gives 200, and with no previous level the full amount counts.
				long improvementBenefit = (prevImprovementData == null) ? improvementData.amount : (improvementData.amount - prevImprovementData.amount);
				long investmentsInImprovement = 0;

				// Only families with a recorded investment become candidates. Investment is
				// measured beyond the previous level's amount, and a net of zero also skips the
				// entry.
				if (prevImprovementData != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family)) {
					investmentsInImprovement = Game.instance.user.City.investments.GetInvestment(improvementData.family) - prevImprovementData.amount;
					if (investmentsInImprovement == 0) {
						continue;
					}
				}
				else if (Game.instance.user.City.investments.ContainInvestment(improvementData.family)) {
					investmentsInImprovement = Game.instance.user.City.investments.GetInvestment(improvementData.family);
					if (investmentsInImprovement == 0) {
						continue;
					}
				}
				else {
					continue;
				}


                // Score is benefit minus investment. For example, 200 minus 150 stores 50. Smaller
                // scores sort first in the next step.
                sortedByImpact.Add(new KeyValuePair<ImprovementData, long>(improvementData, improvementBenefit - investmentsInImprovement));
			}

            sortedByImpact.Sort((KeyValuePair<ImprovementData, long> x, KeyValuePair<ImprovementData, long> y) => { return x.Value.CompareTo(y.Value); });

            List<ImprovementData> improvementDatas = new List<ImprovementData>();
			// iSlots counts the slots still free, starting from maxSlots.
			int iSlots = maxSlots;

			// The mayor's pick claims a slot before anything else: its next family improvement,
			// or, when there is no next one, its current improvement data.
			if (!String.IsNullOrEmpty(Game.instance.user.City.mayorPick)) {
				ImprovementData data = Game.instance.user.City.GetNextFamilyImprovementData(Game.instance.user.City.mayorPick);
				if (data == null) {
					data = Game.instance.user.City.GetImprovementData(Game.instance.user.City.mayorPick);
					if (data != null) {
						improvementDatas.Add(data);
						iSlots--;
					}
				}
				else {
					improvementDatas.Add(data);
					iSlots--;
				}
			}
            foreach (KeyValuePair<ImprovementData, long> pair in sortedByImpact) {
				// The pick's family was already added, so it is skipped here. Filling stops once
				// iSlots reaches zero.
				if (pair.Key.family != Game.instance.user.City.mayorPick) {
					improvementDatas.Add(pair.Key);
					iSlots--;
					if (iSlots == 0) {
						break;
					}
				}
			}

			// Stale items are collected first and deleted afterwards, so Items is not modified
			// while it is being enumerated.
			List<object> remove = new List<object>();
			foreach (object obj in listView.Items) {
				if (!improvementDatas.Contains(obj as ImprovementData)) {
					remove.Add(obj);
				}
			}

			foreach (object obj in remove) {
				listView.DeleteItem(obj);
			}

			foreach (ImprovementData improvementData in improvementDatas) {
				// The presence test matches on family, so an existing item of that family is kept
				// and not duplicated.
				if (!listView.HasItem(listObj => (listObj as ImprovementData).family == improvementData.family)) {
					listView.AddItem(improvementData);
				}
			}

			// When fewer than minSlots items remain, current improvements fill the gap. Each one
			// is added as its next family level when that exists, and filling stops as soon as
			// minSlots is reached.
			if (listView.ItemCount < minSlots) {
				foreach (string uid in Game.instance.user.City.currentImprovementsUid) {
					ImprovementData data = Game.instance.data.Improvements[uid];
					ImprovementData nextData = Game.instance.user.City.GetNextFamilyImprovementData(data.family);
					bool isPresent = false;

					foreach (object holder in listView.Items) {
						if ((holder as ImprovementData).family == (nextData != null ? nextData.family : data.family)) {
							isPresent = true;
						}
					}

					if (!isPresent) {
						listView.AddItem(nextData != null ? nextData : data);
					}

					if (listView.ItemCount >= minSlots) {
						break;
					}
				}
			}
			// Final order: the mayor's pick first, then ascending score computed as in the first
			// loop, with ties broken by family name.
			listView.SortItems((a, b) => {
				ImprovementData dataA = a as ImprovementData;
				ImprovementData dataB = b as ImprovementData;

				if (dataA.family != Game.instance.user.City.mayorPick && dataB.family == Game.instance.user.City.mayorPick) {
					return 1;
				}
				else if (dataA.family == Game.instance.user.City.mayorPick && dataB.family != Game.instance.user.City.mayorPick) {
					return -1;
				}
				else if (dataA.family == dataB.family) {
					return 0;
				}

				ImprovementData prevImprovementDataA = Game.instance.user.City.GetPreviousImprovementData(dataA);
				ImprovementData prevImprovementDataB = Game.instance.user.City.GetPreviousImprovementData(dataB);

				long improvementBenefitA = (prevImprovementDataA == null) ? dataA.amount : (dataA.amount - prevImprovementDataA.amount);
				long improvementBenefitB = (prevImprovementDataB == null) ? dataB.amount : (dataB.amount - prevImprovementDataB.amount);

				long investmentsInA = (prevImprovementDataA != null) ? (Game.instance.user.City.investments.GetInvestment(dataA.family) - prevImprovementDataA.amount) : Game.instance.user.City.investments.GetInvestment(dataA.family);
				long investmentsInB = (prevImprovementDataB != null) ? (Game.instance.user.City.investments.GetInvestment(dataB.family) - prevImprovementDataB.amount) : Game.instance.user.City.investments.GetInvestment(dataB.family);

				int result = (improvementBenefitA - investmentsInA).CompareTo(improvementBenefitB - investmentsInB);
				if (result == 0) {
					return dataA.family.CompareTo(dataB.family);
				}
				return result;
			});

			// The name shows only when the list has items, and the banner also needs that name to
			// be non-empty.
			nameTxt.text = listView.ItemCount > 0 ? Game.instance.user.City.GetName() : string.Empty;
			banner.gameObject.SetActive(listView.ItemCount > 0 && !String.IsNullOrEmpty(nameTxt.text));
		}
	}
}
