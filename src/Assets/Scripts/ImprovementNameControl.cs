/*
 * Shows a floating label over a city building with its level and name, a progress bar toward the
 * next level, a mayor-pick marker and, for the town hall, the city name and emblem. Start hooks
 * camera zoom and city, boost and emblem events; the data events and assigning the improvement
 * property rebuild the label through UpdateUI, while zoom changes only fade or hide it. Each frame
 * LateUpdate projects the building's name point from the map camera into the UI canvas and places
 * the label, marker and emblem there.
 */
using UnityEngine;
using System.Linq;
using System;
using UnityEngine.UI;

namespace Bellanor {
public class ImprovementNameControl : Control {

	#region Public variables
	public float normalSize = 26;
	public float cityNameSize = 32;
	public float mayorPickOffsetY = .65f;
	/// <summary>
	/// Zoom at which the label disappears, and zoom at which its fade-in reaches full strength;
	/// OnWantedZoomChange interpolates between them.
	/// </summary>
	public float maxZoomShow = 280;
	public float maxZoomShowAlpha = 250;
	/// <summary>
	/// Caps the label alpha; UpdateUI raises it to 1 for the town hall.
	/// </summary>
	public float maxAlpha = 0.7f;

	public TextMeshProControl improvementName;
	/// <summary>
	/// Used in place of improvementName when the town hall's city name is Asian text; UpdateUI
	/// clears it on every run.
	/// </summary>
	public Text cityNameAsianFallback;

	public float cityEmblemOffsetY = .85f;
	public Slider buildingProgress;
	public Image buildingProgressFill;
	public Color unlockedProgressColor;
	public Color lockedProgressColor;
	public Image mayorPick;
	/// <summary>
	/// Per-family position nudges; the first matching entry wins, and a family with no entry keeps
	/// the previous offsets.
	/// </summary>
	public Offset[] offsets;
	public ImageLoader cityEmblem;

	#endregion //Public variables

	#region Private variables
	private float _offsetX = 0;
	private float _offsetY = 0;

	ImprovementData _impData;

	ViewCityMap _viewCityMap;
	#endregion //Private variables

	#region Properties & accessors
	public ImprovementData improvement {
		get {
			return _impData;
		}
		set {
			// Assigning the same reference skips UpdateUI, which is why OnCityChange also calls
			// UpdateUI directly.
			if (_impData != value) {
				_impData = value;
				UpdateUI();
			}
		}
	}

	public GameCityObject building {
		get;
		set;
	}

	#endregion //Properties & accessors

	#region Control lifecycle
	protected override void Start() {
		base.Start();

		// A visited city uses the visit layout's map; otherwise the player's own city map drives
		// the camera and placement.
		if (Game.instance.visiting) {
			var layoutVisitCity = Game.instance.views.GetLayout<LayoutVisitCity>();
			_viewCityMap = layoutVisitCity.ViewCityMapVisit;
		}
		else {
			LayoutCity layoutCity = Game.instance.views.GetLayout<LayoutCity>();
			_viewCityMap = layoutCity.CityMap;
		}

		if (_viewCityMap != null) {
			_viewCityMap.isoCamera.onWantedZoomChange += OnWantedZoomChange;
		}

		// Applies the current zoom once so alpha and visibility are correct before any zoom event
		// fires.
		OnWantedZoomChange(IsoCamera.currentIsoCam.wantedZoom);

		Game.instance.user.City.onChange += OnCityChange;
		Game.instance.user.City.boosts.onChange += OnBoostChange;
		Game.instance.user.City.boosts.onChildChange += OnBoostChange;
		Game.instance.user.City.emblem.onChange += OnEmblemChange;
	}

	void OnCityChange(object sender, EventArgs e) {
		if (improvement != null) {
			// Refetches data for the same family so a new level is picked up after a city update.
			improvement = Game.instance.user.City.GetImprovementData(improvement.family);
			UpdateUI();
		}
	}

	void OnBoostChange(object sender, CallbackArg e) {
		UpdateUI();
	}

