/*
 * Plays the hold-to-suggest tutorial only while a buyer dialog is open in a state where suggesting
 * an item is possible. When the conditions hold, it sets the dialog control's tutorialHold flag,
 * then clones and plays the tutorial. When the tutorial finishes, the flag is cleared on whatever
 * dialog view is current at that moment.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	public class hold_to_suggest : TutorialChecker
	{
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            var view = Game.instance.views.GetView<ViewDialog>();
            bool isDialogTime = false;
            // The visitor is only inspected if the user can hold to suggest, the dialog and its
            // control exist, and the hero description content has no children.
            if (Game.instance.user.CanHoldToSuggest() &&
                view != null && 
                view.dialogControl != null &&
                view.dialogControl.heroDescriptionContent.childCount == 0)
            {
                var visitor = view.dialogControl.visitor;
                // This needs a buyer with a requested item, no surcharge or discount applied yet,
                // LeaveAt at or below zero, and at least two suggestable items.
                isDialogTime = visitor != null &&
                          visitor.Type == "buyer" &&
                          !string.IsNullOrEmpty(visitor.RequestedUid) &&
                          !visitor.HasBeenSurcharged &&
                          !visitor.HasBeenDiscounted &&
                          visitor.LeaveAt <= 0 &&
                          visitor.GetSuggestableItems().Count > 1;
            }

            if (isDialogTime)
            {
                view.dialogControl.tutorialHold = true;

                // create
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialHoldToSuggest");
                    _tutorial.gameObject.name = "TutorialHoldToSuggest";
                }

                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return isDialogTime;
        }

        public override bool TutorialFinished()
        {
            if (_tutorial.IsFinished)
            {
                var view = Game.instance.views.GetView<ViewDialog>();
                if (view != null && view.dialogControl != null)
                {
                    view.dialogControl.tutorialHold = false;
                }
            }
            return _tutorial.IsFinished;
        }
    }
}
