/*
 * Each test starts the player on the sample game under stubs or on a one-file game folder from
 * Player.Game, answers its dialogs and checks the lines that the stub engine prints, their
 * presence or their order. The tests cover the /L, /W and /Skip options, the user config, game
 * settings reaching the engine, the failure paths (no game, no .NET 4.5, old OpenGL, engine start
 * failure), VR and the launcher. LogFile is log.txt in the folder above the player executable.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Yukar.Player.Tests
{
    public class PlayerTests
    {
        private static readonly string LogFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Player.Exe), "..", "log.txt"));

        /// <summary>
        /// The player's config file under the HOME that the Player gave the process.
        /// </summary>
        private static string ConfigFile(Player player) => Path.Combine(player.Home, ".config", "Games", "YukarPlayer", "config.ini");

        private static void InOrder(string output, params string[] lines)
        {
            // Takes the first index of each text. All of them must be found, and the indexes must
            // already be sorted. For example, "run()" at 500 and "Release()" at 620 pass, while
            // the reverse order fails because sorting changes the array.
            var at = lines.Select(l => output.IndexOf(l)).ToArray();
            Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(", ", lines) + " not in order in:\n" + output);
        }

        /// <summary>Answers the one message shown and checks that the player ended before it printed notReached.</summary>
        private static void Ends(Player player, string notReached)
        {
            // The message has no caption, and Return takes its first button.
            player.Answer("");
            Assert.Equal(0, player.Exit());
            Assert.DoesNotContain(notReached, player.Output);
        }

        [Fact]
        public void PlaysTheSampleGameUntilItsWindowIsClosed()
        {
            using (var player = new Player(Path.Combine(Player.Stubs, "sample")))
            {
                player.Play("Sample Game");
                // Only the width and height are compared; the position is left to the window
                // manager.
                Assert.Equal(new[] { 960, 540 }, player.Shown.Skip(2));
                InOrder(player.Output, "enableVSync(True)", "GameMain(skipOpening: False) bgmVolume: 80, seVolume: 70, jumpAvailable: True",
                    "addTask(GameMain)", "run()", "Release()", "finalize()");
                Assert.DoesNotContain("Init()", player.Output);
            }
        }

        [Fact]
        public void LanguageComesFromTheOptionElseFromTheSystem()
        {
            // Each case is the option, the LANG variable and whether English is expected: /L wins
            // over LANG, and without it ja_JP gives Japanese and C gives English.
            var cases = new[] { ("/L=EN", "LANG=ja_JP.UTF-8", true), ("/L=JP", "LANG=C", false), ("", "LANG=ja_JP.UTF-8", false), ("", "LANG=C", true) };
            foreach (var (option, lang, english) in cases)
            {
                using (var player = new Player(Path.Combine(Player.Stubs, "sample"), option, lang))
                {
                    Assert.Contains("english: " + english + ")", player.Play("Sample Game"));
                    // The first start writes the config file in the chosen language.
                    Assert.Contains(english ? "Use the virtual pad" : "仮想パッドを使う", File.ReadAllText(ConfigFile(player)));
                }
            }
        }

        [Fact]
        public void WindowOptionPlacesTheWindowAndAMalformedOneIsShown()
        {
            using (var player = new Player(Path.Combine(Player.Stubs, "sample"), "/W=100,150"))
            {
                player.Play("Sample Game");
                // The client area lies a little right of and below the requested place, since the
                // window manager's frame and title bar come first; the ranges allow for that.
                Assert.InRange(player.Shown[0], 100, 110);
                Assert.InRange(player.Shown[1], 150, 190);
            }
            // "/W=10" has one number and "/W=a,b" none; each must end after one message, before
            // setMaximumResolution.
            foreach (var option in new[] { "/W=10", "/W=a,b" })
            {
                using (var player = new Player(Path.Combine(Player.Stubs, "sample"), option))
                {
                    Ends(player, "setMaximumResolution");
                }
            }
        }

        [Fact]
        public void SkipStartsTheGameWithoutOpeningAndNeverAsksAboutOpenGL()
        {
            // The override reports OpenGL 2.1, yet Play answers only the first dialog, so /Skip
            // must leave out the OpenGL question.
            using (var player = new Player(Path.Combine(Player.Stubs, "sample"), "/Skip", "MESA_GL_VERSION_OVERRIDE=2.1"))
            {
                Assert.Contains("GameMain(skipOpening: True)", player.Play("Sample Game"));
            }
        }

        [Fact]
        public void FirstStartWritesTheUserConfigAndLaterStartsReadItsVirtualPadValue()
        {
            var game = Player.Game("GameSettings.sgs", "[GameSettings]", "name=Pad", "screenWidth=320", "screenHeight=240", "visibleVirtualPad=false");
            using (var first = new Player(game))
            {
                // The game turns the pad off (visibleVirtualPad=false), but the new config's
                // default UseVirtualPad=1 turns its use on.
                InOrder(first.Play("Pad"), "setEnableVirtualPad(False)", "setUseVirtualPad(True)");
                Assert.Equal("; Use the virtual pad (1: on, 0: off)\nUseVirtualPad=1\n", File.ReadAllText(ConfigFile(first)));
                // The second player shares the first's HOME, so it reads this edited file.
                File.WriteAllText(ConfigFile(first), "UseVirtualPad=0\n");
                using (var second = new Player(game, "", "HOME=" + first.Home, "XDG_CONFIG_HOME=" + Path.Combine(first.Home, ".config")))
                {
                    Assert.Contains("setUseVirtualPad(False)", second.Play("Pad"));
                }
                // A later start leaves an existing config as it is.
                Assert.Equal("UseVirtualPad=0\n", File.ReadAllText(ConfigFile(first)));
            }
        }

        [Fact]
        public void GameSettingsReachTheEngineAndAWideGameFillsTheScreen()
        {
            // A .sgm rom this time; jumpPower=0 must reach the engine as jumpAvailable False.
            var game = Player.Game("GameSettings.sgm", "[GameSettings]", "name=Wide Game", "screenWidth=1920", "screenHeight=1080",
                "defaultBgmVolume=30", "defaultSeVolume=40", "controlSettings.jumpPower=0", "visibleVirtualPad=true");
            using (var player = new Player(game))
            {
                player.Play("Wide Game");
                // Full screen fills the whole screen at 0,0, so this expects a 1280x800 display;
                // the aspect is 1920 / 1080 = 1.777778.
                Assert.Equal(new[] { 0, 0, 1280, 800 }, player.Shown);
                InOrder(player.Output, "createGameWindow(-1, -1, 1920, 1080, english: True)", "setWindowAspect(1.777778)", "fullScreenMode(True)",
                    "setEnableVirtualPad(True)", "GameMain(skipOpening: False) bgmVolume: 30, seVolume: 40, jumpAvailable: False");
            }
        }

        [Fact]
        public void AFolderWithoutGameSettingsIsNotAGame()
        {
            // An empty folder, a rom file with another name, an empty GameSettings.sgm, and a
            // GameSettings.sgs whose only item is [Other]; each must end after one message.
            var folders = new[] { Player.NewFolder(), Player.Game("game.sgs"), Player.Game("GameSettings.sgm"), Player.Game("GameSettings.sgs", "[Other]", "name=x") };
            foreach (var folder in folders)
            {
                using (var player = new Player(folder))
                {
                    Ends(player, "addSystemShaders");
                }
            }
        }

        [Fact]
        public void WithoutDotNet45TheConfigIsNotWritten()
        {
            // Mono reads its registry from this empty folder, and the player must stop after one
            // message without creating .config.
            using (var player = new Player(Path.Combine(Player.Stubs, "sample"), "", "MONO_REGISTRY_PATH=" + Player.NewFolder()))
            {
                Ends(player, "setMaximumResolution");
                Assert.False(Directory.Exists(Path.Combine(player.Home, ".config")));
            }
        }

        [Fact]
        public void AnOldOpenGLAsksToAbortRetryOrIgnore()
        {
            var sample = Path.Combine(Player.Stubs, "sample");
            using (var player = new Player(sample, "", "MESA_GL_VERSION_OVERRIDE=2.1"))
            {
                // Return takes the first button, which ends the player without starting the game.
                player.Answer("Error");
                Assert.Equal(0, player.Exit());
                Assert.DoesNotContain("GameMain", player.Output);
            }
            using (var player = new Player(sample, "", "MESA_GL_VERSION_OVERRIDE=2.1"))
            {
                // The second button shows the same dialog again, and the third then lets the start
                // go on.
                player.Answer("Error", "Tab Return");
                player.Answer("Error", "Tab Tab Return");
                Assert.Contains("GameMain", player.Play("Sample Game"));
            }
            // OpenGL 3.0 gives no Error dialog, so Play's first answer already goes to the sound
            // notice.
            using (var player = new Player(sample, "", "MESA_GL_VERSION_OVERRIDE=3.0"))
            {
                Assert.Contains("GameMain", player.Play("Sample Game"));
            }
        }

        [Fact]
        public void AFailedEngineStartOffersTheLogAndDoesNotStartTheGame()
        {
            // A height of 0 makes the stub engine's initialize fail and log the window size.
            var game = Player.Game("GameSettings.sgs", "[GameSettings]", "name=Flat", "screenWidth=640", "screenHeight=0");
            using (var player = new Player(game))
            {
                player.Answer("");
                // Accepting the message opens a window whose caption is the log file's path.
                player.Window(LogFile);
                Assert.Contains("the game window has no area (640x0)", File.ReadAllText(LogFile));
                Player.Close(LogFile);
                Assert.Equal(0, player.Exit());
                Assert.DoesNotContain("GameMain", player.Output);
            }
            using (var player = new Player(game))
            {
                // The second button declines the log, and the player ends without starting the
                // game.
                player.Answer("", "Tab Return");
                Assert.Equal(0, player.Exit());
                Assert.DoesNotContain("GameMain", player.Output);
            }
        }

        [Fact]
        public void AVrGameTurnsVSyncOffAndExitsVrAfterTheGame()
        {
            var game = Player.Game("GameSettings.sgs", "[GameSettings]", "name=VR", "screenWidth=320", "screenHeight=240", "vrEnabled=true");
            using (var player = new Player(game))
            {
                // VR is initialized before vsync is set and exited after run() but before the game
                // is released.
                InOrder(player.Play("VR"), "Init()", "enableVSync(False)", "GameMain", "run()", "Exit()", "Release()");
            }
        }

        [Fact]
        public void AGameStartedByTheLauncherRunsFromATempFolderThatIsRemovedAfterwards()
        {
            var game = Player.Game("GameSettings.sgs", "[GameSettings]", "name=Launched", "screenWidth=320", "screenHeight=240");
            // The launcher program gets the game folder as its first argument and runs in that
            // folder.
            using (var player = new Player(Path.Combine(Player.Stubs, "launcher"), game, game, "", new string[0]))
            {
                player.Play("Launched");
                // The temp folder is the one that the player passed to addSystemShaders.
                var temp = System.Text.RegularExpressions.Regex.Match(player.Output, @"addSystemShaders\((.+)\)").Groups[1].Value;
                Assert.NotEqual(game, temp);
                // Waits up to 5 s (50 × 100 ms) for the launcher to remove the temp folder.
                for (var i = 0; i < 50 && Directory.Exists(temp); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.False(Directory.Exists(temp));
                // Afterwards the game folder holds only its rom and the log, and the log records
                // the game's start.
                Assert.Equal(new[] { "GameSettings.sgs", "log.txt" }, Directory.GetFiles(game).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Contains("GameMain", File.ReadAllText(Path.Combine(game, "log.txt")));
            }
        }
    }
}
