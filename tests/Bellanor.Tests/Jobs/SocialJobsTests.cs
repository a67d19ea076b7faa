using System;
using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Issues 16 and 17: rankings, profiles, settings, level-up and navigation, run from Bootstrap against the server stand-in.
    public class SocialJobsTests
    {
        const string Hud = "ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/";
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";

        // The lines of the tree under the first node named so (the node included).
        static string Sub(GameSession game, string name)
        {
            var lines = game.Tree().Split('\n');
            int i = Array.FindIndex(lines, l => l.Trim() == name || l.Trim().StartsWith(name + " "));
            if (i < 0) return "";
            int indent = lines[i].Length - lines[i].TrimStart().Length;
            var sub = new List<string> { lines[i] };
            for (int j = i + 1; j < lines.Length && lines[j].Length - lines[j].TrimStart().Length > indent; j++) sub.Add(lines[j]);
            return string.Join("\n", sub);
        }

        // P40: the shop HUD's tavern button, then the navigation bar's PvP button.
        [Fact]
        public void NavigationGoesFromTheShopToTheTavernAndOnToPvP()
        {
            using (var game = GameSession.InShop())
            {
                game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && !Game.instance.views.IsInTransition(), 300), game.Tree());
                string nav = Sub(game, "NavigationControl");
                Assert.Contains("chests [button]", nav);
                Assert.Contains("pvp [button]", nav);
                Assert.DoesNotContain("workers [button]", nav);

                game.Click("ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/pvp");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StatePvP>(), 300), game.Tree());
                game.Frames(30);
                Assert.Contains("PvPHudControl", game.Tree());
            }
        }

        // P40: each button of the HUD and of the shop's navigation bar opens its screen.
        [Theory]
        [InlineData(Nav + "workers", "WorkerControl")]
        [InlineData(Nav + "modules", "ModuleControl")]
        [InlineData(Nav + "tradeHouse", "TradeControl")]
        [InlineData(Hud + "buttonSettings", "SettingsControl")]
        [InlineData(Hud + "buttonRankings", "RankingsControl")]
        [InlineData(Hud + "buttonPlayer", "DetailShopkeeperControl")]
        public void HudAndNavigationButtonsOpenTheirScreens(string button, string screen)
        {
            using (var game = GameSession.InShop())
            {
                Assert.DoesNotContain(screen, game.Tree());
                game.Click(button);
                Assert.True(game.RunUntil(() => Sub(game, "fullscreenStack").Contains(screen), 60), game.Tree());
            }
        }

        // P40 / P30: the chat button stays disabled while the player has no city (the chat connects with a city).
        [Fact]
        public void ChatIsUnavailableWithoutACity()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal("", (string)game.user.City.name);
                Assert.False(Game.instance.chat.isConnected);
                Assert.Contains("chat [button, disabled]", Sub(game, "NavigationControl"));
                Assert.False(Player.Host.Click(Nav + "buttonsLayout/chat"));
                Assert.Null(Game.instance.views.GetView<ViewChat>());
            }
        }

        // P30: with a city joined (the tutorial investments open the city, its finder joins Rivermoor) the chat
        // connects; the navigation bar's chat opens it with the channels' populations (ChatUpdate), and a typed
        // message goes to the server's world channel.
        [Fact]
        public void ChatOpensOnceInACityAndSendsAMessage()
        {
            using (var game = GameSession.InShop())
            {
                game.server.User["gold"] = 20000L;
                game.server.Push("GoldChangeEvent", new Dictionary<string, object> { { "gold", 20000L } });
                Assert.True(game.RunUntil(() => game.user.Gold == 20000, 100));
                while (!game.user.UnlockedCity())
                {
                    long before = game.user.TutorialInvest;
                    game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TutInvestButton");
                    Assert.True(game.RunUntil(() => game.user.TutorialInvest > before, 100));
                }
                game.Frames(2);
                game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CityButton");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateCity>() && !Game.instance.views.IsInTransition(), 600));
                const string cityNav = "ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/";
                game.Click(cityNav + "cityFinder");
                Assert.True(game.RunUntil(() => game.Tree().Contains("CityFinderItemControl"), 200));
                game.Frames(2);
                game.Click(Window + "CityFinderControl/joinCityListView/Content/CityFinderItemControl/joinButton");
                Assert.True(game.RunUntil(() => game.user.City.name == "Rivermoor", 200));
                Assert.True(Game.instance.chat.isConnected);
                game.Frames(5);

                game.Click(cityNav + "buttonsLayout/chat");
                Assert.True(game.RunUntil(() => Sub(game, "ChatControl").Contains("Chat city title (3)"), 120), game.Tree());
                Assert.Contains("Chat world title (4)", Sub(game, "ChatControl"));

                game.Type("WindowManager/UIHudContent/ChatControl/chatInput", "Hello Rivermoor");
                var chat = (List<object>)game.server.World["chat"];
                Assert.True(game.RunUntil(() => chat.Cast<Dictionary<string, object>>().Any(m => (string)m["text"] == "Hello Rivermoor"), 120));
                var sent = chat.Cast<Dictionary<string, object>>().Last();
                Assert.Equal(0L, sent["target"]);
                Assert.Equal(game.server.User["id"], sent["senderId"]);
            }
        }

        // P33: the world tab of the rankings lists the players by networth, from the server's GetRankings.
        [Fact]
        public void RankingsListThePlayersOfTheWorldByNetworth()
        {
            using (var game = GameSession.InShop())
            {
                game.Click(Hud + "buttonRankings");
                game.Frames(30);
                game.Click(Window + "RankingsControl/worldTab");
                Assert.True(game.RunUntil(() => Sub(game, "worldListView").Contains("nameTxt \"Ava\""), 120), game.Tree());
                string list = Sub(game, "worldListView");
                Assert.Contains("Ranking networth", Sub(game, "RankingsControl"));
                int ana = list.IndexOf("nameTxt \"Ana\""), bram = list.IndexOf("nameTxt \"Bram\""), ava = list.IndexOf("nameTxt \"Ava\"");
                Assert.True(ana >= 0 && ana < bram && bram < ava, list);
                Assert.Contains("rankTxt \"3.\"", list);
            }
        }

        // P31: a row of the rankings opens that player's profile (GetUserInfo): name, level, xp and city.
        [Fact]
        public void RankingRowOpensThatPlayersProfile()
        {
            using (var game = GameSession.InShop())
            {
                game.Click(Hud + "buttonRankings");
                game.Frames(30);
                game.Click(Window + "RankingsControl/worldTab");
                Assert.True(game.RunUntil(() => Sub(game, "worldListView").Contains("nameTxt \"Ana\""), 120), game.Tree());
                // the rows share one name, so a path reaches only the first: press Ana's row's button as the player's touch would
                var content = Player.Host.Find(Window + "RankingsControl/worldListView/Content");
                var row = content.GetComponentsInChildren<RankingControl>().First(r => r.nameTxt.text == "Ana");
                row.selectionButton.button.onClick.Invoke();
                Assert.True(game.RunUntil(() => Sub(game, "DetailShopkeeperControl").Contains("playerNameTag \"Ana\""), 120), game.Tree());
                string profile = Sub(game, "DetailShopkeeperControl");
                Assert.Contains("worldMemberCityName \"Rivermoor\"", profile);
                Assert.Contains("progressText \"1,200", profile);
                Assert.Contains("Big>5\"", profile);
            }
        }

        // P37: a game option pressed in the settings is shown switched and kept by the server (SaveSetting).
        [Fact]
        public void GameOptionIsSwitchedAndSavedOnTheServer()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal(false, ((Dictionary<string, object>)game.server.User["settings"])["multicraft"]);
                game.Click(Hud + "buttonSettings");
                game.Frames(30);
                string option = Window + "SettingsControl/gameOptionsControl/content/SettingsGameOptionControl/button";
                Assert.Contains("Settings multicraft description", Sub(game, "gameOptionsControl"));
                game.Click(option);
                Assert.True(game.RunUntil(() => Equals(((Dictionary<string, object>)game.server.User["settings"])["multicraft"], true), 120));
                game.Frames(5);
                var first = Sub(game, "SettingsGameOptionControl");
                Assert.Contains("buttonText \"Enabled\"", first);
                Assert.True(Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.Multicraft]);
            }
        }

        // P37: a language chosen in the settings is confirmed; the game takes its texts, signs in again and
        // comes back to the shop, where the settings show the chosen language's texts.
        [Fact]
        public void LanguageChosenInTheSettingsChangesTheTexts()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal("en", Game.instance.currentLanguage);
                game.Click(Hud + "buttonSettings");
                game.Frames(30);
                game.Click(Window + "SettingsControl/languageButton");
                game.Frames(5);
                // one row a language, all named alike: press the French row's button as the player's touch would
                var list = Player.Host.Find(Window + "SettingsControl/languageChangeControl/contentPanel");
                list.GetComponentsInChildren<LanguageButtonControl>().Single(l => l.language == "fr").languageButton.button.onClick.Invoke();
                game.Frames(5);
                Assert.Contains("The game needs to restart.", Sub(game, "AlertPopupControl"));
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                Assert.True(game.RunUntil(() => !game.InShopNow, 300), "the game did not sign in again");
                Assert.Equal("fr", Game.instance.currentLanguage);
                Assert.Equal("fr", Game.instance.gameCookie.GetString("language"));
                Assert.Equal("Paramètres", Game.instance.text.GetText("settings_title"));
                Assert.True(game.RunUntil(() => game.InShopNow, 1500), "the game did not come back to the shop");
                game.Frames(10);
                game.Click(Hud + "buttonSettings");
                Assert.True(game.RunUntil(() => Sub(game, "SettingsControl").Contains("topTitle \"Paramètres\""), 60), game.Tree());
                Assert.Contains("languageText \"Langue\"", Sub(game, "SettingsControl"));
            }
        }

        // P38: the server's XpChangeEvent with a level gained shows the level-up popup and its gems reward.
        [Fact]
        public void LevelGainedShowsTheLevelUpPopup()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal(5L, (long)game.user.Level);
                game.server.Push("XpChangeEvent", new Dictionary<string, object> { { "xp", 10L }, { "level", 6L }, { "levelDelta", 1L } });
                Assert.True(game.RunUntil(() => Sub(game, "fullscreenStack").Contains("PlayerLevelUpPopupControl"), 120), game.Tree());
                game.Frames(5);
                Assert.Equal(6L, (long)game.user.Level);
                string popup = Sub(game, "PlayerLevelUpPopupControl");
                Assert.Contains("LEVEL UP!", popup);
                Assert.Contains("gemsAmountText \"x1\"", popup);
            }
        }

        // P38: XP without a level gained changes the HUD's model but shows no popup.
        [Fact]
        public void XpWithoutALevelShowsNoPopup()
        {
            using (var game = GameSession.InShop())
            {
                game.server.Push("XpChangeEvent", new Dictionary<string, object> { { "xp", 2600L }, { "level", 5L }, { "levelDelta", 0L } });
                Assert.True(game.RunUntil(() => (long)game.user.Xp == 2600L, 120));
                game.Frames(30);
                Assert.DoesNotContain("PlayerLevelUpPopupControl", game.Tree());
                Assert.Equal(5L, (long)game.user.Level);
            }
        }
    }
}
