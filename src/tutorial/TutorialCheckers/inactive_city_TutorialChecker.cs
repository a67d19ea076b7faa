/*
 * Offers the inactive-city tutorial when every other city member has been signed out long enough.
 * The scan is throttled by checkAt, which moves checkCityActivity seconds ahead each time the scan
 * runs. It is skipped while canJoinCityLocalAt is still in the future.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class inactive_city : TutorialChecker
	{
		private DateTime checkAt;

		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			if (DateTime.Now < checkAt || Game.instance.user.canJoinCityLocalAt > DateTime.Now)
			{
				return false;
			}
			
			checkAt = DateTime.Now.AddSeconds(Game.instance.data.Constants.checkCityActivity);
			var activity = false;
			foreach(var member in Game.instance.user.City.members)
			{
				if (member.id != Game.instance.user.Id)
				{
					// if we joined after them signin will be more recent than signout
					// so for us they are still online
					var signin = Convert.ToDateTime(member.signin);
					var signout = Convert.ToDateTime(member.signout);

					// A member who is still online, or who signed out less than playerInactiveAt
					// seconds ago, stops the scan with activity false. A city with no other
					// members also leaves it false.
					if (signin > signout || DateTime.Now.Subtract(signout).TotalSeconds < Game.instance.data.Constants.playerInactiveAt)
					{
						activity = false;
						break;
					}
					else
					{
						activity = true;
					}
				}
			}
			
			if (activity)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialInactiveCity");
					_tutorial.gameObject.name = "TutorialInactiveCity";
				}

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}
			
			return activity;
		}

		public override bool TutorialFinished()
		{
			return _tutorial.IsFinished;
		}
	}
}
