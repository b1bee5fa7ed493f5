using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using OpenCvSharp;
using Xunit;

namespace AutoVantage.Tests
{
    // One test a job: Program.exe run under Mono against the renderer stand-ins, and the D5
    // image fallback on a drawn Render Queue with the shipped templates.
    public class JobTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        internal static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "autovantage-" + Guid.NewGuid().ToString("N"));
        }

        // A Mono program started from the build output, with its output collected as it comes.
        sealed class Run : IDisposable
        {
            readonly StringBuilder output = new StringBuilder(), error = new StringBuilder();
            internal readonly Process Process;

            internal Run(string exe, string args, string configHome = null)
            {
                // The arguments are appended unquoted, so callers quote any path themselves.
                var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Dir
                };
                // Asks Mono to map Windows-style paths (backslashes, letter case) onto this file
                // system.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                // Points the program's per-user configuration lookup at a throwaway folder, so a
                // test can plant the D5 settings it reads.
                if (configHome != null) info.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
                Process = Process.Start(info);
                // The handlers are attached before the asynchronous reads begin, so no line is
                // missed. The lock is needed because the lines arrive on other threads while the
                // test reads Output and Error.
                Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                Process.ErrorDataReceived += (s, e) => { lock (error) error.AppendLine(e.Data); };
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            internal string Output { get { lock (output) return output.ToString(); } }
            internal string Error { get { lock (error) return error.ToString(); } }

            internal void WaitForExit()
            {
                // The timed wait does not wait for the redirected output to drain. The untimed
                // call that follows does, so Output is complete afterwards.
                Assert.True(Process.WaitForExit(90000), "still running:\n" + Output);
                Process.WaitForExit();
            }

            public void Dispose()
            {
                if (!Process.HasExited) Process.Kill();
            }
        }

        /// <summary>
        /// Polls every 250 ms until the probe gives a non-null value. Callers with a yes/no
        /// condition return "" for yes. A TimeoutException fails the test.
        /// </summary>
        static T WaitFor<T>(Func<T> probe, int seconds) where T : class
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(250))
            {
                var value = probe();
                if (value != null) return value;
            }
            throw new TimeoutException("nothing after " + seconds + " s");
        }

        /// <summary>
        /// Needs an X display with xdotool installed. `search` prints one window id per line.
        /// </summary>
        static string Xdotool(string args)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string text = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return text;
            }
        }

        [Fact]
        public void VantageRunAsksForAManualStartAndEndsOnceTheImagesAreThere()
        {
            string output = NewFolder();
            using (var vantage = new Run("vantage.exe", "\"" + output + "\" 3 2"))
            using (var program = new Run("Program.exe", "0 0 0 \"" + output + "\" 3 vantage"))
            {
                // The first non-empty line is the id of the dialog window.
                string dialog = WaitFor(() => Xdotool("search --name \"Start Vantage render manually\"")
                    .Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0), 60);
                // Return is sent only once all three images exist. The program must then report 3
                // / 3 and exit with 0.
                WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output).Length == 3 ? "" : null, 60);
                Xdotool("key --window " + dialog + " Return");
                program.WaitForExit();
                Assert.True(program.Process.ExitCode == 0, program.Output + program.Error);
                Assert.Contains("3 / 3", program.Output);
            }
        }

        [Fact]
        public void D5RunReadsTheVersionThenWaitsForTheWindow()
        {
            string configHome = NewFolder();
            Directory.CreateDirectory(Path.Combine(configHome, "D5Config", "3.1.0"));
            // A settings file in CRLF form, whose version the program must echo back.
            File.WriteAllText(Path.Combine(configHome, "D5Config", "3.1.0", "defaultConf.ini"), "[__Version]\r\ncurrent=3.1.0\r\n");
            using (var d5 = new Run("d5.exe", ""))
            using (var program = new Run("Program.exe", "0 0 0 \"" + NewFolder() + "\" 1 d5 --non-interactive", configHome))
            {
                WaitFor(() => program.Output.Contains("$$$ User D5 version: 3.1.0") ? "" : null, 60);
                Thread.Sleep(3000);
                Assert.False(program.Process.HasExited, program.Output + program.Error);
            }
        }

        [Fact]
        public void InvalidPidIsReportedInFullOnTheErrorOutput()
        {
            using (var program = new Run("Program.exe", "0 0 0 out 1 vantage --pid=abc"))
            {
                program.WaitForExit();
                Assert.NotEqual(0, program.Process.ExitCode);
                // Reported once, in full, by the program's own crash report.
                Assert.Single(program.Error.Split('\n'), line => line.Contains("System.ArgumentException: Invalid owned Vantage PID."));
            }
        }

        /// <summary>
        /// OpenCV orders Scalar as BGR, so Blue is B=255, G=119, R=0.
        /// </summary>
        internal static readonly Scalar Background = new Scalar(32, 32, 32), Blue = new Scalar(255, 119, 0);

        // A dark D5-like Render Queue: blue pills with a word, and, when given, a checkbox left of
        // an All label at the top left.
        internal static Mat DrawQueue(IEnumerable<Rect> buttons, string buttonWord, Action<Mat, Rect> drawCheckbox)
        {
            // Rows come first: 400 high and 640 wide.
            var image = new Mat(400, 640, MatType.CV_8UC3, Background);
            foreach (var button in buttons)
            {
                Cv2.Rectangle(image, button, Blue, -1);
                var size = Cv2.GetTextSize(buttonWord, HersheyFonts.HersheySimplex, 0.6, 1, out _);
                // The text is centred in the pill. x = X + (W − textW) / 2, and the baseline is y
                // = Y + (H + textH) / 2.
                Cv2.PutText(image, buttonWord, new Point(button.X + (button.Width - size.Width) / 2, button.Y + (button.Height + size.Height) / 2),
                    HersheyFonts.HersheySimplex, 0.6, Scalar.White, 1, LineTypes.AntiAlias);
            }
            var label = Cv2.GetTextSize("All", HersheyFonts.HersheySimplex, 0.6, 1, out _);
            Cv2.PutText(image, "All", new Point(70, 60), HersheyFonts.HersheySimplex, 0.6, Scalar.White, 1, LineTypes.AntiAlias);
            // An 18×18 square at x 46 to 64, left of the label at x 70, and vertically centred on
            // the label's middle. Its centre x is 55.
            drawCheckbox?.Invoke(image, new Rect(46, 60 - label.Height / 2 - 9, 18, 18));
            return image;
        }

        static readonly string Assets = Path.Combine(Dir, "Assets", "D5");

        [Fact]
        public void D5ImageFallbackFindsTheRenderButtonAndReadsTheSelectAllCheckbox()
        {
            var buttons = D5ImageDetector.LoadTemplates(Assets, "render_button_");
            var labels = D5ImageDetector.LoadTemplates(Assets, "select_all_label_");
            var box = new Rect(470, 330, 110, 36);
            using (var queue = DrawQueue(new[] { box }, "Render", null))
            {
                var render = D5ImageDetector.FindRenderButton(queue, null, buttons, out string reason);
                Assert.True(render != null, reason);
                // The pill at (470, 330, 110, 36) has its centre at (525, 348), and ±3 pixels is
                // allowed.
                Assert.InRange(render.Center.X, 522, 528);
                Assert.InRange(render.Center.Y, 345, 351);
            }

            var drawings = new Dictionary<D5SelectAllState, Action<Mat, Rect>>
            {
                [D5SelectAllState.Unchecked] = (image, square) => Cv2.Rectangle(image, square, new Scalar(80, 80, 80), -1),
                [D5SelectAllState.Checked] = (image, square) =>
                {
                    Cv2.Rectangle(image, square, Blue, -1);
                    Cv2.Polylines(image, new[] { new[] { new Point(square.X + 4, square.Y + 9), new Point(square.X + 8, square.Y + 13), new Point(square.X + 14, square.Y + 5) } },
                        false, Scalar.White, 2, LineTypes.Link8);
                },
                [D5SelectAllState.PartiallyChecked] = (image, square) =>
                {
                    Cv2.Rectangle(image, square, Blue, -1);
                    Cv2.Line(image, new Point(square.X + 3, square.Y + 9), new Point(square.X + 14, square.Y + 9), Scalar.White, 2, LineTypes.Link8);
                }
            };
            foreach (var drawing in drawings)
                using (var queue = DrawQueue(new Rect[0], "Render", drawing.Value))
                {
                    // Only the label and the checkbox are drawn here, so nothing but the drawn
                    // state can be read.
                    var state = D5ImageDetector.FindSelectAll(queue, null, labels, new D5ImageHints(), out var checkbox, out string reason);
                    Assert.True(drawing.Key == state, drawing.Key + " read as " + state + ": " + reason);
                    Assert.InRange(checkbox.Center.X, 52, 58);
                }
        }
    }
}
