/*
 * Clones the interactive NPC control as a full-screen window at init, and forwards the close
 * callback and the NPC to it.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bellanor
{
	public class ViewInteractiveNPC : View
	{
		public InteractiveNPCControl interactiveNpcControl {
			get; set;
		}
		public InteractiveNPCControl interactiveNpcControlPrefab;
		/// <summary>
		/// The write-only setters reach the control only after OnViewInit has created it. Values
		/// set earlier are dropped.
		/// </summary>
		public System.Action OnClose {
			set {
				if (interactiveNpcControl != null) {
					interactiveNpcControl.OnClose = value;
				}
			}
		}
		public InteractiveNPC NPC {
			set {
				if (interactiveNpcControl != null) {
					interactiveNpcControl.NPC = value;
				}
			}
		}

		protected override void OnViewInit ()
		{
			base.OnViewInit ();

			interactiveNpcControl = Control.Clone<InteractiveNPCControl> (interactiveNpcControlPrefab);
			WindowManager.instance.SetFullScreenWindow(interactiveNpcControl);
		}
	}
}