	void OnEmblemChange(object sender, CallbackArg e) {
		UpdateUI();
	}

	protected override void OnDestroy() {
		Game.instance.gameMachine.onStateChanged -= OnStateChange;
		Game.instance.user.City.name.onChange -= OnNameChange;
		Game.instance.user.City.onChange -= OnCityChange;
		Game.instance.user.City.boosts.onChange -= OnBoostChange;
		Game.instance.user.City.boosts.onChildChange -= OnBoostChange;
		Game.instance.user.City.emblem.onChange -= OnEmblemChange;
		if (_viewCityMap != null) {
			_viewCityMap.isoCamera.onWantedZoomChange -= OnWantedZoomChange;
		}

		// UpdateUI does nothing once improvement is null.
		improvement = null;
		base.OnDestroy();
	}
	#endregion //Control lifecycle

	#region User inteface
	void UpdateUI() {
		if (improvement != null) {
			improvementName.textMeshProUGUI.richText = true;
			cityNameAsianFallback.text = string.Empty;
			improvementName.fontSize = normalSize;
			if (_impData.family == "townhall") {
				maxAlpha = 1f;
				// Removing before adding keeps exactly one handler however often UpdateUI runs.
				Game.instance.currentCity.name.onChange -= OnNameChange;
				Game.instance.currentCity.name.onChange += OnNameChange;
				if (!string.IsNullOrEmpty(Game.instance.currentCity.name)) {
					improvementName.textMeshProUGUI.richText = false;
					if (Game.instance.IsAsianLanguage(Game.instance.currentCity.name)) {
						cityNameAsianFallback.font = Game.instance.asianFont;
						// Gives the level in parentheses before the name, e.g. level 3 yields
						// "(3)" followed by the city name.
						cityNameAsianFallback.text = string.Format("({0}){1}", _impData.level, Game.instance.currentCity.name);
						improvementName.text = string.Empty;
					}
					else {
						improvementName.text = string.Format("({0}){1}", _impData.level, Game.instance.currentCity.name);
						improvementName.SetMaterial("city");
						improvementName.fontSize = cityNameSize;
					}
				}
				else {
					var name = Game.instance.data.FindImprovementName(_impData, false);
					// Rich text stays on here, so the Asian material prefix, when present, sits
					// ahead of the level text.
					improvementName.text = string.Format("{0}({1}){2}", 
						Game.instance.IsAsianLanguage(name) ? StylesUtils.DEFAULT_MATERIAL_ASIA : string.Empty, 
						_impData.level, 
						Game.instance.data.FindImprovementName(_impData, false));
					improvementName.SetMaterial("normal");
				}

				cityEmblem.gameObject.SetActive(true);
                // The emblem value is zero-based while asset names start at 1 with two digits,
                // e.g. emblem 4 loads "clan_emblem_05".
                cityEmblem.LoadAsync(string.Format("clan_emblem_{0:D2}", (long)Game.instance.currentCity.emblem + 1));
			}
			else {
				var name = Game.instance.data.FindImprovementName(_impData, false);
				improvementName.text = string.Format("{0}({1}){2}",
					Game.instance.IsAsianLanguage(name) ? StylesUtils.DEFAULT_MATERIAL_ASIA : string.Empty,
					_impData.level,
					Game.instance.data.FindImprovementName(_impData, false));
				// Any exception during the boost lookup is swallowed, leaving the material as it
				// was.
				try {
					CityBoost boost = null;
					if(!Game.instance.visiting) {
						foreach (CityBoost b in Game.instance.user.City.boosts) {
							if (b.isActive && b.uid == _impData.family) {
								boost = b;
								break;
							}
						}
					}
					improvementName.SetMaterial(boost != null ? "boosted" : "normal");
				}
				catch {}
				cityEmblem.gameObject.SetActive(false);
			}

			// The marker shows only in the player's own city and never on the town hall.
			if (!Game.instance.visiting && _impData.family == (string)Game.instance.user.City.mayorPick 
				&& _impData.family != "townhall") {
				mayorPick.gameObject.SetActive(true);
			}
			else {
				mayorPick.gameObject.SetActive(false);
			}

			if (offsets != null) {
				foreach (Offset offset in offsets) {
					if (offset.family == _impData.family) {
						_offsetX = offset.offsetX;
						_offsetY = offset.offsetY;
						break;
					}
				}
			}

			if (Game.instance.visiting) {
				buildingProgress.gameObject.SetActive(false);
			}
			else {
				ImprovementData nextImprovement = Game.instance.user.City.GetNextFamilyImprovementData(improvement.family);
				// No next level means the building is maxed, so the bar is shown full in the
				// locked colour.
				if(nextImprovement == null) {
					buildingProgress.minValue = 0;
					buildingProgress.maxValue = 1;
					buildingProgress.value = 1;
					buildingProgressFill.color = lockedProgressColor;
				}
				else {
					long progress = Game.instance.user.City.investments.ContainInvestment(improvement.family) ? Game.instance.user.City.investments.GetInvestment(improvement.family) - improvement.amount : 0;
					buildingProgress.minValue = 0;
					buildingProgress.maxValue = 1;
					// Progress is the share of the gap to the next level already invested, e.g.
					// amounts 100 and 300 with 150 invested give 50 / 200 = 0.25; the slider
					// clamps anything outside 0 to 1.
					buildingProgress.value = (float)progress / (nextImprovement.amount - improvement.amount);
					buildingProgressFill.color = unlockedProgressColor;
				}
			}
		}
	}

