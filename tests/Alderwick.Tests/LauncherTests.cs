/*
 * Starts Alderwick.exe as its users do, `mono Alderwick.exe [--qa]`, from a temporary copy of its
 * output folder. The page's messages go to its standard input; the tests read its standard
 * output, exit code and the files it writes in qa/.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Alderwick.Tests
{
    public class LauncherTests
    {
        private sealed class Run
        {
            public int ExitCode;
            public string Output;
            public string Folder;
            public string Qa(string name) => Path.Combine(Folder, "qa", name);
            public string Log => File.ReadAllText(Qa("native-log.txt"));
        }

        /// <summary>A temporary copy of the output folder. indexHtml null keeps the built index.html; "" leaves it out.</summary>
        private static string Copy(string indexHtml)
        {
            string folder = Path.Combine(Path.GetTempPath(), "alderwick-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "Alderwick.exe", "Alderwick.exe.config", "Microsoft.Web.WebView2.dll", "index.html" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }
            if (indexHtml == "") { File.Delete(Path.Combine(folder, "index.html")); }
            else if (indexHtml != null) { File.WriteAllText(Path.Combine(folder, "index.html"), indexHtml); }
            return folder;
        }

        private static Process Launch(string folder, bool qa)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Alderwick.exe" + (qa ? " --qa" : ""))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        private static Run Start(bool qa, string input, string indexHtml = null)
        {
            string folder = Copy(indexHtml);
            using (Process process = Launch(folder, qa))
            {
                try
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                catch (IOException) { } // The launcher may have exited before reading its input.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "Alderwick.exe did not exit");
                return new Run { ExitCode = process.ExitCode, Output = output, Folder = folder };
            }
        }

        /// <summary>Runs xdotool, which finds the window, reads its size and presses keys on the X display.</summary>
        private static string Xdotool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static bool Covers(string window)
        {
            string[] display = Xdotool("getdisplaygeometry").Trim().Split(' ');
            return Xdotool("getwindowgeometry --shell " + window).Contains("WIDTH=" + display[0] + "\nHEIGHT=" + display[1] + "\n");
        }

        /// <summary>Waits up to ten seconds for the window to cover the whole display, or not to.</summary>
        private static void AssertFullScreen(string window, bool full)
        {
            for (int i = 0; i < 100 && Covers(window) != full; i++) { Thread.Sleep(100); }
            Assert.Equal(full, Covers(window));
        }

        [Fact]
        public void QaRunLogsRecordsVideoAndCapturesInOrder()
        {
            byte[] first = { 0x1A, 0x45, 0xDF, 0xA3 };
            byte[] second = { 1, 2, 3 };
            Run run = Start(true, "log:hello\nwebm:start\nwebm:" + Convert.ToBase64String(first) + "\nwebm:" + Convert.ToBase64String(second)
                + "\ncapture-0\ncapture-1\ndone\n");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "captured-0", "captured-1" }, run.Output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(first.Concat(second), File.ReadAllBytes(run.Qa("Gameplay.webm")));
            foreach (int id in new[] { 0, 1 })
            {
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(run.Qa("native-" + id + ".png")).Take(4));
            }
            // Each log line starts with its time of day, HH:mm:ss.fff and a space.
            string[] log = File.ReadAllLines(run.Qa("native-log.txt")).Select(line => line.Substring(13)).ToArray();
            Assert.Equal("Initialising QA host.", log[0]);
            Assert.StartsWith("WebView2 ", log[1]);
            Assert.Equal(new[] { "Navigation completed. https://alderwick.local/index.html?qa=1", "hello", "Saved native-0.png", "Saved native-1.png", "Done." }, log.Skip(2));
        }

        [Theory]
        [InlineData("fatal:{0}", "FAIL {0}")]
        [InlineData("webm:start\nwebm:not*base64", "FAIL System.FormatException")]
        public void QaFailuresLogFailAndExit1(string input, string expected)
        {
            // Each input line is one page message, so {0}, the fatal: text, is one line, longer than
            // the 320 characters the player dialog keeps; QA logs all of it.
            string text = new string('x', 400);
            Run run = Start(true, string.Format(input, text) + "\ndone\n");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains(string.Format(expected, text), run.Log);
        }

        [Fact]
        public void MissingIndexFailsWithHelp()
        {
            Run run = Start(true, "done\n", "");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("FAIL Keep Alderwick.exe in the extracted game folder alongside index.html", run.Log);
        }

        [Fact]
        public void OfflineGuardOmitsOnlyOutsideRequests()
        {
            // The meta refresh is a navigation away from the game: it is blocked and the run goes on.
            Run run = Start(true, "done\n", "<html><meta http-equiv=\"refresh\" content=\"0; url=https://cdn.example/\">"
                + "<script src=\"https://cdn.example/x.js\"></script><img src=\"pic.png\"><a href=\"data:,x\"></a></html>");

            Assert.Equal(0, run.ExitCode);
            Assert.Single(Regex.Matches(run.Log, "External resource omitted\\."));
        }

        [Fact]
        public void PlayerStartsFullScreenAndTogglesOncePerPress()
        {
            using (Process process = Launch(Copy(null), false))
            {
                process.StandardInput.WriteLine("ready");
                process.StandardInput.Flush();
                string window = Xdotool("search --sync --name ^Alderwick$").Split('\n')[0];
                AssertFullScreen(window, true);
                Xdotool("key F11");
                AssertFullScreen(window, false);
                // Held down, F11 repeats its key down for a second but toggles only once.
                Xdotool("keydown F11");
                AssertFullScreen(window, true);
                for (int i = 0; i < 5; i++) { Thread.Sleep(200); Assert.True(Covers(window)); }
                Xdotool("keyup F11");
                Xdotool("key alt+Return");
                AssertFullScreen(window, false);
                process.StandardInput.WriteLine("fullscreen-toggle");
                process.StandardInput.Flush();
                AssertFullScreen(window, true);
                process.StandardInput.WriteLine("exit");
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(60000), "Alderwick.exe did not exit");
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
