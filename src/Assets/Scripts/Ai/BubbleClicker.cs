/*
 * Passes mouse up, down and exit on this object's colliders to the assigned AiBubble. It keeps
 * every child BoxCollider2D enabled only while the bubble is visible, subscribing to the bubble's
 * visibility change in Start and unsubscribing in OnDestroy.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor{
	public class BubbleClicker : InputBehaviour {
		
		public AiBubble aiBubble = null;
		
		List<BoxCollider2D> _buubleColliders = new List<BoxCollider2D>();
		
		protected override void Start () {
			base.Start();
			
			// Colliders are gathered once here, so colliders added later are not toggled.
			_buubleColliders.AddRange(GetComponentsInChildren<BoxCollider2D>());
			
			aiBubble.onVisibleChange += OnBubbleVisisbleChange;
			
			EnableColliders(aiBubble.isVisible);
		}
		
		void EnableColliders(bool enable) {
			foreach(BoxCollider2D c in _buubleColliders) {
				c.enabled = enable;
			}
		}
		
		void OnDestroy () {
			aiBubble.onVisibleChange -= OnBubbleVisisbleChange;
		}
		
		protected override void OnInputMouseUpAsButton() {
			if(aiBubble != null)
			{
				aiBubble.OnMouseUp();	
			}
		}
		
		protected override void OnInputMouseDown() {
			if(aiBubble != null)
			{
				aiBubble.OnMouseDown();	
			}
		}
		
		protected override void OnInputMouseExit() {
			if(aiBubble != null)
			{
				aiBubble.OnMouseExit();	
			}
		}

        void OnBubbleVisisbleChange(bool visible)
        {
            EnableColliders(visible);
        }
    }
}
