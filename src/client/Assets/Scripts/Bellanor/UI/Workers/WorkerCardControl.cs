/*
 * Draws one card in a worker list. The card is bound either to a Worker or to the SlotData of an
 * employee slot. Assigning data moves the event subscriptions: worker changes, or changes to the
 * user's employee list for slot cards. OnUpdateUI resets the selection button, then refreshes the
 * name, XP bar, info panel, hire panel and "new" label, in that order, before marking the worker
 * seen and storing its unlock flag. The worker's employee record is looked up by uid and cached,
 * with its own change subscription, and the cache is cleared before each refresh. The body prefab
 * loads asynchronously through a LoadingReference and is attached in OnLoadBody.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class WorkerCardControl : CardControl
	{
		public RectTransform workerPrefabHolder;
		public TextMeshProControl workerName;
		public TMPro.TextMeshProUGUI workerStatus;
		public TextMeshProControl workerSkills;
		public TMPro.TextMeshProUGUI notificationText;

		public Slider levelProgress;
		public Image levelProgressFill;
		public Sprite greenFill;
		public Sprite grayFill;
		public TMPro.TextMeshProUGUI maxLevelText;

		public RectTransform disciplinesContent;
		public GridLayoutGroup disciplinesGridLayout;
		public WorkerDisciplineControl[] disciplines;
		public AllTradesDisciplineControl jackDisciplines;

		public RectTransform unavailableContent;
		public TMPro.TextMeshProUGUI unavailableText;
		public ImageLoader unavailableImage;

		public TextMeshProControl goldText;

		public Image gemsImage;
		public Image goldImage;
		public Image playerLevelShieldImage;
		public TMPro.TextMeshProUGUI hiredText;

		// masked button
		public Image backgroundImage;
		public Sprite normalCardUp;
		public Sprite normalCardDown;
		public Sprite blueCardUp;
		public Sprite blueCardDown;
		public Sprite disabledCard;

		/// <summary>
		/// Pressed and disabled sprite sets, built once in Initialize; UpdateHirePanel picks the
		/// normal or blue set for the selection button.
		/// </summary>
		SpriteState normalSS;
		SpriteState blueSS;

		#region Properties
		override public object data
		{
			get { return base.data; }
			set 
			{
				// Clearing the cached employee detaches its change handler before the card is
				// rebound.
				employee = null;
				
				// Unsubscribing runs before base.data is assigned, so the worker and
				// employeeSlotData getters still return the old binding. Only one of the two
				// subscriptions is held at a time.
				if (worker != null)
				{
					worker.callbackContext.onChanges -= OnWorkerChange;
				}
				else if (employeeSlotData != null)
				{
					Game.instance.user.Employees.onChildChange -= OnEmployeeChange;
				}
				
				base.data = value;

				if (worker != null)
				{
					worker.callbackContext.onChanges += OnWorkerChange;
					name = worker.Uid + "CardControl";
				}
				else if (employeeSlotData != null)
				{
					Game.instance.user.Employees.onChildChange += OnEmployeeChange;
				}
			}
		}
		
		private Worker worker
		{
			// Any data that is not a Worker, including a SlotData, yields null.
			get { return data != null ? data as Worker : null; }
		}
		
		Employee _employee;
		private Employee employee
		{
			get 
			{
				// The lookup needs data to be a Worker, because it reads worker.Uid. If the user
				// has no matching employee, the lookup runs again on every access.
				if (_employee == null)
				{
					// Assigning through the setter, rather than the field, attaches the change
					// handler.
					employee = Game.instance.user.FindEmployeeByUid(worker.Uid);
				}

				return _employee; 
			}
			set 
			{ 
				// The setter keeps at most one employee subscription by detaching the previous
				// record before taking the new one.
				if (_employee != null)
				{
					_employee.callbackContext.onChanges -= OnEmployeChange;
				}
				
				_employee = value; 

				if (_employee != null)
				{
					_employee.callbackContext.onChanges += OnEmployeChange;
				}
			}
		}
		
		private SlotData employeeSlotData
		{
			get { return data is SlotData ? data as SlotData : null; }
		}
		
		List<string> _nextImprovementsUid;
		private List<string> nextImprovementsUid
		{
			get
			{
				if (_nextImprovementsUid == null)
				{
					// The list is fetched from the city on first use and kept for the card's
					// lifetime.
					_nextImprovementsUid = Game.instance.user.City.nextImprovementsUid;
				}
				return _nextImprovementsUid;
			}
		}
		#endregion
		
		#region Control overrides
		override protected void Initialize()
		{
			base.Initialize();
			
			// The body prefab loads through this reference; OnLoadBody receives the result.
			_bodyReference = new LoadingReference();
			_bodyReference.OnAsyncResult += OnLoadBody;

			selectionButton.onClick.AddListener(OnSelection);

			Game.instance.serverEventDispatcher.AddListener<EmployeeUpdateEvent>(
				OnEmployeeUpdateEvent, NetworkEventDispatcher.Priority.Normal);

			// masked button
			normalSS = new SpriteState();
			normalSS.pressedSprite = normalCardDown;
			normalSS.disabledSprite = disabledCard;
			
			blueSS = new SpriteState();
			blueSS.pressedSprite = blueCardDown;
			blueSS.disabledSprite = disabledCard;
		}
		
		override protected void Shutdown()
		{
			base.Shutdown();

			_bodyReference.OnAsyncResult -= OnLoadBody;
			_bodyReference.Unload();

			selectionButton.onClick.RemoveListener(OnSelection);

			Game.instance.serverEventDispatcher.RemoveListener<EmployeeUpdateEvent>(
				OnEmployeeUpdateEvent);

			// Assigning null runs the data setter, which detaches the worker or employee-list
			// handler, and the employee setter, which detaches the employee handler.
			data = null; // to have a clean unregister behavior

			Utils.DestroyChildren(workerPrefabHolder, true);
		}
		#endregion

		#region Bindings
		private void OnWorkerChange(object sender, CallbackArgs e)
		{
			UpdateUI();
		}

		private void OnEmployeeChange(object sender, CallbackArg e)
		{
			// A slot card moves to the slot of the next employee to unlock, if there is one.
			// Reassigning data subscribes again through the setter.
			Employee nextEmployee = Game.instance.user.FindNextEmployeeToUnlock();
			
			if (nextEmployee != null)
			{
				SlotData nextSlot = Game.instance.data.FindEmployeeSlot(nextEmployee.Index);
				if (nextSlot != null)
				{
					data = nextSlot;	
				}
			}
		}
		
		private void OnEmployeeUpdateEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			EmployeeUpdateEvent evt = e.evt as EmployeeUpdateEvent;
			// Server updates for other workers are ignored; only the card whose worker uid matches
			// redraws.
			string uid = evt.data["uid"] as string;
			
			if (worker != null && uid == worker.Uid)
			{
				UpdateUI();
			}
		}
		
		private void OnSelection()
		{
			// The card can be selected if its worker is unlocked or hired, or if it is a slot
			// card.
			if((worker != null && ( worker.isUnlocked || employee != null) ) || employeeSlotData != null)
			{
				selected = true;
			}
		}
		
		private void OnEmployeChange(object sender, CallbackArgs e)
		{
			// The cache is cleared so the next access looks up the employee record again.
			employee = null;
			UpdateUI();
		}
		#endregion
		
		#region Load Workers
		LoadingReference _bodyReference;
		MeshRenderer _bodyMeshRenderer;
		
		void OnLoadBody(LoadResult result)
		{
			if (result == LoadResult.Success)
			{
				GameObject bodyGo = _bodyReference.Instanciate<GameObject>();

				if (bodyGo != null)
				{
					bodyGo.transform.SetParent(workerPrefabHolder.transform, false);
					bodyGo.name = _bodyReference.name;

					ImprovementData toUnlockImp = worker.unlock != null ? 
						Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData) : null;

					// A locked worker of tier 2 or lower gets the saturation changer on its mesh
					// while a next unlock step exists and the worker is not hired.
					if (!worker.isUnlocked && worker.tier <= 2 && toUnlockImp != null && employee == null)
					{
						_bodyMeshRenderer = bodyGo.GetComponentInChildren<MeshRenderer>();

						if (_bodyMeshRenderer != null)
						{
							_bodyMeshRenderer.gameObject.AddComponent<SpineSaturateMaterialChanger>();
						}
					}
				}
			}
		}
		
		#endregion
		#region Update UI
		private void UpdateWorker()
		{
			workerStatus.text = string.Empty;

			Utils.DestroyChildren(workerPrefabHolder, true);
			_bodyReference.Unload();

			// Locked workers of tier 2 or lower still show their name and level. Only unlocked or
			// hired workers get a body load.
			if (worker.isUnlocked || employee != null || worker.tier <= 2)
			{
				string name = worker.Uid + "Card";

				if (worker.isUnlocked || employee != null)
				{
					_bodyReference.LoadAsync(name, typeof(GameObject));
				}
				
				workerName.text = string.Format("{0}, {1}.{2}", worker.data.name, 
				                                Game.instance.text.GetText("abbrevLevel").FormatTitle(), worker.Level.ToString());
			}
			else
			{
				// The name is shown when there is no unlock data, the unlock is a visible
				// achievement, or the required improvement is not among the city's next
				// improvements. Otherwise the name is blanked and the card cannot be selected.
				// UpdateInfoPanel repeats this test.
				if (worker.unlock == null || 
					(((worker.unlock.type == WorkerUnlockData.Type.Achievement && !worker.unlock.achievementData.hidden)) 
					|| (worker.unlock.type == WorkerUnlockData.Type.Improvement && !nextImprovementsUid.Contains(worker.unlock.improvementData.uid))))
				{
					workerName.text = Game.instance.text.GetWorkerText(worker.data);
				}
				else
				{
					selectionButton.interactable = false;
					workerName.text = string.Empty;
				}

				workerStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked");
			}
		}

		private void UpdateProgressBar()
		{
			if (worker.isUnlocked || employee != null)
			{
				levelProgress.gameObject.SetActive(true);

				maxLevelText.text = string.Empty;
				// At max level, a worker with unlock data shows a full gray bar; one without shows
				// the "max level" text instead of the bar.
				if (worker.Level >= worker.maxLevel)
				{
					if (worker.unlock != null)
					{
						levelProgressFill.sprite = grayFill;
						levelProgress.minValue = 0;
						levelProgress.maxValue = 1;
						levelProgress.value = 1;
					}
					else
					{
						levelProgress.gameObject.SetActive(false);
						maxLevelText.text = Game.instance.text.GetText("max_level");
					}
				}
				else
				{
					levelProgressFill.sprite = greenFill;
					levelProgress.minValue = 0;
					// The bar fills as current XP over the next-level threshold. For example, 200
					// XP against 500 fills it 40%.
					levelProgress.maxValue = worker.nextLevelXp;
					levelProgress.value = worker.Xp.value;
				}
			}
			else
			{
				levelProgress.gameObject.SetActive(false);
				maxLevelText.text = string.Empty;
			}
		}

		private void UpdateInfoPanel()
		{
			backgroundImage.material = null;
			backgroundImage.color = Color.white;

			// unlocked or not
			if (worker.isUnlocked || employee != null || worker.tier <= 2)
			{
				// A locked worker of tier 2 or lower, not hired, gets the unavailable panel with
				// its head image and the next improvement step to build. Its body and disciplines
				// are hidden.
				if (!worker.isUnlocked && worker.tier <= 2 && employee == null)
				{
					disciplinesContent.gameObject.SetActive(false);
					unavailableContent.gameObject.SetActive(true);
					workerPrefabHolder.gameObject.SetActive(false);

					ImprovementData toUnlockImp = Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData);

					if (toUnlockImp != null)
					{
						unavailableImage.LoadAsync(worker.headTextureName);

						unavailableText.text = string.Format(Game.instance.text.GetText("worker_unlock"),
							Game.instance.data.FindImprovementName(toUnlockImp), toUnlockImp.level);
					}
				}
				else
				{
					disciplinesContent.gameObject.SetActive(true);
					unavailableContent.gameObject.SetActive(false);
					workerPrefabHolder.gameObject.SetActive(true);
				}

				// Counts how many discipline slots are filled; the loop at the end hides the slots
				// after them.
				int count = 0;

				if (worker.Uid != "jack")
				{
					jackDisciplines.gameObject.SetActive(false);

					// Disciplines with value 0 or the key "mastery" are skipped. Slots are indexed
					// by count, so the disciplines array must be at least as long as the number of
					// qualifying entries.
					foreach (KeyValuePair<string, long> s in worker.data.disciplines)
					{
						if (s.Value > 0 && s.Key != "mastery")
						{
							WorkerDisciplineControl widc = disciplines[count];

							widc.gameObject.SetActive(true);

							widc.disciplineImage.LoadAsync(s.Key);
							widc.disciplineLevel.text = worker.GetDiscipline(s.Key).ToString();
							widc.name = worker.Uid + s.Key;
							count++;
						}
					}

					// With three or more disciplines, the grid aligns to the top center; with up
					// to two, it centers vertically.
					disciplinesGridLayout.childAlignment = (count > 2) ? TextAnchor.UpperCenter : TextAnchor.MiddleCenter;
				}
				else
				{
					// The "jack" worker uses its own fixed control. Because count stays 0, every
					// standard discipline slot gets hidden.
					jackDisciplines.gameObject.SetActive(true);

					for (int i = 0; i < jackDisciplines.disciplines.Length; i++)
					{
						jackDisciplines.disciplines[i].disciplineLevel.text = worker.GetDiscipline(jackDisciplines.disciplines[i].disciplineID).ToString();
					}
				}

				for (; count < disciplines.Length; count++)
				{
					disciplines[count].gameObject.SetActive(false);
				}
			}
			else
			{
				disciplinesContent.gameObject.SetActive(false);

				// When this passes, the card shows no unlock hint and cannot be selected.
				// Otherwise it names the improvement or achievement that unlocks the worker.
				if (worker.unlock == null || 
					(((worker.unlock.type == WorkerUnlockData.Type.Achievement && !worker.unlock.achievementData.hidden)) 
					|| (worker.unlock.type == WorkerUnlockData.Type.Improvement && !nextImprovementsUid.Contains(worker.unlock.improvementData.uid))))
				{
					unavailableContent.gameObject.SetActive(false);
					selectionButton.interactable = false;
				}
				else
				{
					unavailableContent.gameObject.SetActive(true);

					if (worker.unlock.type == WorkerUnlockData.Type.Improvement)
					{
						unavailableImage.LoadAsync("icon_building_" + worker.unlock.improvementData.family);

						unavailableText.text = string.Format(Game.instance.text.GetText("complete_improvement"),
							Game.instance.data.FindImprovementName(worker.unlock.improvementData),
							worker.unlock.improvementData.level);
					}
					else if (worker.unlock.type == WorkerUnlockData.Type.Achievement)
					{
						unavailableImage.LoadAsync("invisible");

						unavailableText.text = string.Format(Game.instance.text.GetText("complete_achievement"), worker.unlock.achievementData.uid);
					}
				}
			}
		}

		private void UpdateHirePanel()
		{
			// masked button
			backgroundImage.sprite = normalCardUp;
			selectionButton.spriteState = normalSS;

			goldImage.gameObject.SetActive(false);
			playerLevelShieldImage.gameObject.SetActive(false);

			workerName.SetMaterial("normal");

			hiredText.text = string.Empty;
			workerSkills.text = string.Empty;

			if (worker.isUnlocked || employee != null)
			{
				workerSkills.text = Game.instance.text.GetText("disciplines");

				// employee
				if (employee != null)
				{
					// A hired worker gets the blue card and the "hired" label, with no pay.
					goldText.text = string.Empty;

					// masked button
					backgroundImage.sprite = blueCardUp;
					selectionButton.spriteState = blueSS;

					workerName.SetMaterial("blue");
					hiredText.text = Game.instance.text.GetText("hired");
					workerSkills.SetMaterial("blue");
				}
				else
				{
					goldImage.gameObject.SetActive(true);
					// An unlocked worker who is not hired shows its pay in abbreviated form next
					// to the gold icon.
					goldText.text = Utils.abreviateNumber(worker.pay);
					workerSkills.SetMaterial("normal");
				}
			}
			else
			{
				goldText.text = string.Empty;
			}
		}

		override protected void OnUpdateUI()
		{
			// The button is re-enabled first because UpdateWorker and UpdateInfoPanel may disable
			// it during this pass.
			selectionButton.interactable = true;

			if (worker != null)
			{
				// The cache is cleared so the hire state is read fresh for this refresh.
				employee = null;

				UpdateWorker();
				UpdateProgressBar();
				UpdateInfoPanel();
				UpdateHirePanel();
				UpdateNotification();

				// User seen worker
				if (Game.instance.recentUnlockManager.workers.HasNotSeen(worker.data))
				{
					Game.instance.recentUnlockManager.workers.SetSeen(worker.data);
				}

				// The unlock flag is set locally and sent to the server. Because of the local
				// check, it is sent only once per flag.
				if (worker.isUnlocked && !Game.instance.user.Flags.HasFlag(worker.data.flag))
				{
					Game.instance.user.Flags.SetFlag(worker.data.flag, true);
					Game.instance.ServerSend("command", "SetFlag", "flag", worker.data.flag, "value", true);
				}
			}
		}
		
		private void UpdateNotification()
		{
			// The label reads "New!", using the title-cased "new" text, for unseen workers and is
			// empty otherwise.
			notificationText.text = (worker != null && Game.instance.recentUnlockManager.workers.HasNotSeen(worker.data)) ?
				string.Format("{0}!", Game.instance.text.GetText("new").FormatTitle()) : "";
		}
		
		private void OnInfo()
		{
			// Opens the detail view for this card's worker.
			ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
			viewDetail.worker = worker;
			viewDetail.ViewShow();
		}
		#endregion
	}
}
