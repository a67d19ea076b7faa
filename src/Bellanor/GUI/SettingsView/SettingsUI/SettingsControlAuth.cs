using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// One row in the account list, bound to an Auth through SetAuth, which must be called after
	/// cloning. UIUpdate shows the row only while an auth is bound. Clicking asks the user to
	/// confirm signing out: OK signs out through AuthManager, and Cancel just redraws. The
	/// remaining handlers follow sign-in, linking and unlinking results and end by redrawing the
	/// row.
	/// </summary>
	public class SettingsControlAuth :Control  {
		public bool isConnected { get; set;}
		/// <summary>
		/// Always false, so the button label is always the "logout" text.
		/// </summary>
		private bool isLinked { get { return false; } }
		
		private Auth _auth;
		
		public ButtonController authToggleButton;
		public Image authImage;
		public TextMeshProUGUI authText;
		public Material redTextMaterial;
		public Material greenTextMaterial;
		public Sprite greenButtonSprite; 
		public Sprite redButtonSprite;
		public SpriteState greenSpriteState;
		public SpriteState redSpriteState;

		protected override void Start ()
		{
			base.Start ();
			authToggleButton.onClick.AddListener(OnAuthToggle);
		}

		protected override void Shutdown ()
		{
			authToggleButton.onClick.RemoveListener(OnAuthToggle);
			// Clears the bound auth so that a later UIUpdate hides the row.
			_auth = null;

			base.Shutdown ();
		}

		public void SetAuth(Auth auth)
		{
			_auth = auth;
			// Renames the row's GameObject after the auth's name, which makes rows identifiable by
			// provider.
			base.gameObject.name = _auth.name;
			authText.text = _auth.GetDisplayName();
			authImage.sprite = _auth.GetIcon();
			UIUpdate();
		}

		private void OnAuthToggle()
		{
			PopupUtils.OkCancelPopupShow("Shop Heroes", string.Format(Game.instance.text.GetText("ask_game_signout"),
				_auth.GetDisplayName()), () => {
					AuthManager.instance.SignOut();
				}
				, () => {
					UIUpdate();
				});
		}
		
		private void OnSignInResult()
		{
			// After a successful sign-in, links the account and continues in OnLinkResult;
			// otherwise it only redraws.
			if(_auth.signedIn)
			{
				AuthManager.instance.Link(_auth,OnLinkResult);
			}
			else
			{
				UIUpdate();
			}
		}

		private void OnServerUnLinkAccount(Auth.UnlinkResult result)
		{
			if(result == Auth.UnlinkResult.Completed)
			{
				if(_auth.signedIn)
				{
					_auth.SignOut();
				}

				// After an unlink completes, makes the first other secure auth already linked to
				// the user the preferred one. The order of AuthManager.Auths decides which auth is
				// chosen.
				foreach(Auth auth in AuthManager.instance.Auths)
				{
					if(auth != _auth && auth.secure && auth.IsLinked(Game.instance.user))
					{
						AuthManager.instance.SetPreferedAuth(auth);
						break;
					}
				}
			}

			UIUpdate();
		}
		
		private void OnLinkResult(Auth.LinkResult result)
		{
			
			// When a link fails, the user can relog with this auth (OK) or sign out of it and
			// redraw (Cancel).
			if(result == Auth.LinkResult.Failed)
			{
				PopupUtils.OkCancelPopupShow("Shop Heroes", Game.instance.text.GetText("account_need_reboot"), ()=> 
				{
					AuthManager.instance.Relog(_auth);
				}, () =>
				{
					_auth.SignOut();
					UIUpdate();
				});
			}
			else if(result == Auth.LinkResult.CannotCreate)
			{
				PopupUtils.OkPopupShow("Shop Heroes", string.Format(Game.instance.text.GetText("account_link_cannot_create"),_auth.GetDisplayName()), null);
				_auth.SignOut();
				UIUpdate();
			}
			else
			{
				UIUpdate();
			}
		}
		
		public void UIUpdate()
		{
			if (_auth != null)
			{
				base.gameObject.SetActive(true);
				// Recomputed on every redraw from the current user.
				isConnected = _auth.IsLinked(Game.instance.user);
				UpdateButtons();
			} else {
				base.gameObject.SetActive(false);
			}
		}
		
		private void UpdateButtons()
		{
			authToggleButton.buttonText.text = isLinked ? Game.instance.text.GetText("linked") : Game.instance.text.GetText("logout");
			// The green material, sprite and sprite state are applied in every case; there is no
			// path to the red variants.
			authToggleButton.buttonText.fontSharedMaterial = greenTextMaterial;
			authToggleButton.button.image.sprite = greenButtonSprite;
			authToggleButton.spriteState = greenSpriteState;
		}

	}
}
