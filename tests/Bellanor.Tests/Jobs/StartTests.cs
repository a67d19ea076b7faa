using System;
using System.IO;
using System.Text.RegularExpressions;
using Bellanor;
using Player;
using Xunit;

namespace Bellanor.Tests
{
    // From Bootstrap to the shop, and the connection error when no server answers.
    public class StartTests
    {
        // The number a HUD text of the tree shows ("5,000" -> "5000").
        static string Shown(string tree, string name)
        {
            // The name goes into the pattern as it is and must be followed by a space and a quoted
            // text, as in textGold "5,000". The word boundary stops a name from matching the tail
            // of a longer one.
            Match m = Regex.Match(tree, "\\b" + name + " \"([^\"]*)\"");
            Assert.True(m.Success, name + " is not shown\n" + tree);
            // Every non-digit is dropped, so any group separator goes and "5,000" compares equal
            // to long.ToString() "5000". A minus sign would be dropped too.
            return Regex.Replace(m.Groups[1].Value, "[^0-9]", "");
        }

        [Fact]
        public void SignsInAndShowsTheShopWithTheServersGoldAndGems()
        {
            using (var game = GameSession.InShop())
            {
                Assert.Equal((long)game.server.User["gold"], (long)game.user.Gold);
                Assert.Equal((long)game.server.User["gems"], (long)game.user.Gems);
                LayoutWorkshop layout = Bellanor.Game.instance.views.GetLayout<LayoutWorkshop>();
                Assert.NotNull(layout.ViewShop);
                Assert.True(layout.ViewShop.gameObject.activeInHierarchy);
                string tree = game.Tree();
                Assert.Equal(game.user.Gold.value.ToString(), Shown(tree, "textGold"));
                Assert.Equal(game.user.Gems.value.ToString(), Shown(tree, "textGems"));
                // entering the shop logs no error, which the crash handler would report to the server
                game.Frames(30);
                // The 30 frames give an error logged on entry time to reach the server before its
                // frames are searched.
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"ReportError\""));
            }
        }

        [Fact]
        public void NoServerEndsOnTheConnectionErrorPopup()
        {
            using (var game = GameSession.WithoutServer())
            {
                Assert.True(game.RunUntil(() => game.Tree().Contains("Connection error"), 1500), game.Tree());
            }
        }

        // A data server without settings.json ends on the client's own code for it (4100) and its popup.
        [Fact]
        public void MissingSettingsFileEndsOnItsLoadingErrorCode()
        {
            // A fresh GUID folder per run, with no settings.json in it, so runs never share or
            // find a data file.
            string data = Path.Combine(Path.GetTempPath(), "bellanor-nodata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            try
            {
                Host.Start(new[] { "--server", "ws://127.0.0.1:1", "--data", data });
                Assert.True(Host.RunUntil(() => Host.Tree().Contains("(" + Bellanor.Game.ServerDisconnectedEvent.DISCONNECTED_SETTING_FILE_ERROR + ")"), 600), Host.Tree());
            }
            finally
            {
                // This runs even when the assertion throws, so no host is left running. The
                // recursive delete also removes anything written into the folder.
                Host.Stop();
                Directory.Delete(data, true);
            }
        }
    }
}
