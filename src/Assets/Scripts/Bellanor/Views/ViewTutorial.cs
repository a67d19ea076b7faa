using System;
using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// Layout view that runs the tutorials: triggers wait in line, in the static data's order; the first in line becomes currentTutorial
	/// when it can start until it reports finished.
	/// </summary>
	public class ViewTutorial : View
	{
		readonly List<TutorialChecker> _triggers = new List<TutorialChecker>();
		bool _firstOfSession = true;
		long _queuedLevel = -1; // the player's level when the tutorials were last queued

		public TutorialChecker currentTutorial { get; private set; }

		/// <summary>
		/// Kept between layouts so that waiting tutorials are not lost.
		/// </summary>
		public override bool poolView
		{
			get { return true; }
		}

		/// <summary>
		/// Queues a tutorial in the static data's order: before the first waiting one that comes after it (after the others when it has no row).
		/// </summary>
		public void AddTutorialTrigger(TutorialChecker trigger)
		{
			if (trigger != null && !_triggers.Contains(trigger))
			{
				int at = trigger.data == null ? -1 : _triggers.FindIndex(t => t.data != null && t.data.order > trigger.data.order);
				_triggers.Insert(at < 0 ? _triggers.Count : at, trigger);
			}
		}

		/// <summary>
		/// Queues a tutorial before the others.
		/// </summary>
		public void InsertTutorial(TutorialChecker trigger)
		{
			if (trigger != null)
			{
				_triggers.Remove(trigger);
				_triggers.Insert(0, trigger);
			}
		}

		void Update()
		{
			if (Game.instance == null || Game.instance.user == null)
			{
				return;
			}

			if (Game.instance.data != null && _queuedLevel != Game.instance.user.Level.value)
			{
				QueueTutorials();
			}

			if (currentTutorial != null)
			{
				if (currentTutorial.TutorialFinished())
				{
					currentTutorial.Destroy();
					currentTutorial = null;
				}
				return;
			}

			// in line: the next tutorial waits for the one before it to start (sell_item waits for its visitor)
			TutorialChecker trigger = _triggers.Count > 0 ? _triggers[0] : null;
			if (trigger != null && trigger.StartTutorial(_firstOfSession))
			{
				_triggers.Remove(trigger);
				_firstOfSession = false;
				currentTutorial = trigger;
			}
		}

		/// <summary>
		/// The tutorials of the static data that the player has not done yet and has the level for (those a level gained brings), in their order:
		/// each one's checker is the class named after it (as Tutorial.InstantiateOutroTutorial finds them).
		/// </summary>
		void QueueTutorials()
		{
			long queuedBefore = _queuedLevel;
			_queuedLevel = Game.instance.user.Level.value;

			List<TutorialData> tutorials = new List<TutorialData>(Game.instance.data.tutorials.Values);
			tutorials.Sort((a, b) => a.order.CompareTo(b.order));

			foreach (TutorialData data in tutorials)
			{
				if (Game.instance.user.Tutorials.HasFlag(data.index) || Game.instance.user.Level.value < data.level || data.level <= queuedBefore)
				{
					continue;
				}

				Type type = Type.GetType("Bellanor." + data.uid);
				if (type == null || type.IsAbstract || !typeof(TutorialChecker).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
				{
					continue;
				}

				TutorialChecker trigger = (TutorialChecker)Activator.CreateInstance(type);
				trigger.data = data;
				trigger.name = data.uid;
				AddTutorialTrigger(trigger);
			}
		}

		protected override void OnViewShutdown()
		{
			if (currentTutorial != null)
			{
				currentTutorial.Destroy();
				currentTutorial = null;
			}
			_triggers.Clear();
			_queuedLevel = -1;
		}
	}
}
