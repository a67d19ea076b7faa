/*
 * Builds and runs a configurable alert popup: a caller fills a Config and passes it to Show, which
 * clones the popup prefab, attaches the Config and registers the clone with the WindowManager as a
 * system, fullscreen or regular popup. When Start runs, it reads that Config to fill in the text,
 * images, input field, progress area and up to two buttons, then plays the open sound. Button
 * clicks run the caller's actions and, if closeOnAction is set, close the popup through OnExit,
 * which removes the window the same way Show registered it. The private flag _hasInteracted is
 * shared by the click handlers and OnDestroy, which uses it to fire onExit only when no action
 * ran, and _isClosing stops the per-frame update callbacks once closing starts.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

namespace Bellanor
{
    public class AlertPopupControl : Control
    {
        /// <summary>
        /// Settings read by Show, Start, InitButton, OnExit, Update and OnDestroy; it must be
        /// complete before Show is called, because Start reads it without null checks.
        /// </summary>
        public class Config
        {
            /// <summary>
            /// Takes precedence over isFullscreen in both Show and OnExit, so a system popup is
            /// never registered as fullscreen.
            /// </summary>
            public bool isSystem;

            /// <summary>
            /// Defaults to true, so a non-system popup is fullscreen unless the caller sets this to
            /// false.
            /// </summary>
            public bool isFullscreen = true;
            public bool ignoreBlur;
            public bool ignoreUnselect;
            public string name;

            public bool showExit = true;
            public bool canExit = true;
            /// <summary>
            /// When true, every button path that runs an action also closes the popup; the generic
            /// button handler closes even if the button has no action.
            /// </summary>
            public bool closeOnAction = true;
            public string topImage = "icon_shopheroes";
            public bool topImageShadow;
            public string title;
            public string body;
            public string inputPlaceholder;
            public string inputInfo;
            public string inputRules;
            public InputField.CharacterValidation inputValidation;
            /// <summary>
            /// Passed straight to the input field's character limit, and only applied when useInput
            /// is the content branch chosen in Start.
            /// </summary>
            public int inputLimit;
            public Action onSelect;
            public Action onDeselect;
            public bool hideInput = true;

            /// <summary>
            /// Only the progress container is shown; nothing here fills the progress text or bar,
            /// so the caller must do that, for example through update or updateObj.
            /// </summary>
            public bool useProgress;
            public bool useInput;

            public string topBody;
            public string bottomBody;
            public Material bottomBodyMat;

            public string buttonMiddleText;

            public string middleRightBody;
            public string middleLeftImage;
            /// <summary>
            /// Fired from OnDestroy only when no button action ran, so it covers the exit button,
            /// the click catcher, and any other way the popup is destroyed.
            /// </summary>
            public Action onExit;
            public Button button1;
            public Button button2;


            /// <summary>
            /// Both callbacks run every frame from Update until OnExit sets _isClosing.
            /// </summary>
            public Action update;
            public Action<AlertPopupControl> updateObj;


            /// <summary>
            /// If set, Start clones this under the content transform and hands it prefabData.
            /// </summary>
            public ObjectControl prefab;
            public object prefabData;
        }

        public class Button
        {
            /// <summary>
            /// Chooses which prefab button InitButton uses and which click logic applies: Gold and
            /// GoldAdvanced are disabled when gold falls short, while Gems and GemsAdvanced get
            /// their own confirmation flow instead of the generic handler.
            /// </summary>
            public enum Mode
            {
                Positive,
                Negative,
                Gold,
                Gems,
                Custom,
                Yellow,

                GoldAdvanced,
                GemsAdvanced
            }

            public string name;
            public Mode mode;
            public UnityEngine.Events.UnityAction action;
            public string text;
            public string title;
            public long gemsCost;
            public long goldCost;
            /// <summary>
            /// Used by Custom as the button image and by GoldAdvanced as an optional extra image;
            /// customText applies only to GoldAdvanced.
            /// </summary>
            public string customImage;
            public string customText;
            /// <summary>
            /// ANDed with any state the mode already set, so it can turn off a button but can't
            /// turn on a gold button the player cannot afford.
            /// </summary>
            public bool interactable = true;
            public bool active = true;
        }

        public ImageLoader topImage;
        public Shadow topImageShadow;
        public TextMeshProUGUI title;
        public RectTransform content;
        public TextMeshProUGUI body;
        public TextMeshProUGUI topBody;
        public TextMeshProUGUI bottomBody;
        public TextMeshProUGUI middleRightBody;
        public ImageLoader middleLeftImage;
        public InputFieldController inputField;
        public Text inputPlaceholder;
        public TextMeshProUGUI inputInfo;
        public TextMeshProUGUI inputRules;
        public ButtonController inputInfoClickCatcher;

        public Material[] qualitiesMat;

        public ButtonController exitButton;
        public ButtonController positiveButton;
        public ButtonController positiveButton2;
        public ButtonController negativeButton;
        public ButtonController goldButton;
        public ButtonController gemsButton;
        public ConfirmGemsPurchaseControl gemsConfirm;
        public ButtonController customButton;
        public ImageLoader customButtonImage;
        public ButtonController yellowButton;
        public ButtonController goldAdvanced;
        public ImageLoader goldAdvancedCustomImage;
        public TextMeshProUGUI goldAdvancedCustomTxt;
        public ButtonController gemsAdvanced;
        public ButtonControllerCurrencyConfirm gemsAdvancedCurrency;
        public TextMeshProUGUI buttonMiddleText;

        public RectTransform progressRect;
        public TextMeshProUGUI progressText;
        public Slider progressBar;
        public TextMeshProUGUI progressDescription;

        public Font defaultFont;

        /// <summary>
        /// Set once OnExit starts closing, so Update stops running the config callbacks while
        /// removal is pending.
        /// </summary>
        bool _isClosing;
        /// <summary>
        /// Set only when a button action actually runs; a button with a null action, or a cancelled
        /// gems confirmation, leaves it false, so onExit still fires on destroy.
        /// </summary>
        bool _hasInteracted;
        /// <summary>
        /// Counts buttons bound so far; the first Positive button takes positiveButton only if no
        /// button was bound before it.
        /// </summary>
        int _btnCount;

        public Config config { get; set; }

        /// <summary>
        /// The config is assigned right after cloning and before registration, because Start reads
        /// it when the clone first runs.
        /// </summary>
        public static AlertPopupControl Show(Config config)
        {
            AlertPopupControl control = Control.Clone(WindowManager.instance.PopupsControls.AlertPopupPrefab, false);
            control.config = config;

            if(config.isSystem)
            {
                WindowManager.instance.SetSystemPopupWindow(control,config.ignoreBlur,config.ignoreUnselect);                
            }
            else if (config.isFullscreen)
            {
                WindowManager.instance.SetFullScreenWindow(control,config.ignoreBlur,config.ignoreUnselect);
            }
            else 
            {
                WindowManager.instance.SetPopupWindow(control,config.ignoreBlur,config.ignoreUnselect);
            }

            return control;
        }

        /// <summary>
        /// True while the popup is raised 180 units for the input field, so repeated select or
        /// deselect events don't stack the offset.
        /// </summary>
        bool _isUp;

        protected override void Start()
        {
            base.Start();

            // The top image also stays hidden while the LoadingManager is not initialized, even
            // when a name is set.
            if(!String.IsNullOrEmpty(config.topImage) && LoadingManager.instance.isInitialized())
            {
                topImage.LoadAsync(config.topImage);
            }
            else 
            {
                topImage.gameObject.SetActive(false);
            }

            if (!String.IsNullOrEmpty(config.middleLeftImage) && LoadingManager.instance.isInitialized())
            {
                middleLeftImage.LoadAsync(config.middleLeftImage);
            }
            else
            {
                middleLeftImage.gameObject.SetActive(false);
            }

            topImageShadow.enabled = config.topImageShadow;

            title.text = config.title;

            buttonMiddleText.gameObject.SetActive(!String.IsNullOrEmpty(config.buttonMiddleText));
            buttonMiddleText.text = config.buttonMiddleText;

            // The content branches are exclusive and the first match wins, in this order: body,
            // progress, input, top and bottom bodies, middle right body. For example, a config
            // with both body and useInput set shows the body text and never activates the input
            // field.
            if (!String.IsNullOrEmpty(config.body))
            {
                body.text = config.body;
            }
            else if (config.useProgress)
            {
                progressRect.gameObject.SetActive(true);
            }
            else if (config.useInput)
            {
                inputField.gameObject.SetActive(true);
                inputField.characterLimit = config.inputLimit;
                inputField.characterValidation = config.inputValidation;
                inputField.onSelect += config.onSelect;
                // The caller's handler is attached before OnSelectInputField, and both run on each
                // select, which raises the popup while the field is focused.
                inputField.onSelect += OnSelectInputField;
                inputField.onDeselect += config.onDeselect;
                inputField.onDeselect += OnDeselectInputField;
                inputField.hideInput = config.hideInput;
                inputPlaceholder.text = config.inputPlaceholder;
                inputPlaceholder.font = Game.instance.IsAsianLanguage() ? Game.instance.asianFont : defaultFont;
                inputInfo.text = config.inputInfo;
                inputRules.text = config.inputRules;

                // Emoji are filtered out of typed input; OnDestroy removes this handler again.
                inputField.onValidateInput += Utils.FilterEmoji;
            }
            else if (!String.IsNullOrEmpty(config.topBody))
            {
                topBody.text = config.topBody;
                bottomBody.text = config.bottomBody;
                bottomBody.fontSharedMaterial = config.bottomBodyMat;
            }
            else if (!String.IsNullOrEmpty(config.middleRightBody))
            {
                middleRightBody.text = config.middleRightBody;
            }

            // Binding order matters: button1 is counted first, so with two Positive buttons,
            // button1 gets positiveButton and button2 gets positiveButton2.
            InitButton(config.button1);
            InitButton(config.button2);

            exitButton.onClick.AddListener(OnExit);
            inputInfoClickCatcher.onClick.AddListener(OnExit);

            // While the popup is open, the window manager's close is disabled; OnDestroy turns it
            // back on.
            if (!config.canExit)
            {
                WindowManager.instance.disableClose = true;
            }

            exitButton.gameObject.SetActive(config.showExit);
            inputInfoClickCatcher.gameObject.SetActive(config.showExit);

            if (config.prefab != null)
            {
                ObjectControl control = Clone(config.prefab, false);

                control.data = config.prefabData;
                control.SetParent(content);
            }

            if (!String.IsNullOrEmpty(config.name))
            {
                gameObject.name = config.name;
            }

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        /// <summary>
        /// Back navigation follows the same canExit rule as the exit button.
        /// </summary>
        public override bool CanGoBack()
        {
            return config.canExit;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The WindowManager null check covers teardown when the manager may already be gone.
            if (!config.canExit && WindowManager.instance != null)
            {
                WindowManager.instance.disableClose = false;
            }

            if (!_hasInteracted)
            {
                config.onExit.Fire();
            }

            exitButton.onClick.RemoveListener(OnExit);
            inputInfoClickCatcher.onClick.RemoveListener(OnExit);

            inputField.onValidateInput -= Utils.FilterEmoji;
        }

        /// <summary>
        /// Picks a prefab button for the given mode, sets its text, title, visibility and name, and
        /// wires its click handler; a null button leaves all buttons untouched.
        /// </summary>
        void InitButton(Button btn)
        {
            if (btn == null)
            {
                return;
            }

            ButtonController control = null;

            switch (btn.mode)
            {
                case Button.Mode.Positive:
                // Example: button1 Negative and button2 Positive make _btnCount 1 when the
                // Positive button is bound, so it uses positiveButton2.
                control = _btnCount == 0 ? positiveButton : positiveButton2;
                break;

                case Button.Mode.Negative:
                control = negativeButton;
                break;

                case Button.Mode.Gold:
                control = goldButton;
                control.interactable = Game.instance.user.Gold >= btn.goldCost;
                break;

                case Button.Mode.GoldAdvanced:
                control = goldAdvanced;
                control.interactable = Game.instance.user.Gold >= btn.goldCost;
                if (!String.IsNullOrEmpty(btn.customImage))
                {
                    goldAdvancedCustomImage.gameObject.SetActive(true);
                    goldAdvancedCustomImage.LoadAsync(btn.customImage);
                }
                if (!String.IsNullOrEmpty(btn.customText))
                {
                    goldAdvancedCustomTxt.text = btn.customText;
                }
                break;

                // Gems buttons skip the generic handler. A zero cost with an action runs at once,
                // a sufficient balance opens a purchase confirmation, and otherwise the
                // missing-gems popup is shown.
                case Button.Mode.Gems:
                control = gemsButton;
                control.onClick.AddListener(() =>
                {
                    if (btn.gemsCost == 0 && btn.action != null)
                    {
                        _hasInteracted = true;
                        btn.action();
                        if (config.closeOnAction)
                        {
                            OnExit();
                        }
                    }
                    else if (Game.instance.user.Gems >= btn.gemsCost)
                    {
                        gemsConfirm.gameObject.SetActive(true);
                        // Only a Confirm result with a non-null action marks interaction, runs the
                        // action and may close the popup; any other result leaves the popup open.
                        gemsConfirm.Init((ConfirmGemsPurchaseControl.DialogResult result) =>
                        {
                            if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                            {
                                if (btn.action != null)
                                {
                                    _hasInteracted = true;
                                    btn.action();
                                    if (config.closeOnAction)
                                    {
                                        OnExit();
                                    }
                                }
                            }
                        });
                    }
                    else
                    {
                        PopupUtils.MissingGemsShow(false);
                    }
                });
                break;

                case Button.Mode.GemsAdvanced:
                control = gemsAdvanced;
                control.onClick.AddListener(() =>
                {
                    if (btn.gemsCost == 0)
                    {
                        _hasInteracted = true;
                    }

                    if (btn.gemsCost == 0 && btn.action != null)
                    {
                        btn.action();

                        if (config.closeOnAction)
                        {
                            OnExit();
                        }
                    }
                    else
                    {
                        // For a nonzero cost, the currency confirmation's callback marks
                        // interaction, runs the action if any, and closes the popup if
                        // closeOnAction is set.
                        gemsAdvancedCurrency.Activate(ButtonControllerCurrencyConfirm.Type.Gems, btn.gemsCost, () =>
                         {
                             _hasInteracted = true;

                             if (btn.action != null)
                             {
                                 btn.action();
                             }

                             if (config.closeOnAction)
                             {
                                 OnExit();
                             }
                         });
                    }
                });
                break;

                case Button.Mode.Custom:
                control = customButton;
                customButtonImage.LoadAsync(btn.customImage);
                break;

                case Button.Mode.Yellow:
                control = yellowButton;
                break;
            }

            if (control != null)
            {
                _btnCount++;

                control.gameObject.SetActive(btn.active);
                control.text = btn.text;
                control.title = btn.title;

                // Gems modes were wired above, so adding this handler to them would run their
                // action twice.
                if (btn.mode != Button.Mode.Gems && btn.mode != Button.Mode.GemsAdvanced)
                {
                    control.onClick.AddListener( () =>
                     {
                         if (btn.action != null)
                         {
                             _hasInteracted = true;
                             btn.action();
                         }

                         if (config.closeOnAction)
                         {
                             OnExit();
                         }
                     });
                }

                // This keeps the affordability result from the Gold modes and also respects the
                // prefab's existing state.
                control.interactable = control.interactable && btn.interactable;

                if (!String.IsNullOrEmpty(btn.name))
                {
                    control.gameObject.name = btn.name;
                }
            }
        }

        /// <summary>
        /// Removes the window the same way Show registered it: system popups remove this instance,
        /// while regular popups pass null to the window manager.
        /// </summary>
        void OnExit()
        {
            _isClosing = true;

            if(config.isSystem)
            {
                WindowManager.instance.RemovePopupWindow(this);
            }
            else if (config.isFullscreen)
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
            }
            else 
            {
                WindowManager.instance.RemovePopupWindow(null);
            }
        }

        void OnSelectInputField()
        {
            if (_isUp)
                return;

            _isUp = true;
            // Shifts the popup up 180 local units, so one select followed by one deselect returns
            // it exactly to where it started.
            transform.localPosition += new Vector3(0, 180f, 0);
        }

        void OnDeselectInputField()
        {
            if (!_isUp)
                return;

            _isUp = false;
            transform.localPosition -= new Vector3(0, 180f, 0);
        }

        /// <summary>
        /// Runs the config's per-frame hooks, passing this popup to updateObj so the hook can
        /// change its UI, for example the progress bar.
        /// </summary>
        void Update()
        {
            if (!_isClosing)
            {
                config.update.Fire();
                config.updateObj.Fire(this);
            }
        }
    }
}
