/*
 * Runs the player as a separate process, by default YukarPlayer.exe under mono, with its own fresh
 * HOME and XDG_CONFIG_HOME, and drives it through X11 tools on the display that DISPLAY names:
 * wmctrl lists and closes windows, xdotool presses keys and xwininfo measures them. A background
 * thread copies the process's standard output into a buffer that Output reads under a lock. Window
 * polls for a new window with a given caption; Answer and Play are built on it. Play expects one
 * dialog first, then the game window, which it measures and closes, and it then requires exit code
 * 0. The assembly attribute stops test collections from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yukar.Player.Tests
{
    /// <summary>The built player (or the launcher) started as a user starts it, under the display that DISPLAY names.</summary>
    public sealed class Player : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YukarPlayer.exe");
        /// <summary>
        /// Four folders up from the test output folder, then stubs; the tests find the sample and
        /// launcher folders there.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        private readonly Process process;
        private readonly Thread reader;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Ids that Window has already returned, so a second wait for the same caption, such as two
        /// "Error" dialogs in a row, gets the next window and not one that was just answered but is
        /// still listed.
        /// </summary>
        private readonly HashSet<string> answered = new HashSet<string>();

        /// <summary>
        /// A new empty temp folder for each player, so each run starts without a user config unless
        /// env sets HOME to another folder.
        /// </summary>
        public string Home { get; } = NewFolder();

        public Player(string dir, string args = "", params string[] env) : this("mono", Exe, dir, args, env) { }

        public Player(string program, string first, string dir, string args, string[] env)
        {
            // The first argument is quoted so that a path with spaces stays one argument; args
            // follows as it is.
            var info = new ProcessStartInfo(program, "\"" + first + "\" " + args)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["PLAYER"] = Exe;
            // Each env entry is split at its first '=' only, so a value may hold '='. These
            // entries are set after the defaults above and so override them, as the second player
            // in the config test does with HOME.
            foreach (var pair in env.Select(e => e.Split(new[] { '=' }, 2)))
            {
                info.EnvironmentVariables[pair[0]] = pair[1];
            }
            process = new Process { StartInfo = info };
            process.Start();
            // Reads standard output to its end, so the pipe keeps draining while the player runs;
            // Exit joins this thread, so Output is complete after it.
            reader = new Thread(() =>
            {
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    lock (output) output.AppendLine(line);
                }
            });
            reader.Start();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A game folder holding one rom file with the given lines.</summary>
        public static string Game(string romFile, params string[] lines)
        {
            var dir = NewFolder();
            File.WriteAllLines(Path.Combine(dir, romFile), lines);
            return dir;
        }

        public static string Run(string program, string args)
        {
            var p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true });
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        /// <summary>Waits for a new top-level window with this caption and returns its id.</summary>
        public string Window(string caption)
        {
            // Polls every 200 ms for at most 30 s, running wmctrl -l on each pass.
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            {
                // A wmctrl -l line holds the id, desktop, host and title. The optional space and
                // (.*) also match an empty title, which Answer("") relies on.
                foreach (Match m in Regex.Matches(Run("wmctrl", "-l"), @"^(0x\w+) +\S+ +\S+ ?(.*)$", RegexOptions.Multiline))
                {
                    // answered.Add gives false for an id that was already returned, so that window
                    // is passed over.
                    if (m.Groups[2].Value.TrimEnd('\r') == caption && answered.Add(m.Groups[1].Value))
                    {
                        return m.Groups[1].Value;
                    }
                }
                // Fails at once, with the output so far, when the process has ended instead of
                // waiting out the timeout.
                Assert.False(process.HasExited, "the player ended while a window '" + caption + "' was awaited:\n" + Output);
            }
            throw new TimeoutException("no window '" + caption + "':\n" + Output);
        }

        /// <summary>Presses keys in the next dialog with this caption (Return takes its first button).</summary>
        public void Answer(string caption, string keys = "Return")
        {
            // With --sync, the keys are sent only after focus has reached the window.
            Run("xdotool", "windowfocus --sync " + Window(caption) + " key " + keys);
        }

        /// <summary>The window's client area as x, y, width, height on the screen.</summary>
        private static int[] Geometry(string id)
        {
            var info = Run("xwininfo", "-id " + id);
            // Each value is read from xwininfo's "Name: number" line; the pattern also takes a
            // minus sign for windows placed off screen.
            return new[] { "Absolute upper-left X", "Absolute upper-left Y", "Width", "Height" }
                .Select(k => int.Parse(Regex.Match(info, k + @": +(-?\d+)").Groups[1].Value)).ToArray();
        }

        public static void Close(string caption)
        {
            Run("wmctrl", "-c \"" + caption + "\"");
        }

        public int Exit()
        {
            // The join waits for the reader as well, so Output holds every printed line before it
            // is checked.
            Assert.True(process.WaitForExit(30000) && reader.Join(10000), "the player did not end:\n" + Output);
            return process.ExitCode;
        }

        /// <summary>The game window's client area (x, y, width, height) that Play saw.</summary>
        public int[] Shown { get; private set; }

        /// <summary>Answers the sound notice, notes and closes the game window and returns what was printed.</summary>
        public string Play(string caption)
        {
            // The caption is empty, so the first new window without a title is taken as the
            // dialog.
            Answer("");
            Shown = Geometry(Window(caption));
            Close(caption);
            Assert.Equal(0, Exit());
            return Output;
        }

        public void Dispose()
        {
            // Only the process is killed; the temp folders stay.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }
}
