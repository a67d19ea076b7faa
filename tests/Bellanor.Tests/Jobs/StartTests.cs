using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // P01 / issue 6: from Bootstrap to the shop, and the connection error when no server answers.
    public class StartTests
    {
        [Fact]
        public void NoServerEndsOnTheConnectionErrorPopup()
        {
            using (var game = GameSession.WithoutServer())
            {
                Assert.True(game.RunUntil(() => game.Tree().Contains("Connection error"), 1500), game.Tree());
            }
        }
    }
}
