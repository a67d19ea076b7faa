/*
 * Runs the start screen's sign-in flow as a four-state machine kept in _state. After every change
 * of state, UIUpdate shows the panels for that state and the current preferred auth from
 * AuthManager. Auto sign-in first signs the preferred auth in if needed. It then counts 1.5
 * seconds in Update while feeding the loading bar, and after that SignInAndPlay closes the
 * control; a failure falls back to the "device" auth and the play button. The settings button
 * switches between a sign-out confirmation and a list of ControlSignInAuth buttons, one per
 * eligible auth, whose clicks come back to OnAuthClick.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Opencoding.Console;

namespace Bellanor
{
    public class ControlSignIn : Control
    {
        public RectTransform panelStart;
        public ButtonController buttonStart;
        public Button buttonAdvance;
        
        public RectTransform panelSetting;
        public ButtonController buttonSetting;
        public Image imageSetting;
        
        public RectTransform panelSettingSelectAuths;
        
        public RectTransform panelSettingCurrentAuth;
        public Image imageSettingCurrentAuth;
        public TextMeshProUGUI textSettingCurrentAuth;

        public ControlSignInAuth ControlSignInAuthButtonPrefabs;

        public Sprite spriteSignIn;
        public Sprite spriteSignOut;

		/// <summary>
		/// Fired from Shutdown with this control, so a listener can read showDevOption as the
		/// screen closes.
		/// </summary>
		public Action<ControlSignIn> onClose;

        /// <summary>
        /// Counts every advance-button press and is never reset; OnStartButton and OnAdvanceButton
        /// both test it against fixed counts.
        /// </summary>
        int _advanceClickCount;
		bool _advanceEnable;
        /// <summary>
        /// Seconds the SignIn state waits before SignInAndPlay runs; it also scales the loading-bar
        /// value in Update.
        /// </summary>
        const float _autoSignTime = 1.5f;
        float _autoSignInTimer;

        enum State
        {
            Init,
            SignIn,
            ShowAuths,
            PlayButton,
        }
        State _state = State.Init;

        /// <summary>
        /// Set to true only by the "dev" auth button or by the hidden advance-button sequence, each
        /// just before the control closes.
        /// </summary>
        public bool showDevOption { get; private set; }

        protected override void Initialize()
        {
			showDevOption = false;
            buttonStart.onClick.AddListener(OnStartButton);
            buttonStart.text = Game.instance.text.GetText("play");
            buttonAdvance.onClick.AddListener(OnAdvanceButton);
            
            // && binds tighter than ||, so this reads as (outside every listed portal) || console
            // active; only then is the settings listener added and the auth list built.
            if (!Bootstrap.insideFacebookCanvas && !Bootstrap.insideKongregate && 
                !Bootstrap.insideMiniclip && !Bootstrap.insideU77 && !Bootstrap.insideArmorGames 
                || DebugConsole.Activated)
            {
                buttonSetting.onClick.AddListener(OnSettingClick);
			
                foreach (var auth in AuthManager.instance.Auths)
                {
                    // Debug auths are listed only while the console is active, and "device" is
                    // never listed because the code picks it itself as the fallback.
                    if (auth.isdebug && !DebugConsole.Activated) continue;
                    if (auth.name == "device") continue;
                    // Each clone is parented under the auth list panel, so UIUpdate and Shutdown
                    // can find these buttons as children of this control.
                    ControlSignInAuth auth_control = Control.Clone(ControlSignInAuthButtonPrefabs, false);
                    auth_control.SetParent(panelSettingSelectAuths);
                    auth_control.SetAuth(auth);
                    auth_control.OnClick += OnAuthClick;
                }
            }
            
            // Runs while _state is still Init, so the start panel and auth list stay hidden until
            // Initialize(bool) picks a state.
            UIUpdate();
            
            // Hidden after setup even when its listener was added; nothing in this class makes it
            // active again.
            buttonSetting.gameObject.SetActive(false);
        }

        protected override void Shutdown()
        {
            buttonStart.onClick.RemoveListener(OnStartButton);
            buttonSetting.onClick.RemoveListener(OnSettingClick);
            buttonAdvance.onClick.RemoveListener(OnAdvanceButton);
            // Unsubscribes OnAuthClick from each auth button found under this control before
            // onClose is fired.
            ControlSignInAuth[] controls = gameObject.GetComponentsInChildren<ControlSignInAuth>();
            foreach (var control in controls)
            {
                control.OnClick -= OnAuthClick;
            }
			Utils.Fire(onClose, this);
        }
        
        /// <summary>
        /// Called by the owner to choose the first state: true starts auto sign-in, and false goes
        /// straight to the play button.
        /// </summary>
        public void Initialize(bool autoSignin)
        {
            if (autoSignin)
            {
                AutoSignin();
            }
            else
            {
                _state = State.PlayButton;
                UIUpdate();
            }
        }

        void AutoSignin()
        {
            // If the auth is already signed in, this continues at once; otherwise SignIn calls
            // DoAutoSignin back, and that method checks signedIn again to learn the result.
            if (AuthManager.instance.GetPreferedAuth().signedIn)
            {
                DoAutoSignin();
            }
            else
            {
                AuthManager.instance.GetPreferedAuth().SignIn(false, DoAutoSignin);
            }
        }
        
        void DoAutoSignin()
        {
            // On success, the countdown starts from zero and the loading bar resets with the
            // "connecting" text; on failure, "device" becomes the preferred auth and the play
            // button shows.
            if (AuthManager.instance.GetPreferedAuth().signedIn)
            {
                _state = State.SignIn;
                _autoSignInTimer = 0;
                
                Bootstrap.instance.SetLoadingProgress(0);
                Bootstrap.instance.SetProgressText(Game.instance.text.GetText("connecting"));
            }
            else
            {
                _state = State.PlayButton;
                AuthManager.instance.SetPreferedAuth("device");
            }
            UIUpdate();
        }
        
        /// <summary>
        /// Public so the owner can cancel the countdown; it clears the bar and text that
        /// DoAutoSignin set and returns to the play button.
        /// </summary>
        public void StopAutoSignin()
        {
            Bootstrap.instance.SetLoadingProgress(0);
            Bootstrap.instance.SetProgressText(string.Empty);
            _state = State.PlayButton;
            UIUpdate();
        }

        public void Update()
        {
            if (_state == State.SignIn)
            {
                _autoSignInTimer += Time.deltaTime;

                // Example: halfway, at 0.75 s, the bar is 0.75 / 1.5 / 5 = 0.1, so it never passes
                // 0.2. The state becomes PlayButton before SignInAndPlay, so Update stops counting
                // and a failed sign-in leaves the play button showing.
                if (_autoSignInTimer > _autoSignTime)
                {
                    _state = State.PlayButton;
                    UIUpdate();
                    SignInAndPlay();
                }
                else
                {
                    Bootstrap.instance.SetLoadingProgress(_autoSignInTimer / _autoSignTime / 5);
                }
            }
        }

        void OnExit()
        {
            Control.Destroy(this);
        }
        
        void OnStartButton()
        {
            // Any running countdown stops first. If the advance button was pressed exactly five
            // times, this press only arms the dev sequence; otherwise auto sign-in starts again.
            StopAutoSignin();
            if (_advanceClickCount == 5)
            {
                _advanceEnable = true;
            }
            else
            {
                AutoSignin();
            }   
        }
        
        void SignInAndPlay()
        {
            // With no preferred auth, this acts like a settings click. A signed-in auth closes the
            // screen, and any other auth is signed in with OnUserSignIn as the callback.
            if (AuthManager.instance.GetPreferedAuth() != null)
            {
                if (AuthManager.instance.GetPreferedAuth().signedIn)
                {
                    OnExit();
                }
                else
                {
                    AuthManager.instance.GetPreferedAuth().SignIn(false, OnUserSignIn);
                }
            }
            else OnSettingClick();	
        }

        void OnUserSignIn()
        {
            // The state is already PlayButton here, so on failure only the preferred auth changes
            // to "device" and the panel is refreshed.
            if (AuthManager.instance.GetPreferedAuth() != null && AuthManager.instance.GetPreferedAuth().signedIn)
            {
                OnExit();
            }
            else
            {
                AuthManager.instance.SetPreferedAuth("device");
                UIUpdate();
            }
        }

        void ShowSignOutConfirmation(Action confirm, Action cancel)
        {
            // This is reached only from AskSignOut for a non-device auth; the message adds the
            // account user after the display name when signed in.
            Auth prefered = AuthManager.instance.GetPreferedAuth();

            string desc;
            if (prefered.signedIn)
            {
                desc = string.Format("{0}\n{1} - {2}", Game.instance.text.GetText("signout_confirm"), prefered.GetDisplayName(),
                    prefered.authUser);
            }
            else
            {
                desc = string.Format("{0}\n{1}", Game.instance.text.GetText("signout_confirm"), prefered.GetDisplayName());
            }

            PopupUtils.OkCancelPopupShow("Shop Heroes", desc, confirm, cancel, true, true, true, false, false);
        }

        void OnAuthClick(Auth auth)
        {
            // The "dev" entry closes the screen with showDevOption set. Any other auth becomes
            // preferred only once it is signed in, and then AutoSignin starts the countdown again;
            // if the sign-in callback fails, nothing changes.
            if (auth.name == "dev")
            {
				showDevOption = true;
                OnExit();
            }
            else if (auth.signedIn)
            {
                AuthManager.instance.SetPreferedAuth(auth);
                AutoSignin();
            }
            else
            {
                auth.SignIn(false, () => 
                {
                    if (auth.signedIn)
                    {
                        AuthManager.instance.SetPreferedAuth(auth);
                        AutoSignin();
                    }
                });
            }
        }
        
        void ShowAuths()
        {
            _state = State.ShowAuths;
            UIUpdate();
        }
        
        void ShowPlay()
        {
            _state = State.PlayButton;
            UIUpdate();
        }

        void AskSignOut()
        {
            Auth auth = AuthManager.instance.GetPreferedAuth();
            // A "device" auth has nothing to sign out of, so the list opens at once. Otherwise,
            // confirming signs out, falls back to "device" and opens the list, and cancelling
            // leaves everything as it was.
            if (auth.name == "device")
            {
                ShowAuths();
            }
            else
            {
                ShowSignOutConfirmation(
                    () => 
                    { 
                        AuthManager.instance.GetPreferedAuth().SignOut();
                        AuthManager.instance.SetPreferedAuth(AuthManager.instance.GetAuth("device"));
                        ShowAuths();
                    }, 
                    () => { }
                );
            }
        }

        void OnSettingClick()
        {
            // Works as a toggle: it leaves the countdown or the play button for sign-out, or goes
            // from the list back to the play button; Init is ignored.
            switch (_state)
            {
                case State.SignIn:
                    StopAutoSignin();
                    AskSignOut();
                    break;
                case State.ShowAuths:
                    ShowPlay();
                    break;
                case State.PlayButton:
                    AskSignOut();
                    break;
            }
        }
        private void OnAdvanceButton()
        {
            // The count keeps rising past 7, so only the seventh press can trigger this, and only
            // if start was pressed at count 5. For example: five advance presses, then start, then
            // two more advance presses.
            _advanceClickCount++;
            if(_advanceClickCount == 7 && _advanceEnable)
            {
                showDevOption = true;
                OnExit();
            }
        }

        void UIUpdate()
        {
            // The top part shows the preferred auth; "device" hides the current-auth panel and
            // shows the sign-in sprite. Other auths show their icon, plus the user when signed in.
            Auth auth = AuthManager.instance.GetPreferedAuth();
			if (auth.name == "device") {
				panelSettingCurrentAuth.gameObject.SetActive (false);	
				imageSetting.sprite = spriteSignIn;
			} else {
				panelSettingCurrentAuth.gameObject.SetActive (true);	
				imageSetting.sprite = spriteSignOut;
				imageSettingCurrentAuth.sprite = auth.GetIcon ();
				if (auth.signedIn) {
					textSettingCurrentAuth.text = auth.authUser;
				} else {
					textSettingCurrentAuth.text = string.Empty;
				}
			}

            switch (_state)
            {
                case State.Init:
                    panelStart.gameObject.SetActive(false);
                    panelSettingSelectAuths.gameObject.SetActive(false);
                    break;
                case State.SignIn: 
                    panelStart.gameObject.SetActive(false);
                    panelSettingSelectAuths.gameObject.SetActive(false);
                    break;
                case State.ShowAuths:
                    panelStart.gameObject.SetActive(false);
                    // The panel is activated before the query because GetComponentsInChildren
                    // without includeInactive skips inactive objects; each auth button then
                    // refreshes its sprites.
                    panelSettingSelectAuths.gameObject.SetActive(true);
                    
                    ControlSignInAuth[] controls = gameObject.GetComponentsInChildren<ControlSignInAuth>();
                    foreach (var control in controls)
                    {
                        control.UIUpdate();
                    }
                    break;
                case State.PlayButton:
                    panelStart.gameObject.SetActive(true);
                    panelSettingSelectAuths.gameObject.SetActive(false);
                    break;
            }
        }
    }
}
