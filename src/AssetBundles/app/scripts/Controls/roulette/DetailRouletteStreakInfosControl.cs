/*
 * Full-screen window showing the player's current roulette streak, the next streak bonus and the
 * bonuses already reached. Start compares Roulette.streaksAt with data.rouletteStreaks, then
 * builds one info row per streakType among the reached entries, each row holding the latest
 * reached entry of its type.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailRouletteStreakInfosControl : Control
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI currentStreakText;
        public TextMeshProUGUI nextStreakText;

        public RouletteStreakItemControl nextStreakItemControl;

        public ButtonController exitButton;
        public ButtonController closeButton;
        public RectTransform streakInfosContent;
        public RouletteStreakInfoControl rouletteStreakInfoPrefab;

        List<RouletteStreakInfoControl> _rouletteStreakInfoList;

        protected override void Start()
        {
            base.Start();

            exitButton.onClick.AddListener(OnExit);
            closeButton.onClick.AddListener(OnExit);

            titleText.text = Game.instance.text.GetText("streak_bonuses");
            currentStreakText.text = string.Format("{0} : {1}", Game.instance.text.GetText("current_streak"), Game.instance.user.Roulette.Streak);
            // When streaksAt equals the count, every streak has been reached and the last entry is
            // shown as the next bonus, which keeps the index inside the list. With 5 streaks and
            // streaksAt 5, index 4 is used; with streaksAt 3, index 3 is used.
            if(Game.instance.user.Roulette.streaksAt == Game.instance.data.rouletteStreaks.Count)
            {
                nextStreakText.text = string.Format("{0} : {1}", Game.instance.text.GetText("next_bonus"), Game.instance.data.rouletteStreaks[Game.instance.user.Roulette.streaksAt - 1].streak);
                nextStreakItemControl.streak = Game.instance.data.rouletteStreaks[Game.instance.user.Roulette.streaksAt - 1];
            }
            else
            {
                nextStreakText.text = string.Format("{0} : {1}", Game.instance.text.GetText("next_bonus"), Game.instance.data.rouletteStreaks[Game.instance.user.Roulette.streaksAt].streak);
                nextStreakItemControl.streak = Game.instance.data.rouletteStreaks[Game.instance.user.Roulette.streaksAt];
            }

            closeButton.text = Game.instance.text.GetText("close");

            _rouletteStreakInfoList = new List<RouletteStreakInfoControl>();

            // Reached entries are visited in order, and a row already showing the same streakType
            // is overwritten, otherwise a new row is cloned. newEntry is true when an existing row
            // was found. For types A, B, A this gives two rows, with the A row showing the third
            // entry.
            for (int i=0; i<Game.instance.user.Roulette.streaksAt; i++)
            {
                bool newEntry = false;
                foreach(var rouletteStreakInfo in _rouletteStreakInfoList)
                {
                    if(rouletteStreakInfo.streak.streakType == Game.instance.data.rouletteStreaks[i].streakType)
                    {
                        newEntry = true;
                        rouletteStreakInfo.streak = Game.instance.data.rouletteStreaks[i];
                    }
                }


                if(!newEntry)
                {
                    var rouletteStreakInfo = Control.Clone<RouletteStreakInfoControl>(rouletteStreakInfoPrefab);
                    rouletteStreakInfo.SetParent(streakInfosContent);
                    rouletteStreakInfo.streak = Game.instance.data.rouletteStreaks[i];
                    _rouletteStreakInfoList.Add(rouletteStreakInfo);
                }
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
