/*
 * Drives a quest-preparation screen for one of three kinds of source data: an adventure, a story
 * quest or a PvE entry. Start wraps whichever is set in a QuestInfo, subscribes to change events
 * and configures the panels for that kind. Every later change event funnels into UpdateUI, which
 * recomputes the banner, the displayed duration and whether the action button is enabled.
 * Adventures also load a boss body asynchronously and run a small state machine, ticked by the
 * game scheduler, that shows a boss speech bubble. OnReady gathers the selected heroes and hands
 * them to ViewQuest, and OnDestroy removes the subscriptions and HUD counter increments made in
 * Start.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using Spine.Unity;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
/// <summary>
/// Start checks adventureData, then questData, then pveInfo, so if more than one is assigned before
/// Start runs, the earlier one in that order wins.
/// </summary>
public class QuestControl : Control
{
	public ButtonController exitButton;
	public Button exitPanelButton;
	public ButtonController actionButton;

	public Material boostedMaterial;
	public Material unboostedMaterial;

	public ButtonController nextAdventureButton;
	public ButtonController prevAdventureButton;

	public QuestDetailControl questDetail;
	public RectTransform questersContent;
	public RectTransform questersQuestContent;
	public QuestersControl questersPrefab;
	public ImageLoader questImage;
	public TextMeshProUGUI questNameText;
	public Image bannerImage;

	public Color redColor;
	public Color purpleColor;
	public Material purpleBannerTextMaterial;
	public Material redBannerTextMaterial;

	public RectTransform adventureRewardContent;
	public ImageLoader rewardImage;
	public TextMeshProUGUI rewardAmount;
	public TextMeshProUGUI SIAmount;

	public RectTransform pveContent;

	public RectTransform topPanel;

	public RectTransform storyTopPanel;
	public TextMeshProUGUI storyQuestTitle;
	public TextMeshProUGUI storyQuestNumber;

	public TextMeshProUGUI bossDialog;
	public Animation bossDialogAnimation;
	public AnimationClip bossDialogAnimIn;
	public AnimationClip bossDialogAnimOut;

	public RectTransform bossSpawn;

	public Animator animator;
	public Animator buttonAnimator;

	public RectTransform contextTextContainer;
	public TextMeshProUGUI contextText;
	public Button contextTextButton;

	public RectTransform heroHdRoot;

	public Image nextBubbleArrow;

    const string BOSS_NONE = null;
    /// <summary>
    /// Animation names applied to the boss SkeletonAnimation in UpdateBossBody.
    /// </summary>
    const string BOSS_IDLE = "Idle";
    const string BOSS_FIGHT = "Fight";

	private QuestData questData_ = null;
	public QuestData questData
	{
		get { return questData_; }
		set { questData_ = value; }
	}

	private AdventureData adventureData_ = null;
	public AdventureData adventureData
	{
		get { return adventureData_; }
		set { adventureData_ = value; }
	}

	private PveInfo pveInfo_ = null;
	public PveInfo pveInfo
	{
		get { return pveInfo_; }
		set { pveInfo_ = value; }
	}

	private Quest quest_ = null;
	public Quest quest
	{
		get { return quest_; }
		set { quest_ = value; }
	}

	/// <summary>
	/// Snapshot of the user's available adventures taken in Start, which the adventure buttons
	/// cycle through with wraparound.
	/// </summary>
	private AdventureData[] _adventuresList;
	/// <summary>
	/// Array.IndexOf gives -1 when the starting adventure is not in the list. PrevAdventure then
	/// moves to 0, and NextAdventure moves to -2, which wraps to the last entry.
	/// </summary>
	private int _currentAdventureIndex;
	/// <summary>
	/// Loads the story hero's dialog prefab, which OnHdLoad places under heroHdRoot.
	/// </summary>
	private LoadingReference _hdReference = new LoadingReference();
	/// <summary>
	/// UpdateBoss replaces this with a fresh reference whenever the adventure changes.
	/// </summary>
	private LoadingReference _bossBodyRef = new LoadingReference();	
	private QuestersControl _questersControl;
	private QuestInfo _questInfo = null;
	private Machine _bossDialogMachine = null;

	/// <summary>
	/// UpdateQuestDialog increments this before reading it, so the first dialog line fetched uses
	/// index 1.
	/// </summary>
	private int _currentDialog = 0;

	/// <summary>
	/// Keeps the main animator's BubbleIn trigger to a single firing, while the button animator
	/// gets it on every line.
	/// </summary>
	private bool hasSetBubbleIn = false;



	protected override void Start()
	{
		base.Start();

		if(adventureData != null)
		{
			_questInfo = new QuestInfo(adventureData);
		}
		else if(questData != null)
		{
			_questInfo = new QuestInfo(questData);
		}
		else if(pveInfo != null)
		{
			_questInfo = new QuestInfo(pveInfo);
		}
		else
		{
			// With no data to show, the view closes right away. shortMenu is still incremented
			// here and is decremented again in OnDestroy.
			Game.instance.playerHud.shortMenu++;
			OnExit();
			return;
		}

		_questInfo.onQuestersChange += OnQuestersChange;
		Game.instance.user.Modifier.onChange += OnModifierChange;

		actionButton.onClick.AddListener(OnReady);
		exitButton.onClick.AddListener(OnExit);
		exitPanelButton.onClick.AddListener(OnExit);

		nextAdventureButton.onClick.AddListener(NextAdventure);
		prevAdventureButton.onClick.AddListener(PrevAdventure);

		// The button stays disabled until UpdateUI at the end of Start decides whether the party
		// qualifies.
		actionButton.interactable = false;
		UpdateActionButton(_questInfo.data, false);



		_questersControl = Clone<QuestersControl>(questersPrefab, false);
		// Story quests place the quester list in a different container from adventures and PvE.
		_questersControl.SetParent(_questInfo.questData == null ? questersContent : questersQuestContent);

		_questersControl.questInfo = _questInfo;

		_questInfo.onBossChanged += UpdateBossDialog;

		if(_questInfo.questData != null)
		{
			topPanel.gameObject.SetActive(false);
			storyQuestTitle.text = Game.instance.text.GetQuestsText(questData);
			// Story is zero-based, so Story 2 with 5 quests gives "3/5", which is inserted into
			// the localized mission text.
			storyQuestNumber.text = string.Format(Game.instance.text.GetText("character_mission"), string.Format("{0}/{1}", _questInfo.questers[0].Story + 1, _questInfo.questers[0].allQuestsData.Count));
			nextAdventureButton.gameObject.SetActive(false);
			prevAdventureButton.gameObject.SetActive(false);
			adventureRewardContent.gameObject.SetActive(false);
			pveContent.gameObject.SetActive(false);
			contextTextButton.onClick.AddListener(UpdateQuestDialog);
			_hdReference.OnAsyncResult += OnHdLoad;
			_hdReference.LoadAsync(_questInfo.questers[0].dialogAssetName, typeof(GameObject));
			// Advances _currentDialog from 0 to 1 and shows the first intro line.
			UpdateQuestDialog();
		}
		else if(_questInfo.adventureData != null)
		{
			topPanel.gameObject.SetActive(true);
			storyQuestTitle.text = string.Empty;
			storyQuestNumber.text = string.Empty;
			adventureRewardContent.gameObject.SetActive(true);
			pveContent.gameObject.SetActive(false);
			
			_adventuresList = Game.instance.user.availableAdventures.ToArray();
			_currentAdventureIndex = Array.IndexOf(_adventuresList, adventureData);	
			
			nextAdventureButton.gameObject.SetActive(_adventuresList.Length > 1);
			prevAdventureButton.gameObject.SetActive(_adventuresList.Length > 1);

			// The boss dialog machine exists and UpdateFsm is registered only in the adventure
			// branch.
			_bossDialogMachine = new Machine("Boss Dialog");
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);	

			UpdateBoss();
		}
		else
		{
			topPanel.gameObject.SetActive(true);
			storyQuestTitle.text = string.Empty;
			storyQuestNumber.text = string.Empty;
			nextAdventureButton.gameObject.SetActive(false);
			prevAdventureButton.gameObject.SetActive(false);
			adventureRewardContent.gameObject.SetActive(false);
			pveContent.gameObject.SetActive(true);
			
			_adventuresList = Game.instance.user.availableAdventures.ToArray();
			// Only PvE listens to the city PvE item and difficulty changes. Both handlers just
			// rerun UpdateUI.
			Game.instance.user.City.pveItem.onChange += OnCityPveItemChange;
			_questInfo.pveInfo.onDifficultyChange += OnDifficultyChange;
		}

		questDetail.questControl = this;
		questDetail.questInfo = _questInfo;

		// Runs after questDetail is wired so the first layout reflects the chosen data.
		UpdateUI();

		// These HUD counters are nested counts, and OnDestroy decrements each one.
		Game.instance.playerHud.shortMenu++;
		Game.instance.playerHud.showGemsMode++;
		Game.instance.playerHud.showGoldMode++;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		// _questInfo is still null when Start took the early-exit path.
		if (_questInfo != null)
		{
			_questInfo.onQuestersChange -= OnQuestersChange;
			_questInfo.onBossChanged -= UpdateBossDialog;

			if (_questInfo.pveInfo != null)
			{
				_questInfo.pveInfo.onDifficultyChange -= OnDifficultyChange;
			}

			contextTextButton.onClick.RemoveListener(UpdateQuestDialog);
			_hdReference.OnAsyncResult -= OnHdLoad;
		}
		
		actionButton.onClick.RemoveListener(OnReady);
		exitButton.onClick.RemoveListener(OnExit);
		
		// Called whichever branch Start took.
		Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

		Game.instance.user.City.pveItem.onChange -= OnCityPveItemChange;

		Game.instance.user.Modifier.onChange -= OnModifierChange;
		Game.instance.playerHud.shortMenu--;
		Game.instance.playerHud.showGemsMode--;
		Game.instance.playerHud.showGoldMode--;
	}

	/// <summary>
	/// Handles back navigation by closing the quest view itself, and returns false.
	/// </summary>
	public override bool CanGoBack()
	{
		OnExit();
		return false;
	}

	
	private void OnCityPveItemChange(object sender, CallbackArg arg)
	{
		UpdateUI();
	}

	private void OnQuestersChange()
	{
		UpdateUI();
	}

	private void OnModifierChange(object sender, CallbackArg e)
	{
		UpdateUI();
	}

	private void OnDifficultyChange()
	{
		UpdateUI();
	}

	/// <summary>
	/// A failed load is ignored. On success the instance is forced to sorting order 0 and moved 50
	/// units back on z so it draws over the background.
	/// </summary>
	private void OnHdLoad(LoadResult result)
	{
		if(result != LoadResult.Success)
		{
			return;
		}

		GameObject hdVersion = _hdReference.Instanciate<GameObject>();
		if(hdVersion != null)
		{
			hdVersion.transform.SetParent(heroHdRoot, false);
			var isoSorting = hdVersion.GetComponentInChildren<IsoSorting>();
			if(isoSorting != null)
			{
				isoSorting.ForceSortingOrder = 0; // Always render over background
				isoSorting.transform.localPosition -= new Vector3(0f, 0f, 50f); // Always render in front of background
			}			
		}
	}

	/// <summary>
	/// Advances to the next intro line, then looks one line further ahead to decide whether to show
	/// the continue arrow. An empty line, or one starting with '[', ends the dialog and plays
	/// BubbleOut on both animators. The bubble sound plays only when the views report idle.
	/// </summary>
	private void UpdateQuestDialog()
	{
		_currentDialog++;

		string dialog = GetCurrentDialog(0);
		string nextDialog = GetCurrentDialog(1);
		bool hasNextDialog = !string.IsNullOrEmpty(nextDialog);

		if(!string.IsNullOrEmpty(dialog) && dialog[0] != '[')
		{
			contextTextContainer.gameObject.SetActive(true);

			if(!hasSetBubbleIn)
			{
				hasSetBubbleIn = true;
				animator.SetTrigger("BubbleIn");
			}

			buttonAnimator.SetTrigger("BubbleIn");
			contextText.text = dialog;
			nextBubbleArrow.gameObject.SetActive(hasNextDialog);

			if(Game.instance.views.IsIdle())
			{
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
			}
		}
		else
		{
			animator.ResetTrigger("BubbleIn");
			animator.SetTrigger("BubbleOut");
			contextText.text = string.Empty;
			buttonAnimator.ResetTrigger("BubbleIn");
			buttonAnimator.SetTrigger("BubbleOut");
		}
	}

	/// <summary>
	/// Builds the dialog key from the first quester's Uid, its Story plus one padded to two digits,
	/// "_intro_", and the dialog index plus delta. For example, Uid "abc", Story 0 and index 1 give
	/// "abc01_intro_1".
	/// </summary>
	private string GetCurrentDialog(int delta = 0)
	{
		string test = string.Format("{0}{1,2:00}_intro_{2}", 
		                            _questInfo.questers[0].Uid, 
		                            _questInfo.questers[0].Story.value + 1, 
		                            _currentDialog + delta);
		var result = Game.instance.data.GetDialog(test);
		
		return result;
	}

	/// <summary>
	/// Both modifier values are fractions subtracted from 1. The live-ops multiplier replaces
	/// globalBoost only when it is positive. The banner is reset to red on every call, and only the
	/// PvE branch switches it to purple.
	/// </summary>
	private void UpdateUI()
	{
		float _partyTimeReductionPercent = Convert.ToSingle(Game.instance.user.Modifier.value["boost.operation"]); // reduces by percentage
		float _partyTimeReductionPercentFromBoosts = Convert.ToSingle(Game.instance.user.Modifier.value["boost.quest"]); // reduces by percentage
		
		float globalBoost = 1f;		
		if(Game.instance.user.LiveOps.bonuses.questTimeMultiplier.value > 0) { globalBoost = (float) Game.instance.user.LiveOps.bonuses.questTimeMultiplier.value; }
		
		bannerImage.color = redColor;
		questNameText.fontSharedMaterial = redBannerTextMaterial;

		if(_questInfo.adventureData != null)
		{
			AdventureStatus adventureStatus = Game.instance.user.FindAdventureStatusByUid(_questInfo.adventureData.uid);
			// The name is an optional material tag for Asian languages, then the adventure name,
			// then a Roman numeral. The numeral is boss+1 while the adventure is in progress, boss
			// once completed, and 1 with no status. For example, boss 2 not completed shows "III".
			questNameText.text = string.Format("{2}{0} {1} ", _questInfo.adventureData.name, Utils.FormatToRoman((adventureStatus != null) ? Convert.ToInt32(adventureStatus.isCompleted ? adventureStatus.boss:adventureStatus.boss + 1) : 1), (Game.instance.IsAsianLanguage()) ? StylesUtils.MATERIAL_WOBLACK : string.Empty);

			questImage.LoadAsync(_questInfo.adventureData.uid);
			
			AdventureRewardData adventureRewardData = Game.instance.user.FindAdventureRewardData(_questInfo.adventureData.uid);

			InventoryItemProxy inventoryProxy = Game.instance.user.FindInventoryItemProxyByUid(adventureRewardData.uid, 0);
			// Shows how many of the reward item the user already owns, or 0 when no inventory
			// proxy exists.
			SIAmount.text = (inventoryProxy != null) ? inventoryProxy.Quantity.ToString() : "0";

			rewardImage.LoadAsync(adventureRewardData.uid);
			rewardAmount.text = string.Format("{0}-{1}", adventureRewardData.minQty, adventureRewardData.maxQty);
			
			double speedRunMultiplier = 1;
			double questPartyPower = 0;
			// Each hero's power is scaled by 1 + party_survival × (party size − 1), floored, then
			// summed. For example, power 100.7 with party_survival 0.1 in a party of 3 gives 100.7
			// × 1.2 = 120.84, which adds 120.
			for(int i = 0; i < _questInfo.questers.Count; i++)
			{
				Customer hero = _questInfo.questers[i];
				
				Customer.Powers powers = _questInfo.compiledPowers.heroes[i];
				
				var compoundPower = hero.GetHeroPowerInfo(powers);
				double power = compoundPower.power;
				power *= 1 + powers.party_survival * (_questInfo.questers.Count - 1);
				questPartyPower += Math.Floor(power);
				
				// Only the first hero's speedrun powers count, limited to those its level unlocks.
				// If several match, the last one wins.
				if(i == 0 && hero.PowersInfo != null)
				{
					foreach(var powerInfo in hero.PowersInfo)
					{
						if(powerInfo.power.uid.StartsWith("speedrun") && hero.Level >= (long) powerInfo.levelReq)
						{
							speedRunMultiplier = powerInfo.power.modifierValue;
						}
					}
				}
			}
			
			actionButton.textMaterial = _partyTimeReductionPercentFromBoosts != 0 || globalBoost != 1 ? boostedMaterial:unboostedMaterial;
			// For example, duration 3600 with boost.quest 0.25, a speedrun modifier of 0.5,
			// globalBoost 1 and quest_multiplier 0 gives 3600 × 0.75 × 1.5 = 4050 seconds. A
			// speedRunMultiplier left at 1 contributes a factor of 1.
			TimeSpan ts = TimeSpan.FromSeconds((_questInfo.adventureData.duration * (1 - _partyTimeReductionPercentFromBoosts)) * (speedRunMultiplier == 1 ? 1 : 1 + speedRunMultiplier) * globalBoost * (1 - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"])));
			actionButton.text = Utils.FormatTimeSpan(ts, true);
			
			// Enabled only when at least one hero is selected and the summed party power reaches
			// the adventure's requirement.
			actionButton.interactable = (_questInfo.questers.Count > 0) && questPartyPower >= _questInfo.adventureData.required;
		}
		else if(questData != null)
		{
			// Every quester must be ready and hold its required item. With no questers the loop
			// never runs, so result stays true.
			bool result = true;
			for(int i = 0; i < _questInfo.questers.Count; i++)
			{
				Customer hero = _questInfo.questers[i];
				
				var requiredInfo = hero.GetRequiredItem(questData);				
				if(!hero.IsReady || !hero.HasRequiredItem(requiredInfo.Key, requiredInfo.Value))
				{
					result = false;
				}

			}

			actionButton.textMaterial = _partyTimeReductionPercentFromBoosts != 0 || globalBoost != 1 ? boostedMaterial:unboostedMaterial;

			// Story quests apply no speedrun factor.
			TimeSpan ts = TimeSpan.FromSeconds((questData.duration * (1 - _partyTimeReductionPercentFromBoosts)) * globalBoost * (1 - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"])));
			actionButton.text = Utils.FormatTimeSpan(ts, true);
			
			actionButton.interactable = result;
		}
		else if(pveInfo != null)
		{
			questNameText.text = pveInfo.pveData.name;
			questImage.LoadAsync(pveInfo.advData.uid);

			bannerImage.color = purpleColor;
			questNameText.fontSharedMaterial = purpleBannerTextMaterial;

			double speedRunMultiplier = 1;
			double questPartyPower = 0;
			for(int i = 0; i < _questInfo.questers.Count; i++)
			{
				Customer hero = _questInfo.questers[i];
				
				Customer.Powers powers = _questInfo.compiledPowers.heroes[i];
				
				var compoundPower = hero.GetHeroPowerInfo(powers);
				double power = compoundPower.power;
				power *= 1 + powers.party_survival * (_questInfo.questers.Count - 1);
				questPartyPower += Math.Floor(power);
				if(i == 0 && hero.PowersInfo != null)
				{
					foreach(var powerInfo in hero.PowersInfo)
					{
						if(powerInfo.power.uid.StartsWith("speedrun") && hero.Level >= (long) powerInfo.levelReq)
						{
							speedRunMultiplier = powerInfo.power.modifierValue;
						}
					}
				}
			}
			
			// PvE uses boost.operation, rather than boost.quest, for both the material choice and
			// the time. Its base duration comes from the pveQuestDuration constant.
			actionButton.textMaterial = _partyTimeReductionPercent != 0 || globalBoost != 1 ? boostedMaterial:unboostedMaterial;
			TimeSpan ts = TimeSpan.FromSeconds(Game.instance.data.constants.pveQuestDuration * (1 - _partyTimeReductionPercent) * (speedRunMultiplier == 1 ? 1 : 1 + speedRunMultiplier) * globalBoost * (1 - Convert.ToSingle(Game.instance.user.Modifier.value["quest_multiplier"])));
			actionButton.text = Utils.FormatTimeSpan(ts, true);
			
			actionButton.interactable = (_questInfo.questers.Count > 0) && questPartyPower >= pveInfo.requiredPower;
		}
	}

	private void OnExit()
	{
		ViewQuest viewQuest = Game.instance.views.GetView<ViewQuest>();
		viewQuest.ViewClose();
	}
	
	/// <summary>
	/// With a free quest slot, collects the Uid of each filled quester slot. Any hero with broken
	/// items aborts the whole start with an error message.
	/// </summary>
	private void OnReady()
	{
		Quest quest = Game.instance.user.FindFreeQuest();
		if(quest != null)
		{
			List<Dictionary<string, object>> heroes = new List<Dictionary<string, object>>();
			foreach(QuesterControl questerControl in _questersControl.questers)
			{
				if(questerControl.hero != null)
				{
					if(!questerControl.hero.HasBrokenItems)
					{
						Dictionary<string, object> questData = new Dictionary<string, object>();
						questData.Add("uid", questerControl.hero.Uid);
						heroes.Add(questData);
					}
					else
					{	
						Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("quest_hero_broken_item_warning"), InfoPanel.MessageType.Error);
						return;
					}
				}
			}

			if(_questInfo.adventureData != null)
			{
				ViewQuest viewQuest = Game.instance.views.GetView<ViewQuest>();
				if(viewQuest != null)
				{
					viewQuest.StartAdventure(adventureData, heroes, _questInfo.isBoss);
				}
			}
			else if(_questInfo.questData != null)
			{
				// Gathers the Uids of heroes already in any existing quest's party, and refuses to
				// start if any chosen quester is among them.
				List<string> party = new List<string>();
				foreach(Quest q in Game.instance.user.Quests)
				{
					foreach(string p in q.Party)
					{
						if(!party.Contains(p))
						{
							party.Add(p);
						}
					}
				}
				
				foreach(Customer c in _questInfo.questers)
				{
					if(party.Contains(c.Uid))
					{
						Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_hero_in_quest"), InfoPanel.MessageType.Error);
						return;
					}
				}
				
				ViewQuest viewQuest = Game.instance.views.GetView<ViewQuest>();
				if(viewQuest != null)
				{
					viewQuest.StartQuest(questData, heroes);
				}
			}
			else if(_questInfo.pveInfo != null)
			{
				ViewQuest viewQuest = Game.instance.views.GetView<ViewQuest>();
				if(viewQuest != null)
				{
					viewQuest.StartPve(_questInfo.pveInfo, heroes);
				}
			}

			// Start music plays after whichever branch ran.
			Game.instance.soundManager.PlayMusicWithPriority(eMusicId.eMusic_StartQuest, eMusicPriority.high);
		}
		else
		{
			// Looks up a slot definition keyed by the count of unlocked quests. If one exists, the
			// unlock popup is offered; otherwise the user is told no slot is available.
			SlotData slotData = Game.instance.data.FindQuestSlot(Game.instance.user.Quests.Count(x => !x.Locked));
			if(slotData != null)
			{
				PopupUtils.UnlockQuestSlotPopupShow();
			}
			else
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("no_quest_slot"), InfoPanel.MessageType.Error);
			}
		}
	}

	/// <summary>
	/// Moves forward through the list, wrapping past the end to 0. The boss flag is cleared and the
	/// QuestInfo is reassigned to both child controls so they refresh, and adventureData is synced
	/// so UpdateBoss and the sound see the new adventure.
	/// </summary>
	private void PrevAdventure()
	{
		++_currentAdventureIndex;
		
		if(_currentAdventureIndex >= _adventuresList.Length)
		{
			_currentAdventureIndex = 0;
		}		
		
		_questInfo._isBoss = false;
		_questInfo.data = _adventuresList[_currentAdventureIndex];

		_questersControl.questInfo = _questInfo;
		questDetail.questInfo = _questInfo;
		adventureData = _questInfo.adventureData;

		UpdateUI();	
		UpdateBoss();

		PlayAdventureSound();
	}
	
	/// <summary>
	/// Mirror of PrevAdventure: moves backward and wraps from below 0 to the last index.
	/// </summary>
	private void NextAdventure()
	{
		--_currentAdventureIndex;
		
		if(_currentAdventureIndex < 0)
		{
			_currentAdventureIndex = _adventuresList.Length - 1;
		}
		
		_questInfo._isBoss = false;
		_questInfo.data = _adventuresList[_currentAdventureIndex];

		_questersControl.questInfo = _questInfo;
		questDetail.questInfo = _questInfo;
		adventureData = _questInfo.adventureData;
		
		UpdateUI();	
		UpdateBoss();

		PlayAdventureSound();
	}

	private void PlayAdventureSound()
	{
		Game.instance.soundManager.PlaySound(eSoundId.eSFX_MissionLocations, adventureData.uid);
	}

	/// <summary>
	/// Non-boss adventures show the explore title. Boss adventures, story quests and PvE show the
	/// ready title.
	/// </summary>
	public void UpdateActionButton(object data, bool isBoss)
	{		
		if(data is AdventureData)	
		{
			if(isBoss)
			{
				actionButton.title = Game.instance.text.GetText("quest_preparation_ready");
			}
			else
			{
				actionButton.title = Game.instance.text.GetText("quest_preparation_explore");
			}
		}
		else
		{
			actionButton.title = Game.instance.text.GetText("quest_preparation_ready");
		}
	}

	/// <summary>
	/// Ticks the machine only once it has started.
	/// </summary>
	private void UpdateFsm()
	{
		if(_bossDialogMachine.started)
		{
			_bossDialogMachine.Update();

		}
	}

	/// <summary>
	/// Empty resting state that the boss bubble returns to.
	/// </summary>
	class BossDialogIdle : State
	{

	}

	private bool _dialogShown = false;
	/// <summary>
	/// _dialogShown stops the bubble replaying on repeated boss changes until HideBossDialog or a
	/// new boss body clears it.
	/// </summary>
	void ShowBossDialog()
	{
		if(!_bossDialogMachine.InIn<BossShowDialog>() && !_dialogShown)
		{
			_bossDialogMachine.TransitionTo(new BossShowDialog(this));
		}

		_dialogShown = true;
	}
	
	/// <summary>
	/// Leaving BossShowDialog plays the out clip through its TransitionOut.
	/// </summary>
	void HideBossDialog()
	{
		_dialogShown = false;
		if(_bossDialogMachine.InIn<BossShowDialog>())
		{
			_bossDialogMachine.TransitionTo<BossDialogIdle>();	
		}
	}

	/// <summary>
	/// Subscribed to onBossChanged and shows or hides the bubble to match the boss flag.
	/// </summary>
	void UpdateBossDialog()
	{
		if(_questInfo.isBoss)
		{
			ShowBossDialog();
		}
		else
		{
			HideBossDialog();
		}
	}

	/// <summary>
	/// Plays the in clip on entry, returns to idle after 2.5 seconds of accumulated frame time, and
	/// plays the out clip on any exit.
	/// </summary>
	class BossShowDialog : State
	{

		public BossShowDialog(QuestControl qc)
		{
			_qc = qc;
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			_qc.bossDialogAnimation.Play(_qc.bossDialogAnimIn.name, PlayMode.StopAll);
		}

		protected override State.Result Update ()
		{
			// The time is checked before it is added, so the state lasts one frame past the 2.5
			// seconds.
			if(_timer > _timeToWait)
			{
				return State.Result.TransitionTo<BossDialogIdle>();
			}
			_timer += Time.deltaTime;
			return State.Result.Continue;
		}

		protected override void TransitionOut(State next)
		{
			base.TransitionOut(next);
			_qc.bossDialogAnimation.Play(_qc.bossDialogAnimOut.name, PlayMode.StopAll);
		}

		float _timer = 0;
		float _timeToWait = 2.5f;
		QuestControl _qc;
	}

	/// <summary>
	/// Sets the out clip's normalized time to 1 before playing it, then returns to idle on its
	/// first update. Used when the adventure changes while the bubble is showing.
	/// </summary>
	class BossRemoveDialog : State
	{
		public BossRemoveDialog(QuestControl qc)
		{
			_qc = qc;
		}
		
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			_qc.bossDialogAnimation[_qc.bossDialogAnimOut.name].normalizedTime = 1;
			_qc.bossDialogAnimation.Play(_qc.bossDialogAnimOut.name, PlayMode.StopAll);
		}
		
		protected override State.Result Update ()
		{
			return State.Result.TransitionTo<BossDialogIdle>();
		}
		
		QuestControl _qc;
	}

	AdventureData _lastAdventure;
    GameObject _lastBoss;
    /// <summary>
    /// A different adventure drops the handler from the old reference so its late result is
    /// ignored, then starts loading "{uid}_boss". The same adventure reuses _lastBoss. The bubble
    /// is hidden when the selection is not a boss.
    /// </summary>
    void UpdateBoss()
    {
		if(adventureData != null)
		{
	        bool differentAdventure = (adventureData != _lastAdventure) || _lastAdventure == null;
	        if (differentAdventure)
	        {
				if(_bossBodyRef != null)
				{
					_bossBodyRef.OnAsyncResult -= OnBossLoaded;
				}

	            _bossBodyRef = new LoadingReference();
				_bossBodyRef.OnAsyncResult += OnBossLoaded;
	            _bossBodyRef.LoadAsync(string.Format("{0}_boss", adventureData.uid), typeof(GameObject));
	        }
	        else
	        {
	            UpdateBossBody(_lastBoss);            
	        }

	        if (!_questInfo.isBoss)
	        {
	            HideBossDialog();
	        }
	    }
	}

	/// <summary>
	/// A failed load clears whatever boss was spawned.
	/// </summary>
	void OnBossLoaded(LoadResult result)
	{
		if(result != LoadResult.Success)
		{
			Utils.DestroyChildren(bossSpawn, true);
			return;
		}

		UpdateBossBody(_bossBodyRef.Instanciate<GameObject>());
	}

    /// <summary>
    /// Only for a new adventure: clears the spawn point, parents the new body 15 units forward on
    /// z, resets _dialogShown and removes a showing bubble. The bubble text key ends in "_0"
    /// followed by boss+1, so boss 0 gives "_01". The body plays Fight when the boss can be battled
    /// and Idle otherwise. The adventure is recorded so the next call can detect a change.
    /// </summary>
    void UpdateBossBody(GameObject boss)
    {
        if (adventureData != _lastAdventure)
        {
            Utils.DestroyChildren(bossSpawn, true);

            boss.transform.SetParent(bossSpawn.transform, false);
			boss.transform.localPosition += new Vector3(0, 0, 15);

            _dialogShown = false;

            if (_bossDialogMachine.InIn<BossShowDialog>())
            {
                _bossDialogMachine.TransitionTo(new BossRemoveDialog(this));
            }
        }

        AdventureStatus adventureStatus = Game.instance.user.FindAdventureStatusByUid(adventureData.uid);
        SkeletonAnimation posBoss = boss.GetComponent<SkeletonAnimation>();
        if (adventureStatus != null)
        {            
            bossDialog.text = Game.instance.text.GetDialogsText(string.Format("boss_{0}_0{1}", adventureData.uid, adventureStatus.boss + 1));
            posBoss.AnimationName = adventureStatus.canBattleBoss ? BOSS_FIGHT : BOSS_IDLE;		
        }
		else
		{
			posBoss.AnimationName = BOSS_IDLE;
		}

        _lastBoss = boss;
        _lastAdventure = adventureData;
    }
}
}