	void LateUpdate() {
		if (_viewCityMap != null) {
			// Runs after all Update calls so camera movement for the frame is already applied;
			// building must be set before this runs while a map exists.
			Vector3 building3DPos = building.buildingInstance.namePosition;
			Vector3 buildingScreenPos = _viewCityMap.isoCamera._isoCamera.WorldToScreenPoint(building3DPos);
			Canvas canvas = WindowManager.instance.baseCanvas;
			Camera camera = canvas.worldCamera;
			// Turns the map camera's screen point into world space of the canvas camera so UI
			// elements line up with the building.
			Vector3 world = camera.ScreenToWorldPoint(buildingScreenPos);
			improvementName.transform.position = new Vector2(world.x + _offsetX , world.y + _offsetY);

			if (mayorPick.gameObject.activeInHierarchy) {
				mayorPick.transform.position = new Vector2(world.x + _offsetX, world.y + _offsetY + mayorPickOffsetY);
			}

			if (cityEmblem.gameObject.activeInHierarchy) {
				cityEmblem.transform.position = new Vector2(world.x + _offsetX, world.y + _offsetY + cityEmblemOffsetY);
			}
		}
	}

	void OnStateChange(object sender, Machine.EventArgsStateChange e) {
		improvementName.gameObject.SetActive(Game.instance.gameMachine.InIn<StateCity>());
	}

	void OnNameChange(object sender, System.EventArgs e) {
		UpdateUI();
	}

	void OnWantedZoomChange(float value) {
		// Mathf.Lerp clamps t to 0..1; with 280 and 250, zoom 265 gives 0.5, zoom 250 or less
		// gives 1 capped to maxAlpha, and zoom 280 or more gives 0, hiding the label.
		float alpha = Mathf.Min(maxAlpha, Mathf.Lerp(0, 1, (maxZoomShow - value) / (maxZoomShow - maxZoomShowAlpha)));
		cityNameAsianFallback.color = new Color(1, 1, 1, alpha);
		improvementName.color = new Color(1, 1, 1, alpha);
		improvementName.gameObject.SetActive(value <= maxZoomShow && alpha != 0);

		// The marker fades with the label but snaps to full white once the label reaches its cap.
		if (alpha < maxAlpha) {
			mayorPick.color = new Color(1, 1, 1, alpha);
		}
		else {
			mayorPick.color = Color.white;
		}
	}
	#endregion //User inteface

	/// <summary>
	/// Serializable lets the offsets array be edited in the Inspector.
	/// </summary>
	[Serializable]
	public struct Offset {
		public string family;
		public float offsetX;
		public float offsetY;
	}
}
}
