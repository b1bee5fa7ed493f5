/*
 * Unit tests pin down the helper rules that the automation jobs depend on: startup recovery after
 * a failed automatic launch, D5 template matching that refuses to guess, dotted version ordering,
 * video and image folder snapshots, tracking of a remembered Vantage process id, and INI
 * read/write. Each test drives one static helper with small in-memory delegates or throwaway files
 * and checks the exact result or call order. The D5 and folder tests borrow drawing and
 * temp-folder helpers from JobTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Xunit;

namespace AutoVantage.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void VantageStartupRecoveryTakesExactlyOneStartPathWhileTheRendererLives()
        {
            var calls = new List<string>();
            // Records "auto" before throwing, so the trace shows the attempt came ahead of the
            // report.
            Action fail = () => { calls.Add("auto"); throw new InvalidOperationException("no window"); };
            // Every delegate logs its name to calls, so the asserts check both which branches ran
            // and their order.
            Func<Action, bool, bool, bool> run = (automatic, alive, started) => VantageStartupRecovery.Run(
                automatic, () => alive, () => { calls.Add("observe"); return started; },
                () => calls.Add("manual"), ex => calls.Add("report"));

            // With no live renderer, Run returns false and not even the automatic start is tried.
            Assert.False(run(() => calls.Add("auto"), false, false));
            Assert.Empty(calls);

            Assert.True(run(() => calls.Add("auto"), true, false));
            Assert.Equal(new[] { "auto" }, calls);

            calls.Clear();
            // The automatic start throws, so the error is reported and startup is observed;
            // observe returns true, so the manual start is skipped.
            Assert.True(run(fail, true, true));
            Assert.Equal(new[] { "auto", "report", "observe" }, calls);

            calls.Clear();
            // Same failure, but observation sees no start, so the manual path runs last.
            Assert.True(run(fail, true, false));
            Assert.Equal(new[] { "auto", "report", "observe", "manual" }, calls);
        }

        [Fact]
        public void ObserveUntilCompleteGoesOnAfterAFailedObservation()
        {
            int observations = 0, waits = 0;
            var failures = new List<Exception>();
            // Call 1 throws, call 2 returns false (2 != 3) and call 3 returns true, so the loop
            // waits twice and records only the one exception.
            VantageStartupRecovery.ObserveUntilComplete(
                () => ++observations == 1 ? throw new IOException("folder locked") : observations == 3,
                () => waits++,
                failures.Add);
            Assert.Equal(3, observations);
            Assert.Equal(2, waits);
            Assert.IsType<IOException>(Assert.Single(failures));
        }

        [Fact]
        public void D5ImageDetectorRefusesAmbiguousButtonsAndALabelWithoutCheckbox()
        {
            string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "D5");
            // Two equal 110x36 rectangles side by side give two equally good matches, and the
            // detector must return null rather than pick one.
            using (var queue = JobTests.DrawQueue(new[] { new Rect(330, 330, 110, 36), new Rect(470, 330, 110, 36) }, "Render", null))
            {
                Assert.Null(D5ImageDetector.FindRenderButton(queue, null, D5ImageDetector.LoadTemplates(assets, "render_button_"), out string reason));
                Assert.Contains("ambiguous", reason);
                var state = D5ImageDetector.FindSelectAll(queue, null, D5ImageDetector.LoadTemplates(assets, "select_all_label_"),
                    new D5ImageHints(), out var checkbox, out reason);
                Assert.Equal(D5SelectAllState.Unknown, state);
                Assert.Null(checkbox);
                Assert.Contains("not found next to any All label", reason);
            }
        }

        [Fact]
        public void CompareVersionsOrdersDottedNumbers()
        {
            // Parts compare as numbers, so 10 > 9 even though "10" sorts before "9" as text.
            Assert.True(Program.CompareVersions("2.10", "2.9") > 0);
            Assert.True(Program.CompareVersions("2.9", "2") > 0);
            Assert.True(Program.CompareVersions("3.0", "3.1") < 0);
            // Missing trailing parts count as zero, so "2" equals "2.0" and an empty string equals
            // "0".
            Assert.Equal(0, Program.CompareVersions("2", "2.0"));
            Assert.Equal(0, Program.CompareVersions("", "0"));
            Assert.True(Program.CompareVersions("", "0.1") < 0);
            // A part that is not a number is expected to count as zero here.
            Assert.Equal(0, Program.CompareVersions("3.x", "3"));
        }

        [Fact]
        public void D5VideoSnapshotSeesNewAndGrownVideosAndImagesAreCountedApart()
        {
            string folder = JobTests.NewFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.mp4"), "aaaa");
            File.WriteAllText(Path.Combine(folder, "b.mp4"), "bbbb");
            File.WriteAllText(Path.Combine(folder, "c.PNG"), "png");
            File.WriteAllText(Path.Combine(folder, "d.jpg"), "jpg");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "text");

            // Only the two .mp4 files count as videos; images and text files are left out.
            var before = Program.CaptureD5VideoFiles(folder);
            Assert.Equal(2, before.Count);
            Assert.False(Program.HasD5VideoOutputAdvanced(folder, before));

            // b.mp4 grows from 4 to 8 characters and e.mov is new, so both must show up as written
            // since the snapshot.
            File.AppendAllText(Path.Combine(folder, "b.mp4"), "more");
            File.WriteAllText(Path.Combine(folder, "e.mov"), "new");
            var written = Program.GetD5VideosWrittenSince(folder, before);
            Assert.Equal(new[] { "b.mp4", "e.mov" }, written.Keys.Select(Path.GetFileName).OrderBy(n => n));
            // 8 is "bbbb" plus the appended "more".
            Assert.Equal(8, written[Path.Combine(folder, "b.mp4")].Length);

            // c.PNG and d.jpg both count as images, so the extension match ignores case.
            Assert.Equal(2, Program.CountImagesInFolder(folder));
            // A missing folder gives an empty video snapshot, while the image count throws
            // instead.
            Assert.Empty(Program.CaptureD5VideoFiles(Path.Combine(folder, "missing")));
            Assert.Throws<DirectoryNotFoundException>(() => Program.CountImagesInFolder(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void ATrackedVantagePidIsFollowedOnlyWhileItRuns()
        {
            Assert.Equal(Process.GetCurrentProcess().Id, Program.ResolveAssociatedVantageProcess(null, Process.GetCurrentProcess().Id, out _).Id);

            int exited;
            // Starts a short-lived child via sh, so this test needs a Unix shell on the path.
            using (var process = Process.Start(new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                exited = process.Id;
            }
            // Once the tracked pid has exited, resolving it gives null, and the test expects
            // exitCode to be 0.
            Assert.Null(Program.ResolveAssociatedVantageProcess(null, exited, out int exitCode));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void IniReaderReadsValuesAndSectionsAndWritesBack()
        {
            string folder = JobTests.NewFolder();
            Directory.CreateDirectory(folder);
            var ini = new IniReader(Path.Combine(folder, "usr.ini"));
            // CRLF line endings and a value with spaces and an @ prefix must be read back as
            // written.
            File.WriteAllText(ini.IniFilePath, "[__Version]\r\ncurrent=3.1.0\r\n\r\n[Geometry]\r\nx=10\r\nsize=@Size(800 600)\r\n");

            Assert.Equal("3.1.0", ini.ReadValue("__Version", "current", ""));
            Assert.Equal("none", ini.ReadValue("__Version", "missing", "none"));
            Assert.Equal(new Dictionary<string, string> { ["x"] = "10", ["size"] = "@Size(800 600)" }, ini.ReadSection("Geometry"));

            Assert.True(ini.WriteValue("Geometry", "x", "25"));
            // Writing to a section that does not exist yet still succeeds and adds it.
            Assert.True(ini.WriteValue("DragInfo", "dock", "left"));
            Assert.Equal("25", ini.ReadValue("Geometry", "x"));
            // After both writes, untouched keys and sections must keep their values.
            Assert.Equal("@Size(800 600)", ini.ReadValue("Geometry", "size"));
            Assert.Equal("left", ini.ReadValue("DragInfo", "dock"));
            Assert.Equal("3.1.0", ini.ReadValue("__Version", "current"));
        }
    }
}
