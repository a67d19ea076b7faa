/*
 * Fills the info tab's labels with localized titles and the player's own statistics. Start fills
 * them only in User mode, so when a city member is shown these labels are left untouched. Large
 * totals are abbreviated, while the blueprint and vote counts are written in full with a comma
 * separator.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
public class DetailShopkeeperInfoControl : Control {

    public TMPro.TextMeshProUGUI lastActiveTitle = null;
    public TMPro.TextMeshProUGUI lastActive = null;

    public TMPro.TextMeshProUGUI networthTitle = null;
    public TMPro.TextMeshProUGUI networth = null;

    public TMPro.TextMeshProUGUI cityInvestmentTitle = null;
    public TMPro.TextMeshProUGUI cityInvestment = null;

    public TMPro.TextMeshProUGUI blueprintTitle = null;
    public TMPro.TextMeshProUGUI blueprint = null;

    public TMPro.TextMeshProUGUI itemSoldTitle = null;
    public TMPro.TextMeshProUGUI itemSold = null;

    public TMPro.TextMeshProUGUI itemCraftedTitle = null;
    public TMPro.TextMeshProUGUI itemCrafted = null;

    public TMPro.TextMeshProUGUI appealScoreTitle = null;
    public TMPro.TextMeshProUGUI appealScore = null;

    public TMPro.TextMeshProUGUI voteTitle = null;
    public TMPro.TextMeshProUGUI vote = null;

    public DetailShopkeeperControl skControl = null;

    protected override void Start() {
        base.Start();

        if(skControl.mode == DetailShopkeeperControl.Mode.User) {
            UpdateUI();
        }

    }

    private void UpdateUI() {
        //title update
        lastActiveTitle.text = Game.instance.text.GetText("last_active_title", true);
        networthTitle.text = Game.instance.text.GetText("networth_title", true);
        cityInvestmentTitle.text = Game.instance.text.GetText("city_investments_title", true);
        blueprintTitle.text = Game.instance.text.GetText("blueprints_title", true);
        itemSoldTitle.text = Game.instance.text.GetText("items_sold_title", true);
        itemCraftedTitle.text = Game.instance.text.GetText("items_crafted_title", true);
        appealScoreTitle.text = Game.instance.text.GetText("appeal_score_title", true);
        voteTitle.text = Game.instance.text.GetText("vote_title", true);
       
        var user = Game.instance.user;

        // The player's own profile is always reported as online.
        lastActive.text = Game.instance.text.GetText("online", true);

        networth.text = Utils.abreviateNumber(user.AchievementStats.nw);
        cityInvestment.text = Utils.abreviateNumber(user.AchievementStats.investor);
        // The blueprint count is the sum of seven separate category counters.
        blueprint.text = Utils.FormatNumber(user.AchievementStats.blades + user.AchievementStats.sticks + user.AchievementStats.range + user.AchievementStats.tank + user.AchievementStats.spell + user.AchievementStats.rogue + user.AchievementStats.royals, ',');
        itemSold.text = Utils.abreviateNumber(user.AchievementStats.trader);
        itemCrafted.text = Utils.abreviateNumber(user.AchievementStats.factory);
        // Votes are counted by the city for the player's id.
        vote.text = Utils.FormatNumber(Game.instance.user.City.VoteCount(user.Id), ',');
        // The appeal score is read from the player's modifier values under the key "appeal_score".
        appealScore.text = Utils.abreviateNumber(Game.instance.user.Modifier.value["appeal_score"]);
    }
}
}
