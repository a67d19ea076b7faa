using UnityEngine;

namespace Bellanor
{
	// The bulk-order merchant. In the shop (isShop) he walks in to a free shop node, or is placed there
	// at once when teleport is set; in the tavern he waits on a tavern node. A click opens the bulk view.
	public class BulkAI : BaseAI
	{
		public bool isShop = false;
		public bool teleport = false;

		void Awake()
		{
			_pooled = true;
			_hasXpControl = false;
		}

		protected override void OnStart()
		{
			if (_bubble != null)
			{
				_bubble.OnClick += OnInputMouseUpAsButton;
			}
			if (isShop)
			{
				GoInShop();
			}
			else
			{
				OnArrivedAtTarget();
				PlayAnimation(IDLE_ANIM, true);
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (_bubble != null)
				_bubble.OnClick -= OnInputMouseUpAsButton;
		}

		protected override eFloorId GetDefaultFloor()
		{
			return isShop ? eFloorId.eShop : eFloorId.eTavern;
		}

		// Walks to a free node of the shop (at once when teleport is set or no path is found).
		public void GoInShop()
		{
			_destroyWhenOnTarget = false;
			NavMeshNode node = floor.GetFreeNavNode(eFloorId.eShop, this);
			if (node == null)
				return;
			if (teleport)
			{
				teleport = false;
				Teleport(node);
				OnArrivedAtTarget();
				PlayAnimation(IDLE_ANIM, true);
				return;
			}
			currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), node.isoPosition, this);
			if (currentPath == null)
			{
				Teleport(node);
				OnArrivedAtTarget();
				PlayAnimation(IDLE_ANIM, true);
			}
		}

		protected override void OnArrivedAtTarget()
		{
			base.OnArrivedAtTarget();
			if (_bubble != null && !_destroyWhenOnTarget)
			{
				if (_loaded)
					_bubble.PopIn();
				else
					_bubble.ScaleIn();
			}
		}

		protected override void OnInputMouseUpAsButton()
		{
			var view = Game.instance.views.ViewCreate<ViewBulk>();
			view.ViewShow();
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
		}
	}
}
