/*
 * Full-screen panel for an InteractiveNPC. On Start it fills level, name, class, a random dialog
 * line and background text through Game.instance.text, starts loading the NPC's HD asset and plays
 * the dialog bubble's opening animation. The exit button, OK button and click catcher all lead to
 * OnExit, which removes the current full-screen window, plays the bubble animation in reverse and
 * then invokes OnClose. NPC must be assigned before Start runs, since Start reads NPC.Uid.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

namespace Bellanor
{
	public class InteractiveNPCControl : Control
    {
        public GameObject hdSpineRoot;
        public TextMeshProUGUI visitorLevel;
        public TextMeshProUGUI visitorName;
        public TextMeshProUGUI visitorClass;
        public TextMeshProUGUI visitorDialog;
        public TextMeshProUGUI visitorDialogExtended;

        public UnityEngine.UI.Button exitButton;
        public UnityEngine.UI.Button okButton;
        public ButtonController clickCatcher;
        public Animation dialogAnimation;
        public AnimationClip dialogIn;

        /// <summary>
        /// Created once per control on the first UpdateUI and unloaded in OnDestroy.
        /// </summary>
        private LoadingReference _hd;

        public InteractiveNPC NPC
        {
            get;
            set;
        }

        public System.Action OnClose
        {
            get;
            set;
        }
        
        protected override void Start()
        {
            base.Start();
            Debug.Log("InteractiveNPCControl " + NPC.Uid);

			//Add listeners
            UpdateUI();
			exitButton.onClick.AddListener(OnExit);
            okButton.onClick.AddListener(OnExit);
            clickCatcher.onClick.AddListener(OnExit);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

			//Remove listeners
            if (_hd != null)
            {
                _hd.OnAsyncResult -= OnSplineLoadingResult;
                _hd.Unload();
            }
            exitButton.onClick.RemoveListener(OnExit);
            okButton.onClick.RemoveListener(OnExit);
            clickCatcher.onClick.RemoveListener(OnExit);
		}

		private void OnExit()
		{
			//Close window
            WindowManager.instance.RemoveCurrentFullScreenWindow();
            CloseDialogBubble();
			if (OnClose != null)
                OnClose();
        }
        private void OnSplineLoadingResult(LoadResult result)
        {
            // The load result itself isn't used; the handler only detaches itself once the load
            // reports back.
            _hd.OnAsyncResult -= OnSplineLoadingResult;
        }
        private void UpdateUI()
        {
            if (NPC != null)
            {
                // The null check keeps repeated UpdateUI calls from starting a second load.
                if (_hd == null)
                {
                    _hd = new LoadingReference();
                    _hd.OnAsyncResult += OnSplineLoadingResult;
                    _hd.LoadAsync(NPC.HdAsset, typeof(GameObject));
                }

                visitorLevel.text = NPC.Level;
                visitorName.text = Game.instance.text.GetDialogsText(NPC.Name);
                visitorClass.text = Game.instance.text.GetText(NPC.Class);
                visitorDialog.text = Game.instance.text.GetDialogsText(NPC.GetRandomDialogKey());
                visitorDialogExtended.text = Game.instance.text.GetDialogsText(NPC.Background);
                OpenDialogBubble();
            }
        }
        
        private void OpenDialogBubble()
        {
            // Resetting speed and time undoes any earlier reverse playback, so the clip runs
            // forward from the start.
            dialogAnimation[dialogIn.name].speed = 1f;
            dialogAnimation[dialogIn.name].time = 0f;
            dialogAnimation.Play(dialogIn.name);
        }

        private void CloseDialogBubble()
        {
            // Closing reuses the opening clip: a negative speed, starting from the clip's end,
            // plays it backward to its first frame.
            dialogAnimation[dialogIn.name].speed = -1f;
            dialogAnimation[dialogIn.name].time = dialogAnimation[dialogIn.name].length;
            dialogAnimation.Play(dialogIn.name);
        }
    }
}
