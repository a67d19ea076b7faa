/*
 * Drives the built game through the Player host from a cold start against a local GameServer,
 * covering the dev options sign-in, the cheats, crash reporting, the tutorials and the static data
 * tables. Run owns one server and one host session, and each test creates it in a using block so
 * that Dispose stops both. Buttons and fields are found by a path tail, resolved against a fresh
 * text tree on every call. Server-side effects are checked by parsing the frames the server
 * logged, where a leading "< " marks what the game sent. OpenCheats assumes the shop has already
 * been reached, and the crash and static data tests use GameSession.InShop instead of Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Bellanor;
using Opencoding.Console;
using Player;
using UnityEngine;
using Xunit;

namespace Bellanor.Tests
{
    // The dev options and cheats, the crash handler, the tutorials and the
    // static data tooling, each from the start as the player runs the program.
    public class ToolingJobsTests
    {
        /// <summary>
        /// A final build started against a port where nothing listens, so the server is reached
        /// only through the URL typed into the dev options.
        /// </summary>
        [Fact]
        public void DevOptionsChooseTheServerAndSignInAsDeveloper()
        {
            using (var run = new Run(development: false, userFile: null, connectToServer: false))
            {
                // the sign-in panel's hidden gesture: advance x5, play, advance x2
                Assert.True(run.RunUntil(() => run.Has("ControlSignIn/buttonAdvance"), 300), run.Tree());
                run.Frames(2);
                // The gesture is order-sensitive: five advances, then start, then two more
                // advances, and only then does the dev options panel appear.
                for (int i = 0; i < 5; i++) run.Click("ControlSignIn/buttonAdvance");
                run.Click("ControlSignIn/buttonStart");
                run.Click("ControlSignIn/buttonAdvance");
                run.Click("ControlSignIn/buttonAdvance");
                Assert.True(run.RunUntil(() => run.Has("ControlDevOptions/buttonDev"), 60), run.Tree());
                run.Frames(2);

                // This URL points at the running server's real port and replaces the unreachable
                // one the game was started with.
                run.Type("ControlDevOptions/textServer", "ws://127.0.0.1:" + run.server.Port);
                run.Type("ControlDevOptions/textUser", "tester");
                run.Type("ControlDevOptions/textPassword", "secret");
                run.Click("ControlDevOptions/buttonDev");

                // Received returns the last SignIn frame the game sent, so this waits up to 600
                // frames for the first one to arrive.
                Assert.True(run.RunUntil(() => run.Received("SignIn") != null, 600), run.Tree());
                var signIn = run.Received("SignIn");
                Assert.Equal("dev", signIn["auth"]);
                Assert.Equal("tester", signIn["authId"]);
                // The token is compared with Md5.Hash of the typed password, so the frame carries
                // the hash rather than the password itself.
                Assert.Equal(Md5.Hash("secret"), signIn["authToken"]);
                // The chosen server is kept in the game cookie under "ccserver".
                Assert.Equal("ws://127.0.0.1:" + run.server.Port, Game.instance.gameCookie.GetString("ccserver"));
                Assert.True(run.RunUntil(() => run.InShop, 3000), "the shop was not reached");
                // a final build has no cheat button
                Assert.False(run.Has("PlayerHudControl/buttonCheat"));
            }
        }

        /// <summary>
        /// A development build connected directly to the server; it starts with the console not yet
        /// activated.
        /// </summary>
        [Fact]
        public void CheatsOfADevBuildGiveGoldOnceTheConsoleIsActivated()
        {
            using (var run = new Run(development: true, userFile: null, connectToServer: true))
            {
                Assert.True(run.RunUntil(() => run.InShop, 3000), "the shop was not reached");
                // Dismisses any error popups a development build has raised, because they would
                // sit over the HUD and block its clicks.
                run.SkipErrors(null);

                // not activated yet: the cheat button only toggles the debug display
                run.Click("buttonCheat");
                run.Frames(2);
                // GetView gives null because no cheats view was opened.
                Assert.Null(Game.instance.views.GetView<ViewCheats>());
                Assert.True(Bootstrap.instance.debugDisplay);
                // Lets enough frames pass for the FPS display to have measured a nonzero average.
                run.Frames(125);
                Assert.True(Bootstrap.instance.GetComponent<FpsDisplay>().averagefps > 0);
                // the console's activation is not offered while it is not shown
                Assert.False(run.Has("DebugConsole/activateButton"));

                // Activates the console and opens the cheats view, after which buttonAddGold
                // exists.
                OpenCheats(run);
                // The expected gold is relative to this reading; for example, 5000 should become
                // 6000 after the cheat.
                long gold = Game.instance.user.Gold.value;
                run.Click("ViewCheats/buttonAddGold");
                Assert.True(run.RunUntil(() => Game.instance.user.Gold.value == gold + 1000, 300), "gold " + Game.instance.user.Gold.value);
                // The cheat reaches the server as a command string, and the server's own stored
                // gold must move by the same 1000.
                Assert.Equal("give(gold,1000)", run.Received("CheatCommand")["cheatCommand"]);
                Assert.Equal(gold + 1000, Convert.ToInt64(run.server.User["gold"]));

                run.Click("ViewCheats/buttonClose");
                Assert.True(run.RunUntil(() => Game.instance.views.GetView<ViewCheats>() == null, 60));
            }
        }

        // The settings' hidden gesture shows the console (left x5, exit, left x2); its user activates it there
        // (the console's own activation); then the HUD's cheat button opens the cheats.
        static void OpenCheats(Run run)
        {
            // the settings' hidden gesture shows the console: left x5, exit, left x2
            run.SkipErrors(null);
            // Settings holds the hidden gesture; the console cannot be activated until the gesture
            // has shown it.
            run.Click("buttonSettings");
            Assert.True(run.RunUntil(() => run.Has("SettingsControl/leftButton"), 120), run.Tree());
            run.Frames(2);
            // (exit first closes the language panel when it is shown)
            if (run.Has("SettingsControl/languageChangeControl")) run.Click("SettingsControl/exitButton");
            // The gesture is five lefts, one exit and then two lefts; if any click is missing the
            // console stays hidden.
            for (int i = 0; i < 5; i++) run.Click("SettingsControl/leftButton");
            run.Click("SettingsControl/exitButton");
            run.Click("SettingsControl/leftButton");
            run.Click("SettingsControl/leftButton");
            // Active means the console is shown, while Activated stays false until its own button
            // is pressed.
            Assert.True(DebugConsole.instance.Active);
            Assert.False(DebugConsole.Activated);
            // the console's user activates it there (the console's own activation)
            run.Click("DebugConsole/activateButton");
            Assert.True(DebugConsole.Activated);
            // Console activation is what turns on allowCheats; until then the HUD cheat button
            // only toggles the debug display.
            Assert.True(Game.instance.allowCheats);

            // Settings is closed first so the HUD's cheat button can be reached, and errors raised
            // in the meantime are dismissed before clicking it.
            run.Click("SettingsControl/exitButton");
            run.SkipErrors(null);
            run.Click("buttonCheat");
            Assert.True(run.RunUntil(() => run.Has("ViewCheats/buttonAddGold"), 60), run.Tree());
            run.Frames(2);
}

        /// <summary>
        /// Uses a final build, where a crash is reported to the server but never shown to the
        /// player.
        /// </summary>
        [Fact]
        public void ACrashOfAFinalBuildIsReportedOnceToTheServer()
        {
            using (var game = GameSession.InShop())
            {
                Assert.False(Bootstrap.instance.buildSettings.IsDevVersion());
                // the server sends an event the game cannot read (no event name): the game's update throws
                var malformed = new List<object> { new Dictionary<string, object> { { "data", new Dictionary<string, object>() } } };
                // The pushed event has data but no event name, which makes the game's update
                // throw.
                game.server.Push(malformed);
                // Re-reads the server's frames on every call, keeps the ones the game sent that
                // contain ReportError, and parses the JSON after the two-character "< " prefix.
                Func<List<Dictionary<string, object>>> reports = () => game.server.Frames()
                    .Where(f => f.StartsWith("< ", StringComparison.Ordinal) && f.Contains("\"ReportError\""))
                    .Select(f => MiniJSON.Json.Deserialize(f.Substring(2)) as Dictionary<string, object>).ToList();
                Assert.True(game.RunUntil(() => reports().Count > 0, 300), "no ReportError");

                // The err payload carries the build and server versions, the platform, a client
                // hash and the exception message.
                var err = (Dictionary<string, object>)reports()[0]["err"];
                Assert.Equal("1.0.00000", err["version"]);
                Assert.Equal("win", err["platform"]);
                Assert.Equal("0.0.00000", err["serverVersion"]);
                Assert.False(string.IsNullOrEmpty((string)err["clientHash"]));
                Assert.False(string.IsNullOrEmpty((string)err["message"]));

                // later crashes are not sent again, and a final build shows none of them
                game.server.Push(malformed);
                game.Frames(30);
                Assert.Single(reports());
                Assert.DoesNotContain("title \"Error: ", game.Tree());
                // The game stays in the shop, so the crash does not take the player out of the
                // workshop.
                Assert.True(game.InShopNow);
            }
        }

        /// <summary>
        /// A development build shows each crash in a popup but sends the server no ReportError.
        /// </summary>
        [Fact]
        public void ACrashOfADevBuildIsShownAndCanBeSkipped()
        {
            using (var run = new Run(development: true, userFile: null, connectToServer: true))
            {
                Assert.True(run.RunUntil(() => run.InShop, 3000), "the shop was not reached");
                run.SkipErrors(null);
                OpenCheats(run);
                Assert.True(run.RunUntil(() => run.Has("ViewCheats/buttonCrash"), 60), run.Tree());
                run.Frames(2);

                run.Click("ViewCheats/buttonCrash");
                // Dismisses older error popups up to the first whose body mentions
                // ViewCheats.Crash, leaves that one shown and returns its text.
                string body = run.SkipErrors("ViewCheats.Crash");
                Assert.NotNull(body);
                Assert.StartsWith("NullReferenceException", body);
                // The negative button is the popup's "Don't show again", which is why the repeated
                // crash below shows nothing.
                run.Click("systemStack/stack/AlertPopupControl/negativeButton");

                // the same crash again: not shown again; a dev build reports nothing to the server
                run.Click("ViewCheats/buttonCrash");
                // No matching popup appears within SkipErrors' frame limit, so it gives back null.
                Assert.Null(run.SkipErrors("ViewCheats.Crash"));
                Assert.Null(run.Received("ReportError"));
            }
        }

        /// <summary>
        /// Starts from a modified copy of the server's starting user, written to a temporary file
        /// that the finally block deletes.
        /// </summary>
        [Fact]
        public void ANewPlayerIsAskedForANameByTheTutorialThatThenIsDone()
        {
            // the starting user, without a name and with the tutorial name_player not done
            string file = UserFileWith(user =>
            {
                // An empty name is what leaves the tutorial's goal unmet, so its name prompt is
                // shown.
                user["playername"] = "";
                user["level"] = 8L;
                ((Dictionary<string, object>)user["tutorials"])["flag2"] = -2L; // bit 0 of flag2 (name_player, tutorial 32) clear
            });
            try
            {
                using (var run = new Run(development: false, userFile: file, connectToServer: true))
                {
                    Assert.True(run.RunUntil(() => run.InShop, 3000), "the shop was not reached");
                    // The tutorial's flag index comes from the static data rather than a fixed
                    // number, so the checks follow the data.
                    int index = Game.instance.data.tutorials["name_player"].index;
                    Assert.False(Game.instance.user.Tutorials.HasFlag(index));

                    // the tutorial asks for a name
                    Assert.True(run.RunUntil(() => run.Has("AlertPopupControl/inputField"), 300), run.Tree());
                    run.Frames(2);
                    run.Type("AlertPopupControl/inputField", "Bjorn");
                    run.Click("AlertPopupControl/positiveButton");

                    // Finishing the prompt sets the tutorial's flag in the game's user; the
                    // server's copy is checked below.
                    Assert.True(run.RunUntil(() => Game.instance.user.Tutorials.HasFlag(index), 300), run.Tree());
                    Assert.Equal("Bjorn", Game.instance.user.PlayerName.value);
                    Assert.Equal("Bjorn", run.server.User["playername"]);
                    var setTutorial = run.Received("SetTutorial");
                    Assert.Equal((long)index, Convert.ToInt64(setTutorial["flag"]));
                    // Flags are stored in 32-bit words named flag1, flag2 and so on; index 32
                    // falls in flag2 at bit 0, since 32 % 32 is 0.
                    long flag2 = Convert.ToInt64(((Dictionary<string, object>)run.server.User["tutorials"])["flag2"]);
                    Assert.NotEqual(0L, flag2 & (1L << (index % 32)));
                    Assert.True(run.RunUntil(() => Game.instance.views.GetLayoutView<ViewTutorial>().currentTutorial == null, 120));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The name from the file is left in place, so the tutorial's goal is already met when it
        /// is checked.
        /// </summary>
        [Fact]
        public void ATutorialWhoseGoalIsAlreadyMetIsDoneWithoutBeingShown()
        {
            // name_player not done, but the player has a name already
            string file = UserFileWith(user =>
            {
                user["level"] = 8L;
                ((Dictionary<string, object>)user["tutorials"])["flag2"] = -2L;
            });
            try
            {
                using (var run = new Run(development: false, userFile: file, connectToServer: true))
                {
                    Assert.True(run.RunUntil(() => run.InShop, 3000), "the shop was not reached");
                    int index = Game.instance.data.tutorials["name_player"].index;
                    // With the goal met, the tutorial finishes by sending SetTutorial without
                    // showing any UI.
                    Assert.True(run.RunUntil(() => run.Received("SetTutorial") != null, 300), run.Tree());
                    Assert.Equal((long)index, Convert.ToInt64(run.Received("SetTutorial")["flag"]));
                    Assert.True(Game.instance.user.Tutorials.HasFlag(index));
                    Assert.False(run.Has("AlertPopupControl/inputField"));
                    // No RenamePlayer frame was sent, so the existing name was never touched.
                    Assert.Null(run.Received("RenamePlayer"));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TheStaticDataTablesHoldWhatTheJobsRead()
        {
            using (var game = GameSession.InShop())
            {
                StaticData data = Game.instance.data;
                Assert.NotEmpty(data.items);
                Assert.NotEmpty(data.modules);
                Assert.NotEmpty(data.customers);
                Assert.NotEmpty(data.workers);
                Assert.NotEmpty(data.shopLevels);
                Assert.NotEmpty(data.tutorials);

                // each tutorial: its own flag in the range Flags keeps, its checker class and that checker's prefab;
                // the server stand-in's starting user has done every one
                var tutorials = (Dictionary<string, object>)game.server.User["tutorials"];
                // Records each flag index once, so a second tutorial with the same index fails the
                // Add.
                var seen = new HashSet<int>();
                foreach (TutorialData tutorial in data.tutorials.Values)
                {
                    Assert.InRange(tutorial.index, 1, 254); // from 1: Tutorial.Finish sends no SetTutorial for flag 0
                    Assert.True(seen.Add(tutorial.index), "two tutorials share flag " + tutorial.index);
                    // Each tutorial's uid must name a class in the game assembly's Bellanor
                    // namespace that derives from TutorialChecker.
                    Type checker = typeof(Game).Assembly.GetType("Bellanor." + tutorial.uid);
                    Assert.True(checker != null && typeof(TutorialChecker).IsAssignableFrom(checker), "no checker for " + tutorial.uid);
                    // CreateInstance requires the checker to have a parameterless constructor and
                    // fails the test otherwise.
                    var instance = Activator.CreateInstance(checker);
                    // The prefab name lives in TimeDelayTutorial's private _tutorialName field,
                    // which is read only for checkers of that type.
                    var nameField = typeof(TimeDelayTutorial).GetField("_tutorialName", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (instance is TimeDelayTutorial)
                    {
                        string prefab = (string)nameField.GetValue(instance);
                        GameObject go = Game.instance.assets.LoadGameObject(prefab);
                        Assert.True(go != null && go.GetComponent<Tutorial>() != null, "no tutorial prefab " + prefab);
                    }
                    // The word is flag{index / 32 + 1} and the bit is index % 32; for example,
                    // index 40 falls in flag2 at bit 8.
                    long bits = Convert.ToInt64(tutorials["flag" + (tutorial.index / 32 + 1)]);
                    Assert.NotEqual(0L, bits & (1L << (tutorial.index % 32)));
                    Assert.True(game.user.Tutorials.HasFlag(tutorial.index));
                }
            }
        }

        // A copy of the server stand-in's starting user, changed.
        static string UserFileWith(Action<Dictionary<string, object>> change)
        {
            // Reads the repository's starting user.json as a dictionary and lets the caller change
            // it in place.
            var user = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(UserFile()));
            change(user);
            // A Guid in the name keeps concurrent tests from sharing a file; the caller must
            // delete it.
            string file = Path.Combine(Path.GetTempPath(), "bellanor-user-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, MiniJSON.Json.Serialize(user));
            return file;
        }

        /// <summary>
        /// Searches the test's base directory and up to seven of its parents for the server's
        /// starting user file, and throws if none is found.
        /// </summary>
        static string UserFile()
        {
            string dir = AppContext.BaseDirectory;
            // GetDirectoryName gives null at the filesystem root, which also ends the search.
            for (int i = 0; i < 8 && dir != null; i++, dir = Path.GetDirectoryName(dir))
            {
                string p = Path.Combine(dir, "stubs", "GameServer", "Data", "user.json");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("stubs/GameServer/Data/user.json");
        }

        // The server stand-in (its own starting user file if given) and the game from Bootstrap, either
        // pointed at that server or at a port where nothing listens; a development build when asked.
        sealed class Run : IDisposable
        {
            /// <summary>
            /// The server this run started, exposed so tests can read its user and its logged
            /// frames.
            /// </summary>
            public readonly GameServer.Server server;

            public Run(bool development, string userFile, bool connectToServer)
            {
                server = new GameServer.Server(FreePort(), userFile);
                // The server is started before the host so that a connecting game finds it
                // listening.
                server.Start();
                // a development build is started with the player's --development
                string url = "ws://127.0.0.1:" + (connectToServer ? server.Port : FreePort());
                Host.Start(development ? new[] { "--server", url, "--development" } : new[] { "--server", url });
            }

            /// <summary>
            /// True only when the user is loaded, the state machine is in StateWorkshop and no view
            /// transition is running, so clicks land on a settled shop.
            /// </summary>
            public bool InShop
            {
                get
                {
                    return Game.instance != null && Game.instance.user != null
                        && Game.instance.gameMachine.InIn<StateWorkshop>() && !Game.instance.views.IsInTransition();
                }
            }

            public bool RunUntil(Func<bool> condition, int maxFrames) { return Host.RunUntil(condition, maxFrames); }
            public void Frames(int n) { Host.Frames(n); }
            public string Tree() { return Host.Tree(); }

            // The full path of the active object whose path ends with this one.
            public string PathOf(string tail)
            {
                // Holds the names of the current line's ancestors, indexed by their depth in the
                // tree.
                var stack = new List<string>();
                foreach (string line in Tree().Split('\n'))
                {
                    if (line.Trim().Length == 0) continue;
                    // Each tree level is indented by two spaces; for example, four leading spaces
                    // give depth 2.
                    int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                    string rest = line.TrimStart(' ');
                    // The name ends at the earliest " [", " \"" or " {" marker; for example,
                    // healAllButton [button] gives healAllButton.
                    int cut = rest.IndexOf(" [", StringComparison.Ordinal);
                    int quote = rest.IndexOf(" \"", StringComparison.Ordinal);
                    if (cut < 0 || (quote >= 0 && quote < cut)) cut = quote;
                    int art = rest.IndexOf(" {", StringComparison.Ordinal);
                    if (cut < 0 || (art >= 0 && art < cut)) cut = art;
                    string name = cut >= 0 ? rest.Substring(0, cut) : rest;
                    while (stack.Count > depth) stack.RemoveAt(stack.Count - 1);
                    stack.Add(name);
                    string path = string.Join("/", stack);
                    // Matching the whole path or a suffix after "/" stops "Button" from matching
                    // "okButton"; the first match in tree order is returned.
                    if (path == tail || path.EndsWith("/" + tail, StringComparison.Ordinal)) return path;
                }
                return null;
            }

            // A development build shows each error logged so far in its own popup: press "Don't show again"
            // on each, up to the first whose text has this part (left shown; its text given back).
            public string SkipErrors(string stopAt)
            {
                // Counts consecutive frames without an error popup; the loop ends after three
                // quiet frames or sixty frames in total.
                int quiet = 0;
                for (int i = 0; i < 60 && quiet < 3; i++)
                {
                    Frames(1);
                    string popup = PathOf("systemStack/stack/AlertPopupControl");
                    // A popup counts as an error only while the tree also shows a title beginning
                    // with "Error: ".
                    if (popup == null || !Tree().Contains("title \"Error: "))
                    {
                        quiet++;
                        continue;
                    }
                    quiet = 0;
                    string body = Host.Find(popup + "/body").GetComponent<TMPro.TextMeshProUGUI>().text;
                    // With stopAt null nothing matches, so every error popup is dismissed and the
                    // method returns null.
                    if (stopAt != null && body.Contains(stopAt))
                    {
                        return body;
                    }
                    Click(popup + "/negativeButton");
                }
                return null;
            }

            public bool Has(string tail) { return PathOf(tail) != null; }

            /// <summary>
            /// Fails the test with the whole tree in its message when the path is missing or the
            /// host could not click it.
            /// </summary>
            public void Click(string tail)
            {
                string path = PathOf(tail);
                Assert.True(path != null && Host.Click(path), "no active button at " + tail + "\n" + Tree());
            }

            public void Type(string tail, string text)
            {
                string path = PathOf(tail);
                Assert.True(path != null && Host.Type(path, text), "no input field at " + tail + "\n" + Tree());
            }

            // The last command of this name that the server received, or null.
            public Dictionary<string, object> Received(string command)
            {
                // Considers only frames the game sent, each stripped of its "< " prefix and
                // parsed, and returns the last one whose command matches.
                return server.Frames().Where(f => f.StartsWith("< ", StringComparison.Ordinal))
                    .Select(f => MiniJSON.Json.Deserialize(f.Substring(2)) as Dictionary<string, object>)
                    .LastOrDefault(c => c != null && command.Equals(c["command"]));
            }

            /// <summary>
            /// Binding to port 0 lets the OS choose a free port, which is read and then released
            /// for the caller to use.
            /// </summary>
            static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            /// <summary>
            /// Stops the host before the server, so the game is not left talking to a closed
            /// server.
            /// </summary>
            public void Dispose()
            {
                Host.Stop();
                server.Stop();
            }
        }
    }
}
