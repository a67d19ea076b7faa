using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Invitations, city investments, governing the city, the city editor, city PvE, visits.
    public class CityJobsTests
    {
        const string Shop = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/";
        const string CityNav = "ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/";
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Finder = Window + "CityFinderControl/";

        // The shop of a player starting with the gold for the tutorial investments that open the city, the starting user
        // and world first made for the job by `prepare`.
        internal static GameSession InShopWithGold(Action<GameServer.Server> prepare = null)
        {
            // Values are boxed as long because the tests read them back with (long) casts, and
            // unboxing an int as long throws. prepare runs after the gold is set, so it can still
            // change it.
            return GameSession.InShop(s => { s.User["gold"] = 20000L; if (prepare != null) prepare(s); });
        }

        // As WorldJobsTests: the tutorial invest button opens the city, the city finder joins Rivermoor.
        internal static void JoinRivermoor(GameSession game)
        {
            OpenCityFinder(game);
            game.Click(Finder + "joinCityListView/Content/CityFinderItemControl/joinButton");
            // Up to 200 frames for the join to reach the user, then 30 more frames for the city to
            // settle.
            Assert.True(game.RunUntil(() => game.user.City.name == "Rivermoor", 200));
            game.Frames(30);
        }

        // The player taps a building of the city map.
        static void PressBuilding(GameSession game, string family)
        {
            // The building is found by its object name "building_" + family. First throws when the
            // map has no such building.
            game.Tap(GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<GameCityObject>().First(o => o.name == "building_" + family)));
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailBuildingControl"), 100), game.Tree());
            game.Frames(5);
        }

        const string Detail = Window + "DetailBuildingControl/";

        [Fact]
        public void InvestInACityBuildingAndSeeTheTopInvestors()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                Assert.Contains("building_sawmill", game.Tree());
                // the sawmill's name stands over the building on the map
                var label = UnityEngine.Object.FindObjectsOfType<ImprovementNameControl>().First(n => n.building.name == "building_sawmill");
                // The name label is compared to the building's namePosition to 3 decimal places.
                Assert.Equal(label.building.buildingInstance.namePosition.x, label.improvementName.transform.position.x, 3);
                Assert.Equal(label.building.buildingInstance.namePosition.y, label.improvementName.transform.position.y, 3);

                PressBuilding(game, "sawmill");
                Assert.Contains("buildingNameTxt \"Sawmill\"", game.Tree());
                Assert.Contains("buildingLevel \"1\"", game.Tree());
                // the top investors tab asks the server (none yet); it asks again once the player invested
                game.Click(Detail + "buildingTopInvestorsButton");
                // Frames() holds what the server received. The command name is matched with its
                // quotes, so a longer name that only contains it does not count.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("\"GetTopInvestors\"")), 100));
                long gold = game.user.Gold;
                game.Click(Detail + "investmentGoldButton");
                // 1000 is the sawmill's next-level cost in this data. The run waits for the city's
                // own record, not just the gold.
                Assert.True(game.RunUntil(() => Game.instance.currentCity.investments.GetInvestment("sawmill") == 1000, 100), "no UpdateCityEvent");
                game.Frames(5);

                // The player and the server both lose exactly the 1000 invested.
                Assert.Equal(gold - 1000, game.user.Gold.value);
                Assert.Equal(gold - 1000, (long)game.server.User["gold"]);
                // A null next improvement means no further level is left to pay.
                Assert.Null(Game.instance.currentCity.GetNextFamilyImprovementData("sawmill")); // the last level is paid
                var rivermoor = ((List<object>)game.server.World["cities"]).Cast<Dictionary<string, object>>().First(c => (string)c["_id"] == "c1");
                Assert.Equal(1000L, (long)((Dictionary<string, object>)rivermoor["investments"])["sawmill"]);
                // paid to its last level, the building opens again on it
                game.Click(Detail + "exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailBuildingControl"), 100), game.Tree());
                PressBuilding(game, "sawmill");
                Assert.Contains("buildingLevel \"2\"", game.Tree());
                game.Click(Detail + "buildingTopInvestorsButton");

                // the list now ranks the player (the top investors tab stays open)
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailBuildingInvestorControl"), 100), game.Tree());
                game.Frames(2);
                Assert.Contains("rank \"1. \"", game.Tree());
                Assert.Contains("username \"player1\"", game.Tree());
                // The 1000 invested is shown shortened as "1K".
                Assert.Contains("amount \"1K\"", game.Tree());
            }
        }

        [Fact]
        public void TooLittleGoldLeavesTheInvestButtonDisabledAndTheServerRefusesAnInvestmentItCannotTake()
        {
            // the player opened the city already (the tutorial investments made) and has 500 gold left
            using (var game = GameSession.InShop(s => { s.User["tutInv"] = 10000L; s.User["gold"] = 500L; }))
            {
                JoinRivermoor(game);
                // the cathedral, at the map's left end: the player drags the map to it; its detail reads the level before the next
                game.Drag(GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<GameCityObject>().First(o => o.name == "building_tavern")), 300, 0);
                game.Frames(30);
                PressBuilding(game, "cathedral");
                Assert.Contains("buildingNextLevel \"2\"", game.Tree());
                Assert.False(UnityEngine.Object.FindObjectOfType<DetailBuildingControl>().investmentGoldButton.interactable);
                // the gems would pay (3 for the 3,000 gold): a press beside their confirmation cancels it, hidden
                game.Click(Detail + "investGemsButton");
                game.Click(Detail + "investmentGemsButton");
                game.Frames(2);
                Assert.Contains("confirmButton [button]", game.Tree());
                game.Click(Detail + "confirmControl/exitButton");
                game.Frames(10);
                Assert.DoesNotContain("confirmButton", game.Tree());
                // The cancelled confirmation sent nothing to the server, and neither gold nor
                // investment moved.
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"CityInvestment\""));
                Assert.Equal(0L, Game.instance.currentCity.investments.GetInvestment("cathedral"));
                Assert.Equal(500L, game.user.Gold.value);
                // asked again, the confirm invests the gems once and the confirmation is gone
                game.Click(Detail + "investmentGemsButton");
                game.Frames(2);
                game.Click(Detail + "confirmControl/confirmButton");
                Assert.True(game.RunUntil(() => Game.instance.currentCity.investments.GetInvestment("cathedral") == 3000, 100), game.Tree());
                game.Frames(5);
                // The confirm sends exactly one CityInvestment, and it costs 3 gems: 100 - 3 = 97
                // on the server.
                Assert.Single(game.server.Frames(), f => f.Contains("\"CityInvestment\""));
                Assert.Equal(97L, (long)game.server.User["gems"]);
                Assert.DoesNotContain("confirmButton", game.Tree());
            }
        }

        const string Members = Window + "NeighbourControl/CardsListShortControl/cardsPanel/NeighbourCardsControl/listView/Content/";

        // Closes the open profile, then opens the card of this member (by the name it shows).
        static void OpenMemberCard(GameSession game, string name)
        {
            game.Click(Window + "DetailShopkeeperControl/exitButton");
            Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
            // The card is found by the name it shows rather than its place in the list. First
            // throws when no card carries that name.
            game.Click(GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<NeighbourCardControl>().First(c => c.playerName.text == name)) + "/selectionButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
            game.Frames(5);
        }

        // The members window from the city's navigation bar, then Ana's card.
        static void OpenAnasCard(GameSession game)
        {
            game.Click(CityNav + "cityMembers");
            Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl"), 200), game.Tree());
            game.Frames(5);
            game.Click(GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<NeighbourCardControl>().First(c => c.playerName.text == "ana")) + "/selectionButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
            game.Frames(5);
        }

        // The card open while the player votes for Ana counts the vote at once.
        [Fact]
        public void TheOpenCardCountsTheVoteAtOnce()
        {
            using (var game = GameSession.InShop(InTheGoblinRaid))
            {
                GoToCity(game);
                OpenAnasCard(game);
                Assert.Contains("vote \"0\"", game.Tree());
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/voteButton");
                // "p2" is Ana's id.
                Assert.True(game.RunUntil(() => (string)game.user.vote == "p2", 200));
                game.Frames(2);
                Assert.Contains("vote \"1\"", game.Tree());
            }
        }

        [Fact]
        public void TheMembersWindowListsTheNeighboursAndTheirCardVotesForMayor()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                game.Click(CityNav + "cityMembers");
                Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl"), 200), game.Tree());
                game.Frames(5);
                var tree = game.Tree();
                Assert.Contains("playerName \"ana\"", tree);
                Assert.Contains("playerName \"bram\"", tree);
                Assert.Contains("descText2 \"3/20\"", tree);

                // the first card is Ana's, the mayor's
                game.Click(Members + "NeighbourCardControl/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
                game.Frames(5);
                Assert.Contains("vote \"0\"", game.Tree());
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/voteButton");
                // On failure the message shows the server's last four frames. Skip with a negative
                // count keeps all of them when fewer than four came.
                Assert.True(game.RunUntil(() => (string)game.user.vote == "p2", 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                Assert.Equal("p2", (string)game.server.User["vote"]);
                // her card, opened again, counts the player's vote
                OpenMemberCard(game, "ana");
                Assert.Contains("vote \"1\"", game.Tree());
                // A digit, then any characters but a quote, ending in " ago".
                Assert.Matches("lastActive \"[0-9][^\"]* ago\"", game.Tree()); // when she was last seen

                // the player's own card: online now (it signed in)
                OpenMemberCard(game, "player1");
                Assert.Contains("lastActive \"Online\"", game.Tree());
            }
        }

        [Fact]
        public void TheMayorKicksAMemberFromTheirCard()
        {
            // the server's Rivermoor has the player as its mayor
            using (var game = InShopWithGold(s => Rivermoor(s)["mayorId"] = s.User["id"]))
            {
                var rivermoor = Rivermoor(game);
                JoinRivermoor(game);
                game.Click(CityNav + "cityMembers");
                Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl"), 200), game.Tree());
                game.Frames(5);
                game.Click(Members + "NeighbourCardControl/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
                game.Frames(5);
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/kickButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("AlertPopupControl"), 100), game.Tree());
                game.Frames(2);
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                Assert.True(game.RunUntil(() => !game.user.City.members.Any(m => m.id == "p2"), 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));

                // The cast makes the searched value an object, to match the List<object> of member
                // ids.
                Assert.DoesNotContain((object)"p2", (List<object>)rivermoor["members"]);
            }
        }

        // The shop's tutorial invest button until the city opens, then the city finder from the city's navigation bar.
        static void OpenCityFinder(GameSession game)
        {
            // Each press must raise TutorialInvest within 100 frames, so a press that does nothing
            // fails the test instead of looping forever.
            while (!game.user.UnlockedCity())
            {
                long before = game.user.TutorialInvest;
                game.Click(Shop + "TutInvestButton");
                Assert.True(game.RunUntil(() => game.user.TutorialInvest > before, 100), "no TutorialInvestEvent");
            }
            game.Frames(2);
            game.Click(Shop + "CityButton");
            // Up to 600 frames for the switch to the city and its view transition to end.
            Assert.True(game.RunUntil(() => Bellanor.Game.instance.gameMachine.InIn<StateCity>() && !Bellanor.Game.instance.views.IsInTransition(), 600), "the city was not reached");
            game.Click(CityNav + "cityFinder");
            Assert.True(game.RunUntil(() => game.Tree().Contains("CityFinderItemControl"), 200), game.Tree());
            game.Frames(2);
        }

        // Another player (Cira, of Highgate) invited the player, who signs in holding the invitation.
        static void Invited(GameServer.Server server)
        {
            // The fields are separated by colons: the city id, the city name, the inviter's name,
            // then a number.
            server.User["invitations"] = new List<object> { "c2:Highgate:Cira:1765000000" };
        }

        // Invited to Highgate, the player opens the city finder's invitations tab.
        static void OpenInvitationToHighgate(GameSession game)
        {
            // The one invitation reached the game through sign-in.
            Assert.Equal(1, game.user.invitations.Count);
            OpenCityFinder(game);
            game.Click(Finder + "invitationTabButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("acceptButton"), 100), game.Tree());
            game.Frames(2);
        }

        // The invitation's accept button, then the confirmation popup's.
        static void AcceptInvitation(GameSession game)
        {
            game.Click(Invitation + "acceptButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("AlertPopupControl"), 100), game.Tree());
            game.Frames(2);
            game.Click(Popup + "positiveButton");
        }

        const string Popup = "WindowManager/stacksManager/popupStack/stack/AlertPopupControl/";
        const string Invitation = Finder + "invitationsListView/Content/CityFinderItemControl/";

        [Fact]
        public void AcceptAnInvitationToACity()
        {
            using (var game = InShopWithGold(Invited))
            {
                OpenInvitationToHighgate(game);
                AcceptInvitation(game);
                Assert.True(game.RunUntil(() => game.user.City.name == "Highgate", 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                game.Frames(5);

                // "c2" is Highgate's id. Accepting also empties the invitation list on both sides.
                Assert.Equal("c2", (string)game.server.User["city"]);
                Assert.Empty((List<object>)game.server.User["invitations"]);
                Assert.Equal(0, game.user.invitations.Count);
                Assert.DoesNotContain("CityFinderControl", game.Tree());
                // the game goes on sending the player's commands: an investment in Highgate's sawmill
                PressBuilding(game, "sawmill");
                game.Click(Detail + "investmentGoldButton");
                // The command reaching the server shows that the game still sends commands after
                // switching cities.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("\"CityInvestment\"")), 100), game.Tree());
            }
        }

        [Fact]
        public void RefuseAnInvitation()
        {
            using (var game = InShopWithGold(Invited))
            {
                OpenInvitationToHighgate(game);
                game.Click(Invitation + "refuseButton");
                Assert.True(game.RunUntil(() => game.user.invitations.Count == 0, 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                game.Frames(5);
                Assert.Empty((List<object>)game.server.User["invitations"]);
                Assert.DoesNotContain("acceptButton", game.Tree());
                Assert.True(string.IsNullOrEmpty(game.user.City.name));
            }
        }

        const string InviteWindow = "WindowManager/stacksManager/popupStack/stack/CityFacebookInviteControl/";

        // The members window's first empty card opens the invite window (the player is signed in with no Facebook account).
        static void OpenInviteWindow(GameSession game)
        {
            game.Click(CityNav + "cityMembers");
            Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl_Invite"), 200), game.Tree());
            game.Frames(5);
            game.Click(Members + "NeighbourCardControl_Invite/selectionButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("CityFacebookInviteControl"), 100), game.Tree());
            game.Frames(2);
        }

        static List<object> Invitations(GameSession game, string playerId)
        {
            return (List<object>)((List<object>)game.server.World["players"]).Cast<Dictionary<string, object>>().First(p => (string)p["id"] == playerId)["invitations"];
        }

        [Fact]
        public void InviteAPlayerToTheCity()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                OpenInviteWindow(game);
                game.Type(InviteWindow + "inputField", "Cira");
                game.Click(InviteWindow + "inviteButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("CityFacebookInviteControl"), 200), game.Tree());

                // Substring(2) drops the two characters that come before each frame's JSON. The
                // name typed as "Cira" is sent lowercased.
                Assert.Contains("{\"command\":\"InviteCityMember\",\"memberName\":\"cira\"}", game.server.Frames().Select(f => f.Substring(2)));
                // p4 is Cira's player id. Exactly one invitation, from Rivermoor's c1, sent by
                // player1.
                var invitation = (string)Assert.Single(Invitations(game, "p4"));
                Assert.StartsWith("c1:Rivermoor:player1:", invitation);
            }
        }

        [Fact]
        public void InvitingAnUnknownPlayerOrAMemberIsRefusedAndTheInviteWindowStays()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                OpenInviteWindow(game);
                game.Type(InviteWindow + "inputField", "Nobody");
                game.Click(InviteWindow + "inviteButton");
                // Each refusal comes back as an error key. The invite window stays open, so the
                // next name can be typed at once.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("city_invite_invalid_user")), 200));
                game.Frames(5);
                Assert.Contains("line1 \"Error city invite invalid\"", game.Tree());
                Assert.Contains("CityFacebookInviteControl", game.Tree());

                game.Type(InviteWindow + "inputField", "Bram");
                game.Click(InviteWindow + "inviteButton");
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("city_invite_own_member")), 200));
                game.Frames(5);
                Assert.Contains("line2 \"Error city invite already in city\"", game.Tree());
                Assert.Contains("CityFacebookInviteControl", game.Tree());
                // Bram (p3) is already a member, so no invitation was stored for him.
                Assert.Empty(Invitations(game, "p3"));
            }
        }

        static Dictionary<string, object> Rivermoor(GameSession game)
        {
            return Rivermoor(game.server);
        }

        static Dictionary<string, object> Rivermoor(GameServer.Server server)
        {
            return ((List<object>)server.World["cities"]).Cast<Dictionary<string, object>>().First(c => (string)c["_id"] == "c1");
        }

        // The server's Rivermoor has the player as its mayor.
        static void AsMayor(GameServer.Server server)
        {
            Rivermoor(server)["mayorId"] = server.User["id"];
        }

        const string Editor = Window + "CityEditorControl/";
        const string Chat = "WindowManager/UIHudContent/ChatControl/";
        const string Mayor = Window + "DetailShopkeeperControl/userPanel/mayorTab/DetailShopkeeperMayorControl/";

        // The mayor's own card (the player button of the top panel), its mayor tab.
        static void OpenMayorTab(GameSession game)
        {
            JoinRivermoor(game);
            game.Click("ViewManager/LayoutCity/ViewTopPanel/topPanel/PlayerHudControl/buttonPlayer");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
            game.Frames(2);
            game.Click(Window + "DetailShopkeeperControl/userPanel/toggles/mayorTabButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperMayorControl"), 100), game.Tree());
            game.Frames(2);
        }

        [Fact]
        public void TheMayorPicksABuildingAndAnEmblem()
        {
            using (var game = InShopWithGold(AsMayor))
            {
                OpenMayorTab(game);
                Assert.Contains("preferredBuilding \"Townhall\"", game.Tree());
                Assert.Contains("percentOffInvestments \"90% off investments\"", game.Tree());
                game.Click(Mayor + "rightArrowButton");
                game.Frames(2);
                game.Click(Mayor + "confirmButton");
                Assert.True(game.RunUntil(() => !string.IsNullOrEmpty(game.user.City.mayorPick), 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                Assert.Equal((string)game.user.City.mayorPick, (string)Rivermoor(game)["mayorPick"]);
                // The right arrow moved the pick away from the town hall it showed first.
                Assert.NotEqual("townhall", (string)game.user.City.mayorPick);
                // a new pick waits for the cooldown
                game.Frames(2);
                // Right after a pick, the confirm button stays disabled until the cooldown ends.
                Assert.False(UnityEngine.Object.FindObjectOfType<DetailShopkeeperMayorControl>().confirmButton.interactable);

                // the emblem after Rivermoor's (1)
                game.Click(Mayor + "emblemRightArrowButton");
                game.Click(Mayor + "cityEmblemApplyButton");
                Assert.True(game.RunUntil(() => game.user.City.emblem == 2, 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                Assert.Equal(2L, (long)Rivermoor(game)["emblem"]);
                Assert.True(game.RunUntil(() => game.Tree().Contains("cityEmblem {clan_emblem_03}"), 60), game.Tree()); // the window shows it

                // no longer private: a minimum level of 3, sent as the window closes
                game.Click(Mayor + "privateButton");
                // Two presses of addButton give a minimum level of 3.
                game.Click(Mayor + "addButton");
                game.Click(Mayor + "addButton");
                Assert.Contains("minPlayerLevelText \"3\"", game.Tree());
                game.Click(Window + "DetailShopkeeperControl/exitButton");
                // The minimum level is sent only when the window closes, not on each press.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("SetCityMinLevel")), 200), game.Tree());
                game.Frames(5);
                Assert.Equal(3L, (long)Rivermoor(game)["minLevel"]);
                Assert.Equal(3L, game.user.City.minLevel.value);

                // the picked building's next level costs the amount less the mayor's pick discount (cityMayorPickDiscount), as its button shows
                string pick = game.user.City.mayorPick;
                long amount = game.user.City.GetNextFamilyImprovementData(pick).amount;
                // With amount 5000 and a discount of 0.9, 5000 * (1 - 0.9) is 499.999... in
                // floating point, and rounding gives 500. AwayFromZero sends a .5 upward.
                long price = (long)System.Math.Round(amount * (1 - Game.instance.data.constants.cityMayorPickDiscount), System.MidpointRounding.AwayFromZero);
                PressBuilding(game, pick);
                Assert.Equal(price.ToString(), UnityEngine.Object.FindObjectOfType<DetailBuildingControl>().investmentGoldButton.buttonText.text);
                long gold = game.user.Gold;
                game.Click(Detail + "investmentGoldButton");
                // The city is credited the full amount, while the player pays only the discounted
                // price.
                Assert.True(game.RunUntil(() => game.user.City.investments.GetInvestment(pick) == amount, 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                game.Frames(2);
                Assert.Equal(gold - price, game.user.Gold.value);
                Assert.Equal(gold - price, (long)game.server.User["gold"]);
            }
        }

        [Fact]
        public void TheMayorWritesTheCityAnnouncementInTheChat()
        {
            using (var game = InShopWithGold(AsMayor))
            {
                JoinRivermoor(game);
                game.Click(CityNav + "buttonsLayout/chat");
                Assert.True(game.RunUntil(() => game.Tree().Contains("ChatControl"), 120), game.Tree());
                game.Frames(2);
                game.Click(Chat + "cityAnnouncementButton");
                game.Frames(2);
                Assert.Contains("mayorMessage \"Welcome\"", game.Tree());
                game.Type(Chat + "mayorInput", "Invest in the sawmill");
                game.Click(Chat + "mayorInputButton");
                Assert.True(game.RunUntil(() => game.user.City.mayorMessage == "Invest in the sawmill", 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                game.Frames(2);
                Assert.Equal("Invest in the sawmill", (string)Rivermoor(game)["mayorMessage"]);
                Assert.Contains("mayorMessage \"Invest in the sawmill\"", game.Tree());
            }
        }

        [Fact]
        public void AMemberWhoIsNotTheMayorHasNoMayorTab()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                game.Click("ViewManager/LayoutCity/ViewTopPanel/topPanel/PlayerHudControl/buttonPlayer");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
                game.Frames(2);
                Assert.Contains("mayorTabButton [button, disabled]", game.Tree());
            }
        }

        [Fact]
        public void VisitAMembersShopFromTheirCard()
        {
            using (var game = InShopWithGold())
            {
                JoinRivermoor(game);
                game.Click(CityNav + "cityMembers");
                Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl"), 200), game.Tree());
                game.Frames(5);
                // the first card is Ana's
                game.Click(Members + "NeighbourCardControl/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
                game.Frames(5);
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/visitButton");
                Assert.True(game.RunUntil(() => Game.instance.views.IsInReadyLayout<LayoutVisit>(), 600), game.Tree());
                game.Frames(5);

                // The visit request carries the name as the card shows it, capitalized.
                Assert.Contains("{\"command\":\"VisitUser\",\"playername\":\"Ana\"}", game.server.Frames().Select(f => f.Substring(2)));
                Assert.True(Game.instance.gameMachine.InIn<StateVisit>());
                Assert.Equal("p2", Game.instance.visitingUser.Id);
                // During a visit the shop being shown is the visited user's own object. After
                // coming back, it is the player's again.
                Assert.Same(Game.instance.visitingUser, Game.instance.currentShopUser);
                // Ana's own shop: her five modules and her shopkeeper
                var shop = game.Tree();
                foreach (string module in new[] { "counter01root", "workbench01root", "rackws01root", "trunk01root", "plant01root" })
                    Assert.Contains(module, shop);
                Assert.DoesNotContain("ironbin01root", shop);
                Assert.Contains("shop_keeper_female_", shop); // her front or back view, as she walks

                // the visit's back button returns to the player's own shop
                game.Click("ViewManager/LayoutVisit/ViewVisit/backButton");
                Assert.True(game.RunUntil(() => game.InShopNow, 600), game.Tree());
                Assert.Null(Game.instance.visitingUser);
                Assert.Same(game.user, Game.instance.currentShopUser);
            }
        }

        // The player leaves the shop in the frame after a pass-by customer (one every 10 s) is first drawn, then visits Ana:
        // her shop gets ready and its back button comes home.
        [Fact]
        public void AVisitBegunJustAfterAPassByIsDrawnComesBack()
        {
            using (var game = GameSession.InShop(InTheGoblinRaid))
            {
                // Up to 600 frames for a pass-by customer to appear.
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<VisitorAI>().Any(v => v.passBy), 600), "no one passed by");
                game.Frames(1); // drawn
                GoToCity(game);
                OpenAnasCard(game);
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/visitButton");
                Assert.True(game.RunUntil(() => Game.instance.views.IsInReadyLayout<LayoutVisit>(), 600), game.Tree());
                game.Click("ViewManager/LayoutVisit/ViewVisit/backButton");
                Assert.True(game.RunUntil(() => game.InShopNow, 600), game.Tree());
            }
        }

        [Fact]
        public void AnArchivedPlayersShopCannotBeVisited()
        {
            // Ana (p2) no longer plays: her account is archived
            using (var game = InShopWithGold(s => ((List<object>)s.World["players"]).Cast<Dictionary<string, object>>().First(p => (string)p["id"] == "p2")["archived"] = true))
            {
                JoinRivermoor(game);
                game.Click(CityNav + "cityMembers");
                Assert.True(game.RunUntil(() => game.Tree().Contains("NeighbourCardControl"), 200), game.Tree());
                game.Frames(5);
                game.Click(Members + "NeighbourCardControl/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 200), game.Tree());
                game.Frames(5);
                game.Click(Window + "DetailShopkeeperControl/cityMemberPanel/skCityMemberControl/visitButton");
                // The server still answers the visit request, but the game stays in the city. The
                // 30 frames let the popup appear.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("UpdateVisitingUser")), 200));
                game.Frames(30);

                Assert.Contains("line1 \"Visit inactive\"", game.Tree());
                Assert.False(Game.instance.gameMachine.InIn<StateVisit>());
                Assert.Null(Game.instance.visitingUser);
                Assert.True(Game.instance.views.IsInReadyLayout<LayoutCity>());
            }
        }

        [Fact]
        public void TheCityEditorListsTheCustomizationsOfTheCitysBuildings()
        {
            using (var game = InShopWithGold())
            {
                // the player builds Rivermoor's town hall and tavern to their second level
                JoinRivermoor(game);
                foreach (string family in new[] { "townhall", "tavern" })
                {
                    PressBuilding(game, family);
                    game.Click(Detail + "investmentGoldButton");
                    // family + "02" is the building's second level. It appears once the investment
                    // has paid that level.
                    Assert.True(game.RunUntil(() => game.user.City.improvements.ContainsImprovement(family + "02"), 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                    game.Click(Detail + "exitButton");
                    Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailBuildingControl"), 200), game.Tree());
                }
                game.Click(CityNav + "cityUpgrade");
                Assert.True(game.RunUntil(() => game.Tree().Contains("CityEditorCardControl"), 200), game.Tree());
                game.Frames(5);
                Assert.True(CityEditorControl.IS_VISIBLE);
                // the first customization of each building, cheapest first: the town hall's (100), the tavern's (150)
                var cards = UnityEngine.Object.FindObjectOfType<CityEditorCardsControl>().listView;
                // Cheapest first: the town hall's 100, then the tavern's 150.
                Assert.Equal(new[] { "statue01", "fountain01" }, cards.Items.Cast<CityCustomizationData>().Select(c => c.uid));
                Assert.Contains("coinCostText \"100\"", game.Tree());
                // each card shows its boost's kind: the statue's quest boost, the fountain's upgrade
                Assert.Equal(new[] { "icon_adventure", "icon_upgrade" }, UnityEngine.Object.FindObjectsOfType<CityEditorCardControl>().Select(c => c.typeIcon.requestedImageName).OrderBy(n => n));

                // the town filter keeps the town hall's
                game.Click(Editor + "filters/toggleGroup/filter_town");
                game.Frames(2);
                Assert.Equal(new[] { "statue01" }, cards.Items.Cast<CityCustomizationData>().Select(c => c.uid));
                Assert.DoesNotContain("coinCostText \"150\"", game.Tree());
                game.Click(Editor + "cards/listView/Content/CityEditorCardControl/selectionButton");
                game.Frames(2);
                // The selection is read from the list view itself, not from the tree.
                Assert.Equal("statue01", ((CityCustomizationData)cards.SelectedObject).uid);

                game.Click(Editor + "exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("CityEditorControl"), 100), game.Tree());
                Assert.False(CityEditorControl.IS_VISIBLE);
            }
        }

        const string CityHud = "ViewManager/LayoutCity/ViewCity/cityPanel/CityHudControl/";

        // A member of Rivermoor (level 6) since before its goblin raid began, whose parties brought 1200 of its loot.
        static void InTheGoblinRaid(GameServer.Server server)
        {
            // lastJoin 1 puts the player's join before the raid began, so the raid is shown to
            // them.
            server.User["level"] = 6L;
            server.User["city"] = "c1";
            server.User["lastJoin"] = 1L;
            server.User["tutInv"] = 10000L; // the city opened
            var rivermoor = Rivermoor(server);
            ((List<object>)rivermoor["members"]).Add(server.User["id"]);
            ((List<object>)rivermoor["pveMembers"]).Add(new Dictionary<string, object> { { "id", server.User["id"] }, { "items", 1200L }, { "rewardMax", 1L }, { "claimed", 0L } });
            // The city's loot grows by the player's 1200, so it reads 2400 together with the
            // others' 1200.
            rivermoor["pveItem"] = (long)rivermoor["pveItem"] + 1200;
        }

        // From the shop to the city the player is a member of.
        static void GoToCity(GameSession game)
        {
            game.Click(Shop + "CityButton");
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateCity>() && !Game.instance.views.IsInTransition(), 600), "the city was not reached");
        }

        [Fact]
        public void TakePartInACityPveEventAndClaimItsReward()
        {
            using (var game = GameSession.InShop(InTheGoblinRaid))
            {
                GoToCity(game);
                Assert.True(game.RunUntil(() => game.Tree().Contains("title \"City raid\""), 100), game.Tree());
                game.Click(CityHud + "PveHudControl/content/button");
                // the raid's progress since the player last looked, then its window
                Assert.True(game.RunUntil(() => game.Tree().Contains("PveProgressControl"), 100), game.Tree());
                game.Frames(2);
                Assert.Contains("pveItemsGathered \"2400\"", game.Tree()); // the city's loot: the others' 1200 and the player's
                game.Click(Window + "PveProgressControl/continueButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("PveControl"), 200), game.Tree());
                game.Frames(5);
                Assert.Contains("pveName \"Goblin raid\"", game.Tree());
                Assert.Contains("bottomStatusTextInfo \"Rivermoor needs your help\"", game.Tree());
                game.Click(Window + "PveControl/toggles/rewardsTab");
                game.Frames(5);

                // the first tier's 1000 are gathered: its 100 gold can be claimed; the second tier waits for the town hall's next level
                Assert.Contains("lockedText \"Pve locked invest\"", game.Tree());
                Assert.Contains("lockedLevel \"3\"", game.Tree()); // the third tier's card: the town hall level that unlocks it
                Assert.Contains("lockedLevel \"4\"", game.Tree());
                long gold = game.user.Gold;
                game.Click(Window + "PveControl/rewardsControl/listView/Content/PveRewardControl/claimButton");
                // The first tier pays 100 gold. The run waits until the game's gold shows it.
                Assert.True(game.RunUntil(() => game.user.Gold == gold + 100, 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                game.Frames(2);
                Assert.Equal(gold + 100, (long)game.server.User["gold"]);
                var member = ((List<object>)Rivermoor(game)["pveMembers"]).Cast<Dictionary<string, object>>().Single(m => m["id"] == game.server.User["id"]);
                Assert.Equal(1L, (long)member["claimed"]);
                Assert.True(game.user.City.pveMembers.Single(m => m.id == (string)game.server.User["id"]).IsRewardClaimed(0));
                Assert.DoesNotContain("claimButton", game.Tree());

                // the participants tab lists the raid's members by what they gathered: the player, 1,200
                game.Click(Window + "PveControl/toggles/participantsTab");
                game.Frames(5);
                // The full count uses a thousands separator here, unlike the "1K" of the investors
                // list.
                Assert.Contains("pveMemberItems \"1,200\"", game.Tree());
            }
        }

        // A starting user made for a job: a copy of the server stand-in's, changed (in a folder of its own, so that the server reads its own world).
        static string StartingUser(Action<Dictionary<string, object>> change)
        {
            string dir = AppContext.BaseDirectory, file = null;
            for (int i = 0; i < 8 && dir != null && file == null; i++, dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "stubs", "GameServer", "Data", "user.json"))) file = Path.Combine(dir, "stubs", "GameServer", "Data", "user.json");
            var user = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(file));
            change(user);
            string own = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bellanor-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(own, "user.json"), MiniJSON.Json.Serialize(user));
            return Path.Combine(own, "user.json");
        }

        // The raid of the city HUD: the progress since the player last looked (when there is some), then its window's rewards tab.
        static void OpenRaidRewards(GameSession game)
        {
            game.Click(CityHud + "PveHudControl/content/button");
            // The progress window appears only when there is new progress, so either window may
            // open first.
            Assert.True(game.RunUntil(() => game.Tree().Contains("PveProgressControl") || game.Tree().Contains("PveControl"), 100), game.Tree());
            game.Frames(2);
            if (game.Tree().Contains("PveProgressControl")) game.Click(Window + "PveProgressControl/continueButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("PveControl"), 200), game.Tree());
            game.Frames(5);
            game.Click(Window + "PveControl/toggles/rewardsTab");
            game.Frames(5);
        }

        // A member of Rivermoor since before its goblin raid began sees the raid running; the raid's second tier waits for
        // the town hall's second level, which the player's investment reaches: the city lists it, and the tier opens.
        [Fact]
        public void InvestingInTheTownHallOpensTheRaidsSecondTier()
        {
            string file = StartingUser(u => { u["level"] = 6L; u["city"] = "c1"; u["lastJoin"] = 1L; u["tutInv"] = 10000L; u["gold"] = 20000L; });
            using (var game = GameSession.InShop(file))
            {
                GoToCity(game);
                Assert.True(game.RunUntil(() => game.Tree().Contains("title \"City raid\""), 100), game.Tree());
                OpenRaidRewards(game);
                Assert.Contains("pveName \"Goblin raid\"", game.Tree());
                // The locked cards are counted now, so the check after the investment is relative
                // to this number.
                int locked = Regex.Matches(game.Tree(), "lockedText \"Pve locked invest\"").Count;
                Assert.True(locked > 0, game.Tree());
                game.Click(Window + "PveControl/exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("PveControl"), 200), game.Tree());

                PressBuilding(game, "townhall");
                Assert.Contains("buildingNextLevel \"2\"", game.Tree());
                long gold = game.user.Gold;
                game.Click(Detail + "investmentGoldButton");
                Assert.True(game.RunUntil(() => game.user.City.improvements.ContainsImprovement("townhall02"), 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));
                // The town hall's second level costs 5000 gold.
                Assert.Equal(gold - 5000, game.user.Gold.value);
                game.Click(Detail + "exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailBuildingControl"), 200), game.Tree());

                OpenRaidRewards(game);
                Assert.True(Regex.Matches(game.Tree(), "lockedText \"Pve locked invest\"").Count < locked, game.Tree()); // the second tier's cards open
            }
        }

        [Fact]
        public void ARaidThatBeganBeforeThePlayerJoinedIsNotShownToThem()
        {
            // Rivermoor's goblin raid runs from the server's start; the player (level 6) joins after
            using (var game = InShopWithGold(s => s.User["level"] = 6L))
            {
                JoinRivermoor(game);
                // The city has a running goblin raid, but the player joined after it began, so
                // neither the game nor the HUD shows it.
                Assert.Equal("goblin", (string)game.user.City.pveUid);
                Assert.False(game.user.CanSeePve);
                Assert.False(UnityEngine.Object.FindObjectOfType<PveHudControl>().content.gameObject.activeSelf);
            }
        }
    }
}
