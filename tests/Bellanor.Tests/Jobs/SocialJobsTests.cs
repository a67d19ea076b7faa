using System;
using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Rankings, profiles, settings, level-up and navigation, run from Bootstrap against the server stand-in.
    public class SocialJobsTests
    {
        const string Hud = "ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/";
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Settings = "WindowManager/stacksManager/popupStack/stack/SettingsControl/";

        // The lines of the tree under the first node named so (the node included).
        static string Sub(GameSession game, string name)
        {
            // With no session, the tree is read from Player.Host directly, as the naming test does
            // with its own server.
            var lines = (game != null ? game.Tree() : Player.Host.Tree()).Split('\n');
            // A line matches when its trimmed text is the name alone or the name followed by a
            // space and its annotations, so "NavigationControl [button]" matches but
            // "NavigationControlX" does not. Only the first match in the tree is used.
            int i = Array.FindIndex(lines, l => l.Trim() == name || l.Trim().StartsWith(name + " "));
            // A missing node gives "", so Contains assertions on it fail and DoesNotContain
            // assertions pass.
            if (i < 0) return "";
            int indent = lines[i].Length - lines[i].TrimStart().Length;
            var sub = new List<string> { lines[i] };
            // The subtree ends at the first line indented no deeper than the match, so a sibling
            // or a parent stops it.
            for (int j = i + 1; j < lines.Length && lines[j].Length - lines[j].TrimStart().Length > indent; j++) sub.Add(lines[j]);
            return string.Join("\n", sub);
        }

        // The shop HUD's tavern button, then the navigation bar's PvP button.
        [Fact]
        public void NavigationGoesFromTheShopToTheTavernAndOnToPvP()
        {
            using (var game = GameSession.InShop())
            {
                game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
                // The navigation bar is read only after the transition ends. Until then the
                // tavern's buttons may not be in place.
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && !Game.instance.views.IsInTransition(), 300), game.Tree());
                string nav = Sub(game, "NavigationControl");
                Assert.Contains("chests [button]", nav);
                Assert.Contains("pvp [button]", nav);
                Assert.DoesNotContain("workers [button]", nav);

                // After the move, the bar sits under LayoutTavern, so the workshop Nav path does
                // not reach it.
                game.Click("ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/pvp");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StatePvP>(), 300), game.Tree());
                game.Frames(30);
                Assert.Contains("PvPHudControl", game.Tree());
            }
        }

        // Each button of the HUD and of the shop's navigation bar opens its screen.
        [Theory]
        [InlineData(Nav + "workers", "WorkerControl")]
        [InlineData(Nav + "modules", "ModuleControl")]
        [InlineData(Nav + "tradeHouse", "TradeControl")]
        [InlineData(Hud + "buttonRankings", "RankingsControl")]
        [InlineData(Hud + "buttonPlayer", "DetailShopkeeperControl")]
        public void HudAndNavigationButtonsOpenTheirScreens(string button, string screen)
        {
            using (var game = GameSession.InShop())
            {
                // The screen is absent before the press, so finding it afterward shows that the
                // press opened it.
                Assert.DoesNotContain(screen, game.Tree());
                game.Click(button);
                // Only the fullscreen stack is searched, so a screen opened in another stack does
                // not count.
                Assert.True(game.RunUntil(() => Sub(game, "fullscreenStack").Contains(screen), 60), game.Tree());
            }
        }

        // The chat button stays disabled while the player has no city (the chat connects with a city).
        [Fact]
        public void ChatIsUnavailableWithoutACity()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal("", (string)game.user.City.name);
                Assert.False(Game.instance.chat.isConnected);
                Assert.Contains("chat [button, disabled]", Sub(game, "NavigationControl"));
                // Click returns false on a disabled button.
                Assert.False(Player.Host.Click(Nav + "buttonsLayout/chat"));
                Assert.Null(Game.instance.views.GetView<ViewChat>());
            }
        }

        const string CityNav = "ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/";
        const string ChatPanel = "WindowManager/UIHudContent/ChatControl/";
        const string Row = ChatPanel + "chatContent/ChatPlayerControl/";

        // Joins the city Rivermoor as the player does (the tutorial investments open the city, its finder joins it); the chat connects.
        static void JoinCity(GameSession game)
        {
            CityJobsTests.JoinRivermoor(game);
            Assert.True(Game.instance.chat.isConnected);
        }

        static void OpenChat(GameSession game)
        {
            game.Click(CityNav + "buttonsLayout/chat");
            // The count in brackets is the channel's population from ChatUpdate, so waiting on it
            // waits for that update.
            Assert.True(game.RunUntil(() => Sub(game, "ChatControl").Contains("Chat city title (3)"), 120), game.Tree());
        }

        // With a city joined the chat connects; the navigation bar's chat opens it with the channels' populations
        // (ChatUpdate), and a typed message goes to the server's world channel and comes back as a row of the chat.
        [Fact]
        public void ChatOpensOnceInACityAndSendsAMessage()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                JoinCity(game);
                OpenChat(game);
                Assert.Contains("Chat world title (4)", Sub(game, "ChatControl"));

                game.Type(ChatPanel + "chatInput", "Hello Rivermoor");
                // The list is read once; the wait below sees new messages only because the server
                // appends to this same list.
                var chat = (List<object>)game.server.World["chat"];
                Assert.True(game.RunUntil(() => chat.Cast<Dictionary<string, object>>().Any(m => (string)m["text"] == "Hello Rivermoor"), 120));
                // The player's message is taken to be the last one the server appended.
                var sent = chat.Cast<Dictionary<string, object>>().Last();
                // The server stores numbers as long, so the expected value must be 0L. A boxed int
                // 0 would not equal it.
                Assert.Equal(0L, sent["target"]);
                Assert.Equal(game.server.User["id"], sent["senderId"]);
                Assert.True(game.RunUntil(() => Sub(game, "chatContent").Contains("text \"Hello Rivermoor\""), 60), game.Tree());
                // The text arrives first; the frames let the row fill its other fields before they
                // are read.
                game.Frames(2);
                string row = Sub(game, "ChatPlayerControl");
                Assert.Contains("playerName \"Ava\"", row);
                Assert.Contains("timestamp \"0s ago\"", row);
                // the player's own row offers no profile or report
                game.Click(Row + "selectionButton");
                Assert.DoesNotContain("optionsPanel", Sub(game, "ChatPlayerControl"));
            }
        }

        // Another player's message (Ana's, kept by the server) is a row of its channel once the chat opens; pressing it
        // offers the profile, which opens that player's profile (GetUserInfo) in place of the chat.
        [Fact]
        public void ChatRowOpensTheSendersProfile()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                JoinCity(game);
                OpenChat(game);
                Assert.True(game.RunUntil(() => Sub(game, "chatContent").Contains("text \"Hello\""), 60), game.Tree());
                game.Frames(2);
                Assert.Contains("playerName \"Ana\"", Sub(game, "ChatPlayerControl"));
                Assert.DoesNotContain("profileButton", Sub(game, "ChatPlayerControl"));

                game.Click(Row + "selectionButton");
                Assert.Contains("profileButton [button]", Sub(game, "optionsPanel"));
                game.Click(Row + "optionsPanel/profileButton");
                Assert.True(game.RunUntil(() => Sub(game, "DetailShopkeeperControl").Contains("playerNameTag \"Ana\""), 120), game.Tree());
                // The profile opens in place of the chat, so the chat view is gone.
                Assert.Null(Game.instance.views.GetView<ViewChat>());
                Assert.Contains("worldMemberCityName \"Rivermoor\"", Sub(game, "DetailShopkeeperControl"));
            }
        }

        // A message is reported from its row: the report popup shows it; Cancel sends nothing, Report sends it to the
        // server (ReportChatMessage) and the sender can no longer be reported from the chat.
        [Fact]
        public void ChatMessageIsReported()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                JoinCity(game);
                OpenChat(game);
                Assert.True(game.RunUntil(() => Sub(game, "chatContent").Contains("text \"Hello\""), 60), game.Tree());
                game.Frames(2);
                game.Click(Row + "selectionButton");
                const string popup = "WindowManager/stacksManager/systemStack/stack/ChatReportPopupControl/";

                game.Click(Row + "optionsPanel/reportButton");
                Assert.True(game.RunUntil(() => Sub(game, "ChatReportPopupControl").Contains("messageText \"Hello\""), 30), game.Tree());
                game.Click(popup + "cancelButton");
                game.Frames(10);
                Assert.DoesNotContain("ChatReportPopupControl", game.Tree());
                // The "reports" key is absent until the first report, so Cancel must not create
                // it.
                Assert.False(game.server.World.ContainsKey("reports"));
                Assert.Contains("reportButton [button]", Sub(game, "optionsPanel"));

                game.Click(Row + "optionsPanel/reportButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("ChatReportPopupControl"), 30));
                game.Click(popup + "reportButton");
                Assert.True(game.RunUntil(() => game.server.World.ContainsKey("reports"), 60));
                // Single holds only if the earlier Cancel added no report.
                var report = ((List<object>)game.server.World["reports"]).Cast<Dictionary<string, object>>().Single();
                // The report names the kept message's sender, not the player.
                Assert.Equal("p2", report["senderId"]);
                Assert.Equal("Hello", report["text"]);
                Assert.DoesNotContain("ChatReportPopupControl", game.Tree());
                Assert.Contains("reportButton [button, disabled]", Sub(game, "optionsPanel"));
                // pressed again, the row still keeps the sender reported
                game.Click(Row + "selectionButton");
                game.Click(Row + "selectionButton");
                Assert.Contains("reportButton [button, disabled]", Sub(game, "optionsPanel"));
            }
        }

        // Back in the shop, the chat opened from the navigation bar brings the kept messages: a city member's (Bram's)
        // shows as a notification over the navigation bar, a world message (Ana's) and another city's (Cira's) do not.
        [Fact]
        public void CityMessagesShowInTheShop()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                JoinCity(game);
                game.Click("ViewManager/LayoutCity/ViewCity/cityPanel/CityHudControl/back");
                Assert.True(game.RunUntil(() => game.InShopNow, 600));
                game.Frames(5);
                game.Click(Nav + "buttonsLayout/chat");
                // The notification is awaited before it is read, since it arrives after the chat
                // connects.
                Assert.True(game.RunUntil(() => Sub(game, "notificationsControl").Contains("Who invests in the sawmill?"), 60), game.Tree());
                string toasts = Sub(game, "notificationsControl");
                Assert.Contains("Bram : ", toasts);
                Assert.DoesNotContain("Hello", toasts);
                // Nothing from the other city's message reaches the notifications.
                Assert.DoesNotContain("Highgate", toasts);
            }
        }

        // The world tab of the rankings lists the players by networth, from the server's GetRankings.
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
                // ana >= 0 is needed because an index of -1 would otherwise pass as the smallest.
                // A missing Bram or Ava already fails the ordering.
                Assert.True(ana >= 0 && ana < bram && bram < ava, list);
                // Rank text carries a trailing dot; with Ana and Bram ahead, Ava's row is "3.".
                Assert.Contains("rankTxt \"3.\"", list);
            }
        }

        // A row of the rankings opens that player's profile (GetUserInfo): name, level, xp and city.
        [Fact]
        public void RankingRowOpensThatPlayersProfile()
        {
            using (var game = GameSession.InShop())
            {
                game.Click(Hud + "buttonRankings");
                game.Frames(30);
                game.Click(Window + "RankingsControl/worldTab");
                Assert.True(game.RunUntil(() => Sub(game, "worldListView").Contains("nameTxt \"Ana\""), 120), game.Tree());
                // the rows share one name: the player picks Ana's by its place ("name#k")
                var content = Player.Host.Find(Window + "RankingsControl/worldListView/Content");
                // The row is found by its component's text, and PathOf gives its place-numbered
                // path.
                var row = content.GetComponentsInChildren<RankingControl>().First(r => r.nameTxt.text == "Ana");
                game.Click(GameSession.PathOf(row.selectionButton.button));
                Assert.True(game.RunUntil(() => Sub(game, "DetailShopkeeperControl").Contains("playerNameTag \"Ana\""), 120), game.Tree());
                string profile = Sub(game, "DetailShopkeeperControl");
                Assert.Contains("worldMemberCityName \"Rivermoor\"", profile);
                // Only the start of the progress text is checked: the xp with its thousands
                // separator.
                Assert.Contains("progressText \"1,200", profile);
                // Only the end of the level text is checked, where the number follows its markup.
                Assert.Contains("Big>5\"", profile);
                // another player's profile: their city panel, none of the viewer's own tabs (achievements, mayor's controls)
                Assert.Contains("skCityMemberControl", profile);
                Assert.DoesNotContain("achievementsControl", profile);
                Assert.DoesNotContain("mayorTabButton", profile);
                Assert.DoesNotContain("DetailShopkeeperMayorControl", profile);
            }
        }

        // The player's profile (HUD) shows its achievements tab with the unlocked achievements' rewards; claiming one
        // (ClaimReward) gives its gems, marks it claimed, and its card moves on to the family's next achievement; its info
        // tab then shows the player's stats.
        [Fact]
        public void AchievementRewardIsClaimedFromTheProfile()
        {
            using (var game = GameSession.InShop())
            {
                // Startup is awaited first so the gem count is read after it settles. 100 starting
                // gems plus the 5-gem reward make the 105 checked below.
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                Assert.Equal(100L, (long)game.user.Gems);
                game.Click(Hud + "buttonPlayer");
                game.Frames(30);
                // an achievement's reward waits: the profile opens on its achievements tab, filled
                const string card = Window + "DetailShopkeeperControl/userPanel/achievementTab/achievementsControl/listView/Content/DetailShopkeeperAchievementControl";
                Assert.True(game.RunUntil(() => Sub(game, "DetailShopkeeperAchievementControl").Contains("claimButton [button]"), 30), game.Tree());
                string first = Sub(game, "DetailShopkeeperAchievementControl");
                Assert.Contains("achievementName \"Blade Master\"", first);
                Assert.Contains("gemsReward \"5\"", first);
                Assert.Contains("totalStars \"2 / 4\"", Sub(game, "achievementsControl"));

                game.Click(card + "/claimButton");
                Assert.True(game.RunUntil(() => (long)game.user.Gems == 105L, 120), game.Tree());
                Assert.True(game.user.FindAchievementByUid("blades01").claimed);
                Assert.Equal(105L, game.server.User["gems"]);
                game.Frames(2);
                string next = Sub(game, "DetailShopkeeperAchievementControl");
                // After the claim, the card shows the family's next achievement: progress 0/50, a
                // 10-gem reward, and nothing to claim yet.
                Assert.Contains("claimButton [button, disabled]", next);
                Assert.Contains("achievementProgressText \"0/50\"", next);
                Assert.Contains("gemsReward \"10\"", next);

                // The info tab shows the player's own stats in place of the achievements
                game.Click(Window + "DetailShopkeeperControl/userPanel/toggles/infoTabButton");
                game.Frames(5);
                string info = Sub(game, "DetailShopkeeperControl");
                Assert.Contains("lastActive \"Online\"", info);
                Assert.Contains("networth \"1K\"", info);
                Assert.DoesNotContain("achievementsControl", info);
            }
        }

        // The settings open (the language list hidden); a game option pressed is shown switched and kept by the
        // server (SaveSetting); one press of exit closes them.
        [Fact]
        public void GameOptionIsSwitchedAndSavedOnTheServer()
        {
            using (var game = GameSession.InShop())
            {
                // The option starts off on the server, so the later true comes from the press.
                Assert.Equal(false, ((Dictionary<string, object>)game.server.User["settings"])["multicraft"]);
                game.Click(Hud + "buttonSettings");
                game.Frames(30);
                Assert.DoesNotContain("languageChangeControl", Sub(game, "SettingsControl"));
                string option = Settings + "gameOptionsControl/content/SettingsGameOptionControl/button";
                Assert.Contains("Settings multicraft description", Sub(game, "gameOptionsControl"));
                game.Click(option);
                // The setting is a boxed object, so object.Equals compares it with true; == would
                // not compile against object.
                Assert.True(game.RunUntil(() => Equals(((Dictionary<string, object>)game.server.User["settings"])["multicraft"], true), 120));
                game.Frames(5);
                var first = Sub(game, "SettingsGameOptionControl");
                Assert.Contains("buttonText \"Enabled\"", first);
                Assert.True(Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.Multicraft]);

                // the other tabs, the push notifications and the accounts, show their texts, no text key in brackets
                foreach (string tab in new[] { "notificationsTabButton", "connectionOptionsTabButton" })
                {
                    game.Click(Settings + tab);
                    game.Frames(10);
                    // This matches a quoted text that holds a lowercase key in square brackets.
                    // Tree annotations such as "[button]" sit outside quotes and do not match.
                    Assert.DoesNotMatch("\"[^\"\\n]*\\[[a-z][a-z0-9_]*\\][^\"\\n]*\"", Sub(game, "SettingsControl"));
                }
                game.Click(Settings + "exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("SettingsControl"), 60), game.Tree());
            }
        }

        // The player slides the settings' sound bar to a quarter: the bar shows it and the game's sounds play at that volume.
        [Fact]
        public void SoundVolumeIsSlidInTheSettings()
        {
            using (var game = GameSession.InShop())
            {
                game.Click(Hud + "buttonSettings");
                game.Frames(30);
                Assert.Contains("soundBar [slider 1]", Sub(game, "SettingsControl"));
                Assert.True(Player.Host.Slide(Settings + "soundBar", 0.25f), game.Tree());
                Assert.Contains("soundBar [slider 0.25]", Sub(game, "SettingsControl"));
                // The exact float compares safely because the bar's value is passed through
                // unchanged.
                Assert.Equal(0.25f, Game.instance.soundManager.soundVolume);
                // The sound bar leaves the music volume at its full 1.
                Assert.Equal(1f, Game.instance.soundManager.musicVolume);
            }
        }

        // A language chosen in the settings is confirmed; the game takes its texts, signs in again and
        // comes back to the shop, where the settings show the chosen language's texts.
        [Fact]
        public void LanguageChosenInTheSettingsChangesTheTexts()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal("en", Game.instance.currentLanguage);
                game.Click(Hud + "buttonSettings");
                game.Frames(30);
                game.Click(Settings + "languageButton");
                game.Frames(5);
                // one row a language, all named alike: the player picks the French row by its place ("name#k")
                var list = Player.Host.Find(Settings + "languageChangeControl/contentPanel");
                // Single requires exactly one French row.
                game.Click(GameSession.PathOf(list.GetComponentsInChildren<LanguageButtonControl>().Single(l => l.language == "fr").languageButton.button));
                game.Frames(5);
                Assert.Contains("The game needs to restart.", Sub(game, "AlertPopupControl"));
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                // Waiting to leave the shop comes first. Without it, the later wait for InShopNow
                // would pass at once, before the game had signed in again.
                Assert.True(game.RunUntil(() => !game.InShopNow, 300), "the game did not sign in again");
                Assert.Equal("fr", Game.instance.currentLanguage);
                // The language is also kept in the cookie, so it outlasts the new sign-in.
                Assert.Equal("fr", Game.instance.gameCookie.GetString("language"));
                Assert.Equal("Paramètres", Game.instance.text.GetText("settings_title"));
                // The return to the shop gets a far larger budget than leaving it, since it covers
                // the whole sign-in again.
                Assert.True(game.RunUntil(() => game.InShopNow, 1500), "the game did not come back to the shop");
                game.Frames(10);
                game.Click(Hud + "buttonSettings");
                Assert.True(game.RunUntil(() => Sub(game, "SettingsControl").Contains("topTitle \"Paramètres\""), 60), game.Tree());
                Assert.Contains("languageText \"Langue\"", Sub(game, "SettingsControl"));
            }
        }

        // A player the server knows without a name yet (level 7, the name_player tutorial of level 8 not done) collects a
        // craft whose xp brings level 8: past the level-up popup, the game asks for a name in the shop: a name too short or
        // taken by another player is not accepted; a free one is sent (RenamePlayer) and becomes theirs.
        [Fact]
        public void PlayerWithoutANameNamesThemself()
        {
            // Binding port 0 makes the OS choose a free port. The listener is stopped at once so
            // the game server can bind that port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // GameSession's start, with the server's starting user changed first
            var server = new GameServer.Server(port, null);
            server.User["playername"] = "";
            server.User["level"] = 7L;
            server.User["xp"] = 6395L; // 5 short of level 8 (fameLevels[7]: 6400); a knife's craft gives 8
            ((Dictionary<string, object>)server.User["tutorials"])["flag2"] = -2L; // tutorial 32, name_player, not done
            server.Start();
            try
            {
                Player.Host.Start(new[] { "--server", "ws://127.0.0.1:" + port });
                Assert.True(Player.Host.RunUntil(() => Game.instance != null && Game.instance.user != null && Game.instance.gameMachine.InIn<StateWorkshop>()
                    && Game.instance.startUpManager.isFinished, 3000), Player.Host.Tree());
                Player.Host.Frames(60);
                // At level 7 the name prompt must not appear. It waits for the level-up to level
                // 8.
                Assert.DoesNotContain("Ask name title", Player.Host.Tree());
                // a knife from the first crafting slot, sped up with gems and collected
                const string slot = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content/CraftingSlotControl#0/button";
                // The first press on the empty slot opens the inventory, and the knife card starts
                // the craft there.
                Assert.True(Player.Host.Click(slot));
                Player.Host.Frames(10);
                Assert.True(Player.Host.Click(Window + "InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/knifeCard/selectionButton"));
                Assert.True(Player.Host.RunUntil(() => Game.instance.user.FindSlotByIndex(0).Uid.value == "knife", 120), Player.Host.Tree());
                Player.Host.Frames(10);
                // Pressing the running slot offers the gem speed-up, which needs a second
                // confirmation.
                Assert.True(Player.Host.Click(slot));
                Player.Host.Frames(5);
                Assert.True(Player.Host.Click(Window + "AlertPopupControl/gemsButton"));
                Player.Host.Frames(2);
                Assert.True(Player.Host.Click(Window + "AlertPopupControl/gemsConfirm/confirmButton"));
                Assert.True(Player.Host.RunUntil(() => Game.instance.user.FindSlotByIndex(0).Done, 120), Player.Host.Tree());
                Player.Host.Frames(30);
                // Collecting the knife adds 8 xp: 6395 + 8 = 6403, which reaches the 6400 needed
                // for level 8.
                Assert.True(Player.Host.Click(slot));
                Assert.True(Player.Host.RunUntil(() => Sub(null, "PlayerLevelUpPopupControl").Contains("OkButton [button]"), 600), Player.Host.Tree());
                Assert.Equal(8L, (long)Game.instance.user.Level);
                Assert.True(Player.Host.Click(Window + "PlayerLevelUpPopupControl/OkButton"));

                const string popup = Window + "AlertPopupControl/";
                Assert.True(Player.Host.RunUntil(() => Sub(null, "AlertPopupControl").Contains("title \"Ask name title\""), 3000), Player.Host.Tree());
                Assert.Equal("", (string)Game.instance.user.PlayerName);
                Assert.Contains("positiveButton [button, disabled]", Sub(null, "AlertPopupControl"));

                Assert.True(Player.Host.Type(popup + "inputField", "Al"));
                // Two characters are under the three-character rule, so the button stays disabled
                // and the rule text shows.
                Assert.Contains("positiveButton [button, disabled]", Sub(null, "AlertPopupControl"));
                Assert.Contains("inputRules \"Ask name 3char\"", Sub(null, "AlertPopupControl"));

                // "Ana" belongs to another player. After the server refuses it, the button goes
                // disabled again and neither side takes the name.
                Assert.True(Player.Host.Type(popup + "inputField", "Ana"));
                Assert.True(Player.Host.Click(popup + "positiveButton"));
                Assert.True(Player.Host.RunUntil(() => Sub(null, "AlertPopupControl").Contains("positiveButton [button, disabled]"), 120), Player.Host.Tree());
                Assert.Equal("", (string)server.User["playername"]);
                Assert.Equal("", Game.instance.user.PlayerName.value);

                Assert.True(Player.Host.Type(popup + "inputField", "Rowan"));
                Assert.True(Player.Host.Click(popup + "positiveButton"));
                // A free name is taken on the client and on the server, and the prompt closes.
                Assert.True(Player.Host.RunUntil(() => Game.instance.user.PlayerName.value == "Rowan", 120), Player.Host.Tree());
                Assert.Equal("Rowan", server.User["playername"]);
                Player.Host.Frames(5);
                Assert.DoesNotContain("AlertPopupControl", Player.Host.Tree());
            }
            finally
            {
                // The client stops before the server so it does not outlive its connection.
                Player.Host.Stop();
                server.Stop();
            }
        }
    }
}
