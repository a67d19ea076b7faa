/*
 * A MonoBehaviour with only public prefab fields, one per popup or window type, and no methods.
 * Nothing in it loads, instantiates or checks these references.
 */
using UnityEngine;

namespace Bellanor
{
    public class PopupsControls : MonoBehaviour
    {
        //placeholder to enforce prefabs load only when needed
        //"Load on menu init" is still visible 
        public AlertPopupControl AlertPopupPrefab;
        public EventPopupControl EventPopupPrefab;
        public FreeGemsPopupControl FreeGemsPopupControl;
        public PromotionsControl promotionsPrefab;
        public LiveopsPopupControl liveOpsPopupPrefab;
        public PlayerLevelUpPopupControl PlayerLevelUpPopupControl;
        public PushNotificationPopupControl PushNotificationPopupControl;
        public FacebookTutorialPopupControl facebookTutorialPopupControl;
        public TradeConfirmation tradeConfirmationPrefab;
        public ChatReportPopupControl chatReportPopupPrefab;
        public PvPResultPopupControl pvpResultPopupPrefab;
        public CityFinderControl cityFinderPrefab;
        public PvpHonorChangedControl pvpHonorChangedPrefab;
        public PvpSeasonRewardsControl pvpSeasonRewardsPrefab;
        public PvpSeasonRewardPopupControl pvpSeasonRewardsPopup;
    }
}
