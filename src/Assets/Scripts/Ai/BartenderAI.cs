using UnityEngine;

namespace Bellanor
{
	// The barman of the tavern: stands behind the bar; a click opens the blueprints (fragments) view.
	public class BartenderAI : BaseAI
	{
		void Awake()
		{
			_hasXpControl = false;
		}

		protected override void OnStart()
		{
			if (_bubble != null)
			{
				_bubble.OnClick += OnInputMouseUpAsButton;
				_bubble.ScaleIn();
			}
			PlayAnimation(IDLE_ANIM, true);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (_bubble != null)
				_bubble.OnClick -= OnInputMouseUpAsButton;
		}

		protected override eFloorId GetDefaultFloor()
		{
			return eFloorId.eBarMan;
		}

		protected override void OnInputMouseUpAsButton()
		{
			var view = Game.instance.views.ViewCreate<ViewBlueprints>();
			view.ViewShow();
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
		}
	}
}
