/*
 * Each test starts a session in the shop, then either pushes frames from the fake server or sends
 * a command, and runs frames until the client reacts. The tests check three things. A pushed event
 * must reach dispatcher listeners and update the user model. An update must raise onChange only
 * for fields whose value differs. A command must be matched to its own reply even when an
 * unrelated pushed frame arrives first.
 */
using System.Collections.Generic;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // The socket path that every job rests on: frames decoded into events and models, replies matched to commands.
    public class NetworkTests
    {
        [Fact]
        public void PushedEventFillsItsFieldsRunsAndReachesItsListeners()
        {
            using (var game = GameSession.InShop())
            {
                long heard = -1;
                Bellanor.Game.instance.serverEventDispatcher.AddListener<GoldChangeEvent>(
                    (sender, e) => heard = ((GoldChangeEvent)e.evt).gold);

                // Gold 4321 is pushed, and both the listener and user.Gold must end up holding
                // that value.
                game.server.Push("GoldChangeEvent", new Dictionary<string, object> { { "gold", 4321L }, { "tGold", 7L } });

                Assert.True(game.RunUntil(() => heard == 4321, 300));
                Assert.Equal(4321L, (long)game.user.Gold);
            }
        }

        [Fact]
        public void AnUpdateFiresOnChangeOnlyForWhatChanged()
        {
            using (var game = GameSession.InShop())
            {
                int goldChanges = 0, gemsChanges = 0;
                game.user.Gold.onChange += (s, a) => goldChanges++;
                game.user.Gems.onChange += (s, a) => gemsChanges++;

                // Gold rises by 10 while gems keep their current value. So gold fires exactly once
                // and gems never fire.
                game.server.Push("UpdateUserEvent", new Dictionary<string, object>
                {
                    { "gold", (long)game.user.Gold + 10 },
                    { "gems", (long)game.user.Gems },
                });

                Assert.True(game.RunUntil(() => goldChanges > 0, 300));
                Assert.Equal(1, goldChanges);
                Assert.Equal(0, gemsChanges);
            }
        }

        [Fact]
        public void ACommandGetsItsOwnReplyPastPushedFrames()
        {
            using (var game = GameSession.InShop())
            {
                var command = new ServerCommand();
                GetUserInfoEvent info = null;
                command.onServerResponseEvent += () => info = command.GetResponseEvent<GetUserInfoEvent>();

                // The push is queued before the command, so the command's reply arrives after an
                // unrelated frame and must still find its way back.
                game.server.Push("GoldChangeEvent", new Dictionary<string, object> { { "gold", 1L }, { "tGold", 1L } });
                command.Send("command", "GetUserInfo", "playername", "Bram");

                Assert.True(game.RunUntil(() => info != null, 300));
                var bram = ((List<object>)game.server.World["players"]).Find(p => (string)((Dictionary<string, object>)p)["playername"] == "Bram");
                // The reply's _id must equal Bram's id in the server world.
                Assert.Equal(((Dictionary<string, object>)bram)["id"], info.data["_id"]);
            }
        }
    }
}
