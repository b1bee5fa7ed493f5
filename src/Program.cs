/*
 * Entry point that drives one render in Vantage or D5, chosen by the sixth argument. Positional
 * arguments (scene title, two config files, output folder, expected output count, renderer type)
 * are ignored when "0" or "false", and the flags --non-interactive, --d5-image-only and --pid= are
 * read from anywhere. The run goes through fixed phases: find the renderer process, wait for the
 * scene to load, open the render queue and start the render, then watch until the output is
 * complete or the renderer closes. Vantage is followed through its window title and an image
 * count; D5 through polls of its UI tree, with branches by version threshold, and a count of
 * videos written since the render began. Local flags such as sceneLoadedSuccess and
 * manualRenderRequestedForD5 carry results from one phase to the next.
 */
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.Tools;
using FlaUI.UIA2;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace AutoVantage
{
    internal partial class Program {
        static void Main(string[] args)
        {
            // Console, crash-report and DPI setup run before any UI Automation or window call.
            ConfigureRedirectedConsoleOutput();
            Utf8CrashReport.Install();
            EnableDpiAwareness();

            // The window in front at start is kept so focus can be handed back to it after prompts
            // in D5 or Vantage are clicked; it is also passed to TryDismissD5UpdateDialog.
            IntPtr prevForegroundHwnd = GetForegroundWindow();
            if (prevForegroundHwnd == IntPtr.Zero)
            {
                Console.WriteLine("No foreground window.");
            }
            string customTitle = null;
            string configFile1 = null;
            string configFile2 = null;
            string outputRenderFolderPath = null;
            string expectedNumberOfImg = null;
            string typeOfRenderer = null;
            // Flags are found by exact match anywhere in args. The positional values below are
            // still read by index, whatever flags are present.
            bool interactiveRecovery = !args.Contains("--non-interactive");
            D5ImageOnly = args.Contains("--d5-image-only");
            if (D5ImageOnly) Console.WriteLine("D5 image-only mode: Render Queue controls are located and clicked by OpenCV only.");
            // Each positional argument is optional; "0" or "false" leaves it null, the same as
            // leaving it out.
            if (args.Length > 0)
            {
                if (args[0] != "0" && args[0] != "false")
                {
                    customTitle = args[0];
                    Console.WriteLine("Find title: " + customTitle);
                }
            }
            if (args.Length > 1)
            {
                if (args[1] != "0" && args[1] != "false")
                {
                    configFile1 = args[1];
                    Console.WriteLine("Load config 1: " + configFile1);
                }
            }
            if (args.Length > 2)
            {
                if (args[2] != "0" && args[2] != "false")
                {
                    configFile2 = args[2];
                    Console.WriteLine("Load config 2: " + configFile2);
                }
            }
            if (args.Length > 3)
            {
                if (args[3] != "0" && args[3] != "false")
                {
                    outputRenderFolderPath = args[3];
                    // The output folder is made absolute so later folder counts do not depend on
                    // the working directory.
                    try
                    {
                        // A path that cannot be normalized stops the run here, with the original
                        // error as the inner exception.
                        outputRenderFolderPath = Path.GetFullPath(outputRenderFolderPath);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error: can't normalize : " + outputRenderFolderPath, ex);
                    }
                    Console.WriteLine("Render folder path: " + outputRenderFolderPath);
                }
            }
            if (args.Length > 4)
            {
                if (args[4] != "0" && args[4] != "false")
                {
                    // The count stays a string. Vantage later parses it with int.Parse, which
                    // throws on bad text, and the D5 watch uses int.TryParse.
                    expectedNumberOfImg = args[4];
                    Console.WriteLine("Expected number of img: " + expectedNumberOfImg);
                }
            }
            if (args.Length > 5)
            {
                if (args[5] != "0" && args[5] != "false")
                {
                    typeOfRenderer = args[5];
                    Console.WriteLine("Type of renderer: " + typeOfRenderer);
                }
            }
            Process rendererProcess = null;
            int trackedVantageProcessId = 0;
            // --pid= is optional; without it trackedVantageProcessId stays 0.
            string pidArg = args.FirstOrDefault(a => a.StartsWith("--pid=", StringComparison.Ordinal));
            if (pidArg != null &&
                (!int.TryParse(pidArg.Substring(6), out trackedVantageProcessId) ||
                 trackedVantageProcessId <= 0))
                throw new ArgumentException("Invalid owned Vantage PID.");
            bool clickedContinueWithNewInstance = false;
            // rendererProcess and clickedContinueWithNewInstance are captured by the lambda, so
            // their values persist across retries and after the retry ends.
            Retry.WhileException(() =>
            {
                if (typeOfRenderer == "vantage")
                {
                    // The exit code output is discarded here; only whether a process was found
                    // matters in this phase.
                    rendererProcess = ResolveAssociatedVantageProcess(customTitle, trackedVantageProcessId, out _);

                    // version retrieval should not abort the whole flow
                    if (rendererProcess != null)
                    {
                        try
                        {
                            // Refresh drops cached process data, so HasExited and MainModule
                            // reflect the current state.
                            rendererProcess.Refresh();
                            if (rendererProcess.HasExited)
                            {
                                Console.WriteLine("Warning: renderer process exited before reading version.");
                            }
                            else
                            {
                                string exe = null;
                                try
                                {
                                    // Reading MainModule can throw for a process this program
                                    // cannot inspect. The path then stays null, and the "unable to
                                    // determine" warning is printed.
                                    exe = rendererProcess.MainModule?.FileName;
                                }
                                catch
                                {
                                    exe = null;
                                }

                                if (!string.IsNullOrEmpty(exe))
                                {
                                    try
                                    {
                                        var fvi = FileVersionInfo.GetVersionInfo(exe);
                                        // FileVersion is preferred, then ProductVersion, then the
                                        // literal "unknown".
                                        var version = fvi.FileVersion ?? fvi.ProductVersion ?? "unknown";
                                        Console.WriteLine("$$$ User Vantage version: " + version);
                                    }
                                    catch (Exception exVer)
                                    {
                                        Console.WriteLine("Warning: failed to read file version: " + exVer.Message);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Warning: unable to determine Vantage exe path to read version.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Warning: error while retrieving renderer info: " + ex.Message);
                        }
                    }

                    // handle "new instance" prompt once
                    if (!clickedContinueWithNewInstance && rendererProcess != null)
                    {
                        // The flag is set before Invoke, so even a failed Invoke keeps later
                        // retries from clicking the prompt a second time.
                        try
                        {
                            using (Application app = Application.Attach(rendererProcess.Id))
                            using (UIA2Automation automation = new UIA2Automation())
                            {
                                var window = app.GetMainWindow(automation);
                                // Both phrases must appear in the same Text element's Name.
                                bool hasWarningText = window.FindAllDescendants(cf => cf.ByControlType(ControlType.Text))
                                    .Any(t => t.Name.Contains("Application is already running") && t.Name.Contains("Continue with new instance?"));
                                if (hasWarningText)
                                {
                                    var warningYesBtn = window.FindFirstDescendant(cf =>
                                        cf.ByName("Yes").And(cf.ByControlType(ControlType.Button)));
                                    if (warningYesBtn != null)
                                    {
                                        // Vantage is brought to the front before its Yes button is
                                        // invoked.
                                        SetForegroundWindow(rendererProcess.MainWindowHandle);
                                        clickedContinueWithNewInstance = true;
                                        warningYesBtn.AsButton().Invoke();
                                        Console.WriteLine("Clicked 'Yes' in the window 'Warning : Application is already running... Continue with new instance?'.");
                                    }
                                }
                            }
                        }
                        catch (Exception exMain)
                        {
                            Console.WriteLine("Cannot automatically observe the new-instance prompt: " + exMain);
                        }
                    }
                }
                else if (typeOfRenderer == "d5")
                {
                    // The D5 lookup has no new-instance prompt handling; a null result just makes
                    // the retry run again.
                    rendererProcess = FindD5Process();
                }

                // If still not found, propagate a failure so the retry can continue
                if (rendererProcess == null)
                {
                    // Throwing makes Retry.WhileException try again. After 120 seconds a Vantage
                    // search throws a timeout rather than going on with no process; D5's window
                    // wait below finds D5 again and reports it as not running.
                    throw new Exception("Try to find rendererProcess again");
                }
            }, TimeSpan.FromSeconds(120), null, typeOfRenderer == "vantage");

            // rendererVersion stays null for Vantage and for D5 when no config folder is found.
            // The D5 version checks below treat null and empty as older than 2.11.
            string rendererVersion = null;
            string currentUsingD5ConfigFolderPath = null;
            bool sceneLoadedSuccess = false;
            // Set when D5 automation gives up and the user is asked to render by hand. Later
            // phases then skip D5 UI automation and only watch D5's exit and its output count.
            bool manualRenderRequestedForD5 = false;
            if (typeOfRenderer == "vantage")
            {
                // With no custom title, the title counts as matched and the wait loop is skipped.
                string currentTitle = SafeGetProcessMainWindowTitle(rendererProcess);
                bool has_found_match_title = string.IsNullOrEmpty(customTitle) || currentTitle.Contains(customTitle);
                // Each pass runs one retry round of up to 1200 s, followed in interactive mode by
                // a dialog. It repeats until a title match sets sceneLoadedSuccess.
                while (!has_found_match_title)
                {
                    Console.WriteLine("Waiting for title to change. Current title: " + currentTitle);
                    bool vantageClosedBeforeSceneLoadComplete = false;
                    // The lambda returns normally when the title matches or when Vantage has
                    // closed. Throwing "Title hasn't changed yet" makes it poll again, and a
                    // timeout ends the round with sceneLoadedSuccess still false.
                    Retry.WhileException(() =>
                    {
                        int vantageClosedExitCode;
                        // Vantage is looked up again on every poll, so a closed Vantage is noticed
                        // within one poll instead of at the end of the round.
                        rendererProcess = ResolveAssociatedVantageProcess(customTitle, trackedVantageProcessId, out vantageClosedExitCode);
                        if (rendererProcess == null)
                        {
                            Console.WriteLine(BuildAssociatedVantageClosedMessage("waiting for scene load", customTitle, trackedVantageProcessId, vantageClosedExitCode));
                            vantageClosedBeforeSceneLoadComplete = true;
                            return;
                        }
                        try
                        {
                            using (Application app = Application.Attach(rendererProcess.Id))
                            using (UIA2Automation automation = new UIA2Automation())
                            {
                                // Only a LavinaMessageBox that is a direct child of the main
                                // window is handled.
                                var window = app.GetMainWindow(automation).FindFirstChild(cf => cf.ByClassName("LavinaMessageBox")).AsWindow();
                                if (window != null)
                                {
                                    Console.WriteLine("Found LavinaMessageBox window. Name: " + window.Name + ". Auto click primary button");
                                    // The box is dismissed through the button whose automation id
                                    // is qt_msgbox_buttonbox.primaryButton; any failure is only
                                    // logged and polling goes on.
                                    window.FindFirstDescendant(cf => cf.ByAutomationId("qt_msgbox_buttonbox.primaryButton")).AsButton().Invoke();
                                }
                            }
                        }
                        catch (Exception exMain)
                        {
                            Console.WriteLine("Cannot automatically handle the Vantage loading prompt: " + exMain);
                        }

                        currentTitle = SafeGetProcessMainWindowTitle(rendererProcess);
                        // customTitle is never empty here, because an empty title skips the loop,
                        // so this throws only while the title still lacks the expected text.
                        if (string.IsNullOrEmpty(customTitle) || !currentTitle.Contains(customTitle))
                        {
                            throw new Exception("Title hasn't changed yet");
                        }
                        else
                        {
                            Console.WriteLine("Title changed - mean scene loaded");
                            // The PID of the process whose title matched is kept for every later
                            // lookup of this Vantage.
                            trackedVantageProcessId = rendererProcess.Id;
                            Console.WriteLine("Tracking associated Vantage PID: " + trackedVantageProcessId);
                            sceneLoadedSuccess = true;
                        }
                    }, TimeSpan.FromSeconds(1200));
                    // A close during the wait ends the run. Zero is passed as the exit code
                    // because the real one was only logged inside the lambda.
                    if (vantageClosedBeforeSceneLoadComplete)
                    {
                        throw new Exception(BuildAssociatedVantageClosedMessage("waiting for scene load", customTitle, trackedVantageProcessId, 0));
                    }
                    if (!sceneLoadedSuccess)
                    {
                        // Without interactive recovery an unconfirmed load is fatal. Otherwise the
                        // user is asked to finish loading, and the outer loop polls again after
                        // OK.
                        if (!interactiveRecovery)
                        {
                            throw new InvalidOperationException("Vantage scene loading was not confirmed in non-interactive mode.");
                        }
                        ShowInfoDialog(
                            "Vantage scene loading needs attention",
                            "In the already opened Vantage window, finish loading the scene and resolve any open dialogs." +
                            "\n\nExpected scene: " + customTitle +
                            "\n\nKeep the generated scene's render/output settings." +
                            " Click OK to check loading again." +
                            " Close Vantage if you need VelriRia to retry this attempt.");
                    }
                    has_found_match_title = sceneLoadedSuccess;
                }
                // Reached both after the loop and when the title matched on its first read, so
                // every successful path records the PID and the success flag.
                trackedVantageProcessId = rendererProcess.Id;
                Console.WriteLine("Tracking associated Vantage PID: " + trackedVantageProcessId);
                sceneLoadedSuccess = true;
            }
            else if(typeOfRenderer == "d5")
            {
                // D5 scene loading has no reliable "done" signal; the overall
                // wait has a hard ceiling to stop rendering from hanging forever.
                var d5SceneLoadTimeout = TimeSpan.FromHours(6);
                // The newest folder under %AppData%\D5Config is taken as the config in use. Its
                // path is kept for the usr.ini layout restore after rendering.
                string latestD5ConfigFolder = getNewestFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\D5Config\");
                if (latestD5ConfigFolder != null)
                {
                    currentUsingD5ConfigFolderPath = latestD5ConfigFolder;
                    IniReader defaultConfigIni = new IniReader(latestD5ConfigFolder + @"\defaultConf.ini");
                    // An empty or missing version value sends the load check below to its pre-2.11
                    // branch, since that branch is used whenever rendererVersion is null or empty.
                    rendererVersion = defaultConfigIni.ReadValue("__Version", "current", "");
                    Console.WriteLine("$$$ User D5 version: " + rendererVersion);
                }
                else
                {
                    Console.WriteLine("Warning: Not found the D5Config folder. So don't know the D5 current version.");
                }

                // Only used to report how long D5 took to show its window.
                var d5StartupReadyStopwatch = Stopwatch.StartNew();
                DateTime? d5MissingSince = null;

                bool d5Closed = false;
                // Polls once a second for up to D5StartupTimeout. A found process resets the
                // missing clock and ends the wait once it has a main window. A missing process
                // ends it early only after being absent for D5ClosedGrace.
                bool d5WindowShown = Retry.WhileFalse(() =>
                {
                    // The process is looked up again each second, because D5 can restart or change
                    // PID while starting.
                    Process candidate = FindD5Process();
                    if (candidate == null)
                    {
                        // The missing clock starts at the first poll that finds no process and is
                        // kept until D5 is seen again.
                        d5MissingSince = d5MissingSince ?? DateTime.Now;
                        d5Closed = (DateTime.Now - d5MissingSince.Value) >= D5ClosedGrace;
                        return d5Closed;
                    }
                    d5MissingSince = null;
                    return HasMainWindow(candidate);
                }, D5StartupTimeout, TimeSpan.FromSeconds(1)).Result;
                // d5Closed is checked first because a true retry result can mean either "window
                // shown" or "D5 gone".
                if (d5Closed) throw new Exception("D5 is not running: it closed or did not start.");
                if (!d5WindowShown) throw new Exception($"D5 showed no window within {D5StartupTimeout.TotalMinutes} minutes.");
                Console.WriteLine($"D5 window shown after {d5StartupReadyStopwatch.Elapsed.TotalSeconds:F0}s.");

                bool btnOpenClicked = false;
                // Reset after every interruption (update dialog closed, no window yet, backup
                // prompt closed). The elapsed time passed to ShouldFallbackToManualD5 therefore
                // counts from the last interruption.
                DateTime d5SceneWaitStartedAt = DateTime.Now;
                // "Looks ready" only counts once a loading marker was seen
                // (fast/cold scenes); otherwise a scene whose loading UI is
                // hidden might never have been waited on at all.
                bool sawD5LoadingIndicator = false;
                // Shared by the 3.1 web-state path and the 3.0 viewport path. Any loading or
                // not-ready result sets it back to zero.
                int d5ReadySceneUiConsecutiveChecks = 0;
                // Kept across polls, so the "second child disappeared" branch (D5 < 2.11) sees a
                // second child that an earlier poll found.
                bool hasSecondChild = false;
                // When the current run of 3.x NotReady results began; it is cleared as soon as any
                // other state is seen.
                DateTime? d5WebNotReadySince = null;
                // Becomes true once the 3.1 web UI has been recognized and stays true for the rest
                // of the wait. After that, unrecognized polls are tolerated for a while instead of
                // falling back at once.
                bool d5WebUiRecognized = false;
                // The stall clock. It moves only when the loading text changes, not merely when
                // loading is seen.
                DateTime d5LoadProgressAt = DateTime.Now;
                string d5LastLoadingText = null;
                // Ignores empty and repeated text. Example: "Loading 10%..." seen twice resets the
                // clock once, and the later "Loading 20%..." resets it again.
                Action<string> noteD5LoadingText = text =>
                {
                    if (!string.IsNullOrEmpty(text) && text != d5LastLoadingText)
                    {
                        d5LastLoadingText = text;
                        d5LoadProgressAt = DateTime.Now;
                    }
                };
                // Polls every 5 s up to d5SceneLoadTimeout. With ignoreException set, exceptions
                // thrown inside, such as "process not found yet" or a missing Open button, just
                // lead to another poll; with throwOnTimeout off, a timeout falls through quietly.
                // Returning true ends the wait.
                Retry.WhileFalse(() =>
                {
                    // Once a fallback has asked for a manual render, any remaining poll ends the
                    // wait at once.
                    if (manualRenderRequestedForD5)
                    {
                        Console.WriteLine("D5 scene wait: manual render was already requested, skip further auto scene-load checks.");
                        return true;
                    }
                    // Fail fast when loading produces no progress at all.
                    if (DateTime.Now - d5LoadProgressAt >= D5SceneLoadStallTimeout)
                    {
                        // A stall ends the wait without setting sceneLoadedSuccess or the manual
                        // flag, so the render phase still runs afterwards.
                        Console.WriteLine($"D5 scene loading showed no progress for {D5SceneLoadStallTimeout.TotalMinutes} minutes (last: {d5LastLoadingText ?? "no loading text"}); stop waiting for it.");
                        return true;
                    }

                    // A short-lived automation object is used only for the update-dialog check and
                    // is disposed before D5 itself is attached.
                    using (var sceneAutomation = new UIA2Automation())
                    {
                        // A closed update dialog restarts the wait clock. One that stays open may
                        // switch to a manual render once the fallback rule allows it.
                        var d5UpdateState = TryDismissD5UpdateDialog(sceneAutomation, prevForegroundHwnd);
                        if (d5UpdateState == D5UpdateDialogState.Closed)
                        {
                            d5SceneWaitStartedAt = DateTime.Now;
                            return false; // the popup blocked the main window
                        }
                        if (d5UpdateState == D5UpdateDialogState.StillOpen)
                        {
                            if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "D5 update dialog"))
                            {
                                manualRenderRequestedForD5 = true;
                                return true;
                            }
                            return false;
                        }
                    }
                    // As in the startup wait, an absent process throws, and the retry swallows
                    // that, until it has been missing for D5ClosedGrace.
                    rendererProcess = FindD5Process();
                    if (rendererProcess == null)
                    {
                        d5MissingSince = d5MissingSince ?? DateTime.Now;
                        if ((DateTime.Now - d5MissingSince.Value) >= D5ClosedGrace)
                        {
                            d5Closed = true;
                            return true;
                        }
                        // This throw is only a retry signal; ignoreException turns it into another
                        // poll.
                        throw new Exception("D5 renderer process not found yet");
                    }
                    d5MissingSince = null;

                    // Until D5 has a main window, the wait clock keeps restarting, so time spent
                    // starting up does not count toward the fallback.
                    if (!HasMainWindow(rendererProcess))
                    {
                        Console.WriteLine("D5 shows no window yet; waiting.");
                        d5SceneWaitStartedAt = DateTime.Now;
                        return false;
                    }
                    if (IsIconic(rendererProcess.MainWindowHandle))
                    {
                        Console.WriteLine("D5 is minimized; showing it again so its loading can be followed.");
                        // A minimized main window is shown again so that its UI tree can be read.
                        ShowWindowAsync(rendererProcess.MainWindowHandle, 4);
                    }

                    using (Application app = Application.Attach(rendererProcess.Id))
                    using (UIA2Automation automation = new UIA2Automation())
                    {
                        app.GetMainWindow(automation);
                        // Check for error fusion message box
                        foreach (var mainChild in automation.GetDesktop().FindAllChildren(cf => cf.ByControlType(ControlType.Window)))
                        {
                            if (mainChild.ClassName == "FusionMessageBox")
                            {
                                Console.WriteLine("Found FusionMessageBox window among all windows: " + mainChild.Name);

                                // The backup prompt gets Ignore; any other FusionMessageBox is
                                // expected to have an Open button.
                                var btnIgnoreBackup = FindD5BackupPromptIgnoreButton(mainChild);
                                if (btnIgnoreBackup != null)
                                {
                                    bool backupPromptClosed = false;
                                    try
                                    {
                                        btnIgnoreBackup.AsButton().Invoke();
                                        // After Ignore, waits up to 5 s, polling every 300 ms,
                                        // until no FusionMessageBox is left on the desktop.
                                        // Exceptions during the poll count as not closed yet.
                                        backupPromptClosed = Retry.WhileFalse(
                                            () => automation.GetDesktop().FindAllChildren(cf => cf.ByClassName("FusionMessageBox")).Length == 0,
                                            TimeSpan.FromSeconds(5),
                                            TimeSpan.FromMilliseconds(300),
                                            false,
                                            true).Result;
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Could not click Ignore on the D5 auto-saved backup prompt: " + ex.Message);
                                    }
                                    // A closed prompt restarts the wait clock, gives D5 2 s, and
                                    // hands focus back to the window that was in front at start.
                                    if (backupPromptClosed)
                                    {
                                        Console.WriteLine("Clicked Ignore on the D5 auto-saved backup prompt (open the requested file, not the backup).");
                                        d5SceneWaitStartedAt = DateTime.Now;
                                        System.Threading.Thread.Sleep(2000);
                                        SetForegroundWindow(prevForegroundHwnd);
                                    }
                                    else
                                    {
                                        Console.WriteLine("D5 auto-saved backup prompt is still open; will retry.");
                                    }
                                }
                                else
                                {
                                    // Any other message box is handled by invoking a button named
                                    // Open.
                                    var btnOpenNavDrive = mainChild.FindFirstDescendant(
                                        cf => cf.ByName("Open").And(cf.ByControlType(ControlType.Button))
                                    );
                                    if (btnOpenNavDrive != null)
                                    {
                                        btnOpenNavDrive.AsButton().Invoke();
                                        btnOpenClicked = true;
                                        Console.WriteLine("Clicked open btn of FusionMessageBox");
                                        System.Threading.Thread.Sleep(2000);
                                        SetForegroundWindow(prevForegroundHwnd);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Open btn not found!");
                                        // Thrown inside the retried lambda, so the wait just polls
                                        // again and looks for the box next time.
                                        throw new Exception("Open btn of FusionMessageBox not found");
                                    }
                                }
                            }
                        }
                    }

                    Console.WriteLine("========== Waiting until D5 scene loaded ==========");
                    // Declared per poll and disposed in the finally block below, so each poll
                    // attaches again from scratch.
                    Application rendererApplication = null;
                    UIA2Automation rendererAutomation = null;
                    AutomationElement rendererNavigationHome = null;
                    try
                    {
                        // From 2.11 up, the navigation-tree checks are used, plus web-state
                        // polling from 3.1. A null or empty version always takes the older branch.
                        if (!string.IsNullOrEmpty(rendererVersion) && CompareVersions(rendererVersion, "2.11") >= 0)
                        {
                            Console.WriteLine("Waiting for scene loaded (D5 >= 2.11)");
                            rendererAutomation?.Dispose();
                            rendererApplication?.Dispose();
                            rendererAutomation = null;
                            rendererProcess = FindD5Process();
                            if (rendererProcess == null)
                            {
                                return false;
                            }

                            Console.WriteLine($"  [load-check] Attaching to D5 PID={rendererProcess.Id}");
                            try
                            {
                                rendererApplication = Application.Attach(rendererProcess.Id);
                                rendererAutomation = new UIA2Automation();
                                var rendererWindow = rendererApplication.GetMainWindow(rendererAutomation);
                                // From 3.1 up, the web scene state is polled every 250 ms in an
                                // inner loop. Each round is limited to D5WebScenePollRound, after
                                // which the outer retry takes over.
                                if (CompareVersions(rendererVersion, "3.1") >= 0)
                                {
                                    // Deadline for this round only; the recognition flag and
                                    // counters outside the loop carry over to the next round.
                                    var rendererV3LoadTimeout = DateTime.Now + D5WebScenePollRound;
                                    string lastV3Detail = null;
                                    int v3NotReadyPolls = 0;
                                    while (true)
                                    {
                                    // customTitle is the expected title; a null or blank title
                                    // passes the title part of the check.
                                    var sceneState = GetD5WebSceneState(rendererWindow, customTitle, out var v3Detail);
                                    // Unrecognized: before the web UI has ever been recognized,
                                    // the loop breaks to the navigation-tree checks below.
                                    if (sceneState == D5WebSceneState.NotRecognized)
                                    {
                                        if (v3Detail != null && v3Detail != lastV3Detail)
                                        {
                                            Console.WriteLine($"  [load-check 3.x] {v3Detail}");
                                            lastV3Detail = v3Detail;
                                        }
                                        // After recognition, up to 40 unrecognized polls in a row
                                        // (about ten seconds at 250 ms) are tolerated before
                                        // breaking. v3NotReadyPolls starts at zero in every outer
                                        // poll.
                                        if (!d5WebUiRecognized || ++v3NotReadyPolls > 40)
                                        {
                                            break; // scene UI is absent or navigation changed
                                        }
                                        // The round can end during the tolerated unrecognized
                                        // polls as well.
                                        if (DateTime.Now >= rendererV3LoadTimeout)
                                        {
                                            return false;
                                        }
                                        System.Threading.Thread.Sleep(250);
                                        continue;
                                    }

                                    // Any recognized state marks the web UI as seen and resets the
                                    // unrecognized-poll count.
                                    d5WebUiRecognized = true;
                                    v3NotReadyPolls = 0;
                                    // The NotReady start time survives only an unbroken run of
                                    // NotReady results.
                                    if (sceneState != D5WebSceneState.NotReady) d5WebNotReadySince = null;
                                    // Loading resets the ready counter, records the first
                                    // indicator, and feeds the stall clock with the overlay's
                                    // text.
                                    if (sceneState == D5WebSceneState.Loading)
                                    {
                                        d5ReadySceneUiConsecutiveChecks = 0;
                                        if (!sawD5LoadingIndicator)
                                        {
                                            sawD5LoadingIndicator = true;
                                            Console.WriteLine($"  [load-check 3.x] First loading indicator detected after {(DateTime.Now - d5SceneWaitStartedAt).TotalSeconds:F0}s: {v3Detail}");
                                        }
                                        // Only a change in the loading text moves the stall clock.
                                        noteD5LoadingText(v3Detail);
                                        if (v3Detail != lastV3Detail)
                                        {
                                            Console.WriteLine($"  Still loading: {v3Detail}");
                                            lastV3Detail = v3Detail;
                                        }
                                    }
                                    else
                                    {
                                        // With no overlay shown, any assets update dialog is
                                        // dismissed first, using the shallow two-level search.
                                        DismissD5AssetsUpdateDialog(rendererWindow, rendererProcess.MainWindowHandle, false);
                                        if (sceneState == D5WebSceneState.NotReady)
                                        {
                                            d5ReadySceneUiConsecutiveChecks = 0;
                                            // The fallback below is timed from when NotReady
                                            // began, not from the scene wait's start, and is
                                            // passed false for the loading-seen flag.
                                            d5WebNotReadySince = d5WebNotReadySince ?? DateTime.Now;
                                            if (v3Detail != lastV3Detail)
                                            {
                                                Console.WriteLine($"  [load-check 3.x] Scene UI not ready: {v3Detail}");
                                                lastV3Detail = v3Detail;
                                            }
                                            // The decision itself belongs to
                                            // ShouldFallbackToManualD5. A true result turns the
                                            // rest of the run into a manual D5 render.
                                            if (ShouldFallbackToManualD5(false, d5WebNotReadySince.Value, rendererVersion, "D5 3.x scene toolbar"))
                                            {
                                                manualRenderRequestedForD5 = true;
                                                return true;
                                            }
                                        }
                                        else if (!sawD5LoadingIndicator &&
                                                 DateTime.Now - d5SceneWaitStartedAt < D5ReadyWithoutLoadingMinWait)
                                        {
                                            // Ready, but no loading indicator has been seen and
                                            // D5ReadyWithoutLoadingMinWait has not passed since
                                            // the wait began. Once that time has passed, Ready
                                            // counts even if no loading was ever seen.
                                            d5ReadySceneUiConsecutiveChecks = 0;
                                            if (lastV3Detail != "looks ready")
                                            {
                                                Console.WriteLine($"  [load-check 3.x] Scene looks ready but no loading was seen yet; waiting: {v3Detail}");
                                                lastV3Detail = "looks ready";
                                            }
                                        }
                                        else
                                        {
                                            // Two Ready results in a row are needed. Example:
                                            // Ready, Ready succeeds; Ready, Loading, Ready leaves
                                            // the counter at 1.
                                            Console.WriteLine($"  [load-check 3.x] Scene ready: {v3Detail} ({++d5ReadySceneUiConsecutiveChecks}/2 checks).");
                                            if (d5ReadySceneUiConsecutiveChecks >= 2)
                                            {
                                                Console.WriteLine("Scene loaded! (D5 3.x toolbar shown, no loading overlay)");
                                                sceneLoadedSuccess = true;
                                                return true;
                                            }
                                        }
                                    }

                                    // At the round deadline the poll returns false. The outer
                                    // retry runs again after 5 s and keeps the recognition flag
                                    // and the ready counter.
                                    if (DateTime.Now >= rendererV3LoadTimeout)
                                    {
                                        return false;
                                    }
                                    System.Threading.Thread.Sleep(250);
                                    }
                                }
                                // Reached directly for versions 2.11 to below 3.1, and for 3.1 and
                                // up after the inner loop breaks on an unrecognized UI.
                                rendererNavigationHome = getNavHomeD5(rendererWindow, rendererVersion);
                                Console.WriteLine("  [load-check >2.11] Found navigation home.");
                            }
                            catch (Exception ex)
                            {
                                // A failure while attaching or finding the navigation root ends
                                // this poll; the next poll attaches again.
                                Console.WriteLine("  [load-check] Init error: " + ex.Message);
                                rendererNavigationHome = null;
                                return false;
                            }
                            try
                            {
                                Console.WriteLine("  check p1");
                                // The root is expected to have child p1 (its second child), which
                                // itself has child p2 (p1's second child).
                                var secondChild = rendererNavigationHome.FindAllChildren().ElementAtOrDefault(1);
                                if (secondChild == null || secondChild.FindAllChildren().ElementAtOrDefault(1) == null)
                                {
                                    var rendererMainWindow = rendererApplication.GetMainWindow(rendererAutomation);
                                    // If that p1/p2 chain is incomplete, a different root from
                                    // FindD5SceneNavigationHome is tried instead.
                                    var sceneModelNavigationHome = FindD5SceneNavigationHome(rendererMainWindow);
                                    if (sceneModelNavigationHome != null)
                                    {
                                        rendererNavigationHome = sceneModelNavigationHome;
                                        secondChild = rendererNavigationHome.FindAllChildren().ElementAtOrDefault(1);
                                        Console.WriteLine(
                                            "  [load-check] Switched to a navigation root with the complete p1/p2 subtree: " +
                                            DescribeAutomationElement(rendererNavigationHome));
                                    }
                                }
                                // For 3.0 and up, when the p1/p2 chain is still incomplete, the
                                // viewport check can confirm a load. Its counter steps once per 5
                                // s poll.
                                if (secondChild == null || secondChild.FindAllChildren().ElementAtOrDefault(1) == null)
                                {
                                    // Require the ready scene UI on two consecutive checks.
                                    if (CompareVersions(rendererVersion, "3.0") >= 0 &&
                                        HasD5ReadySceneUi(rendererApplication.GetMainWindow(rendererAutomation), customTitle))
                                    {
                                        Console.WriteLine($"  [load-check] Scene title and ready viewport UI visible without loading dots ({++d5ReadySceneUiConsecutiveChecks}/2 checks).");
                                        if (d5ReadySceneUiConsecutiveChecks >= 2)
                                        {
                                            Console.WriteLine("Scene loaded! (D5 3.x ready viewport UI confirmed twice)");
                                            sceneLoadedSuccess = true;
                                            return true;
                                        }
                                        return false;
                                    }
                                    // Any poll where the viewport check did not pass clears the
                                    // counter, so the two confirmations must be consecutive.
                                    d5ReadySceneUiConsecutiveChecks = 0;
                                }
                                // Without p1, the poll either switches to a manual render or waits
                                // for the next poll.
                                if (secondChild == null)
                                {
                                    Console.WriteLine($"  [load-check] Navigation root has {rendererNavigationHome.FindAllChildren().Length} direct child(ren); no candidate with a complete p1/p2 subtree found. Root: {DescribeAutomationElement(rendererNavigationHome)}");

                                    if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "navigation subtree p1"))
                                    {
                                        manualRenderRequestedForD5 = true;
                                        return true;
                                    }

                                    Console.WriteLine("  [load-check] Waiting for navigation subtree p1 to appear");
                                    return false; // Scene is not load yet
                                }
                                Console.WriteLine("  check p2");
                                // p2 is the second child of p1.
                                var thirdChild = secondChild.FindAllChildren().ElementAtOrDefault(1);
                                if (thirdChild == null)
                                {
                                    if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "navigation subtree p2"))
                                    {
                                        manualRenderRequestedForD5 = true;
                                        return true;
                                    }

                                    Console.WriteLine("  [load-check] Waiting for navigation subtree p2 to appear");
                                    return false; // Scene is not load yet
                                }
                                Console.WriteLine("  check text");
                                // The text is read two levels below p2: the first child of p2's
                                // first child.
                                var titleText = thirdChild.FindFirstChild()?.FindFirstChild()?.Name;
                                Console.WriteLine("  [load-check] text=" + (titleText ?? "(null)"));
                                // With no title text, the whole navigation root is searched for a
                                // loading indicator. If none is found, the poll falls through to
                                // the completion checks below.
                                if (string.IsNullOrEmpty(titleText))
                                {
                                    Console.WriteLine("  text is empty, fallback to search any ...");
                                    string anyChildText = null;
                                    // A found indicator marks loading as seen the first time and
                                    // feeds the stall clock with its text.
                                    if (FindD5LoadingIndicatorInAnyChild(rendererNavigationHome, out anyChildText))
                                    {
                                        if (!sawD5LoadingIndicator)
                                        {
                                            sawD5LoadingIndicator = true;
                                            Console.WriteLine($"  [load-check] First loading indicator detected after {(DateTime.Now - d5SceneWaitStartedAt).TotalSeconds:F0}s: {anyChildText}");
                                        }
                                        noteD5LoadingText(anyChildText);
                                        Console.WriteLine("  Still loading (fallback): " + anyChildText);
                                        return false;
                                    }
                                }
                                else if (titleText.Contains("...") || titleText.Contains("…"))
                                {
                                    // A title containing "..." or the single ellipsis character
                                    // counts as a loading indicator.
                                    if (!sawD5LoadingIndicator)
                                    {
                                        sawD5LoadingIndicator = true;
                                        Console.WriteLine($"  [load-check] First loading indicator detected after {(DateTime.Now - d5SceneWaitStartedAt).TotalSeconds:F0}s: {titleText}");
                                    }
                                    noteD5LoadingText(titleText);
                                    Console.WriteLine("  Still loading: " + titleText);
                                    return false;
                                }

                                // The fallback rule is checked before success is declared.
                                if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "scene load completion after loading indicator search"))
                                {
                                    manualRenderRequestedForD5 = true;
                                    return true;
                                }

                                // Success needs a loading indicator seen on some earlier or
                                // current poll. Example: "Villa..." on one poll and "Villa" on the
                                // next ends the wait; a plain title that never showed dots keeps
                                // polling until a fallback.
                                if (sawD5LoadingIndicator)
                                {
                                    Console.WriteLine("Scene loaded!");
                                    sceneLoadedSuccess = true;
                                    return true;
                                }
                                return false;
                            }
                            catch (Exception ex)
                            {
                                // Errors while walking the subtree clear the root and end this
                                // poll; the next poll starts over.
                                Console.WriteLine("  [load-check] ExceptionA: " + ex.Message);
                                rendererNavigationHome = null;
                                return false;
                            }
                        }
                        else
                        {
                            // The pre-2.11 branch, also used when the version is unknown.
                            Console.WriteLine("Waiting for scene loaded (D5 < 2.11, customTitle=" + (customTitle ?? "(null)") + ")");
                            rendererAutomation?.Dispose();
                            rendererApplication?.Dispose();
                            // Looked up fresh so a D5 that restarted is attached under its new
                            // PID.
                            rendererProcess = FindD5Process();
                            if (rendererProcess == null)
                            {
                                return false;
                            }

                            Console.WriteLine($"  [load-check <2.11] Attaching to D5 PID={rendererProcess.Id}");
                            try
                            {
                                // Attach and root lookup failures end the poll without counting
                                // toward a fallback.
                                rendererApplication = Application.Attach(rendererProcess.Id);
                                rendererAutomation = new UIA2Automation();
                                rendererNavigationHome = getNavHomeD5(rendererApplication.GetMainWindow(rendererAutomation), rendererVersion);
                                Console.WriteLine($"  [load-check <2.11] Found navigation home.");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("  [load-check <2.11] Init error: " + ex.Message);
                                rendererNavigationHome = null;
                                return false;
                            }
                            try
                            {
                                Console.WriteLine("  find first child");
                                // A root with no children means loading has not started; the
                                // fallback rule may still switch to a manual render.
                                var firstChild = rendererNavigationHome.FindFirstChild();
                                if (firstChild == null)
                                {
                                    if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "navigation home children"))
                                    {
                                        manualRenderRequestedForD5 = true;
                                        return true;
                                    }

                                    Console.WriteLine("  Navigation has no children - scene loading not started yet");
                                    return false;
                                }

                                Console.WriteLine("  find second child");
                                // The second child of the root's first child is the element whose
                                // presence and title are tracked.
                                var secondChild = firstChild.FindAllChildren().ElementAtOrDefault(1);
                                if (secondChild == null)
                                {
                                    // Once a second child has been seen on any earlier poll, its
                                    // disappearance counts as a finished load.
                                    if (hasSecondChild)
                                    {
                                        Console.WriteLine("Scene loaded! (secondChild disappeared - UI updated)");
                                        sceneLoadedSuccess = true;
                                        return true;
                                    }
                                    else
                                    {
                                        if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "second child in navigation home"))
                                        {
                                            manualRenderRequestedForD5 = true;
                                            return true;
                                        }

                                        Console.WriteLine("  First child element doesn't have a second child yet");
                                        return false;
                                    }
                                }
                                else
                                {
                                    hasSecondChild = true;
                                    Console.WriteLine("  check text");
                                    // Title text is the Name of the second child's first child.
                                    var titleText = secondChild.FindFirstChild()?.Name;
                                    Console.WriteLine("  [load-check <2.11] title text: " + (titleText ?? "(null)"));

                                    // If customTitle is provided, check if it matches
                                    if (!string.IsNullOrEmpty(customTitle))
                                    {
                                        // If title doesn't match or is empty, keep waiting
                                        if (string.IsNullOrEmpty(titleText) || !titleText.Contains(customTitle))
                                        {
                                            // in any child contain ... or …
                                            string anyChildText = null;
                                            Console.WriteLine("  title not match, Find ... in any child");
                                            // Only the first indicator is logged and marks loading
                                            // as seen. The text is passed to the stall clock below
                                            // either way, and null or empty text leaves the clock
                                            // unchanged.
                                            if (FindD5LoadingIndicatorInAnyChild(rendererNavigationHome, out anyChildText) && !sawD5LoadingIndicator)
                                            {
                                                sawD5LoadingIndicator = true;
                                                Console.WriteLine($"  [load-check <2.11] First loading indicator detected after {(DateTime.Now - d5SceneWaitStartedAt).TotalSeconds:F0}s: {anyChildText}");
                                            }
                                            // Called even when no indicator was found; unchanged
                                            // or empty text does not move the stall clock.
                                            noteD5LoadingText(anyChildText);

                                            if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "title to match customTitle"))
                                            {
                                                manualRenderRequestedForD5 = true;
                                                return true;
                                            }
                                            return false;
                                        }
                                        else
                                        {
                                            // A title containing customTitle (ordinal, with case)
                                            // ends the wait at once, without needing a loading
                                            // indicator first.
                                            Console.WriteLine("Scene loaded! Title matches customTitle.");
                                            sceneLoadedSuccess = true;
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // No customTitle - wait until no loading indicator is left
                                        Console.WriteLine("  No customTitle provided, check for loading indicators in any child");
                                        string anyChildText = null;
                                        // Without a custom title, the wait ends only after an
                                        // indicator was seen on an earlier poll and none is seen
                                        // now.
                                        if (FindD5LoadingIndicatorInAnyChild(rendererNavigationHome, out anyChildText))
                                        {
                                            if (!sawD5LoadingIndicator)
                                            {
                                                sawD5LoadingIndicator = true;
                                                Console.WriteLine($"  [load-check <2.11] First loading indicator detected after {(DateTime.Now - d5SceneWaitStartedAt).TotalSeconds:F0}s: {anyChildText}");
                                            }
                                            noteD5LoadingText(anyChildText);
                                            Console.WriteLine("  Still loading: " + anyChildText);
                                            return false;
                                        }

                                        // Checked before the success test, so a scene that never
                                        // showed loading can still switch to a manual render.
                                        if (ShouldFallbackToManualD5(sawD5LoadingIndicator, d5SceneWaitStartedAt, rendererVersion, "scene load completion without customTitle"))
                                        {
                                            manualRenderRequestedForD5 = true;
                                            return true;
                                        }

                                        // No loading indicators found, assume scene is loaded
                                        if (sawD5LoadingIndicator)
                                        {
                                            Console.WriteLine("Scene loaded! (no customTitle, no loading indicator)");
                                            sceneLoadedSuccess = true;
                                            return true;
                                        }
                                        return false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("  [load-check <2.11] ExceptionB: " + ex.Message);
                                rendererNavigationHome = null;
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged and rethrown; the retry's ignoreException setting turns this into
                        // another poll rather than ending the wait.
                        Console.WriteLine("Error when waiting scene loaded: " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        // Runs after every poll, including the early returns, so no attachment is
                        // kept between polls.
                        rendererAutomation?.Dispose();
                        rendererApplication?.Dispose();
                    }
                }, d5SceneLoadTimeout, TimeSpan.FromSeconds(5), false, true, "Scene loading timed out");
                // A D5 that closed during the load wait ends the run before any render step is
                // tried.
                if (d5Closed) throw new Exception("D5 closed while loading the scene.");
            }
            // Only logs. A wait that ended by stall or timeout prints neither line and still goes
            // on to the render phase.
            if (sceneLoadedSuccess)
            {
                Console.WriteLine("Scene load wait completed with a positive load detection.");
            }
            else if (manualRenderRequestedForD5)
            {
                Console.WriteLine("Scene load wait ended by manual render fallback.");
            }
            Console.WriteLine("\n\n=============================================");
            Console.WriteLine("==========  FIND AND CLICK RENDER  ==========");
            if (typeOfRenderer == "vantage")
            {
                int _vantageClosedExitCode;
                // Vantage is checked again before rendering, so a close after loading stops the
                // run with its exit code in the message.
                rendererProcess = ResolveAssociatedVantageProcess(customTitle, trackedVantageProcessId, out _vantageClosedExitCode);
                if (rendererProcess == null)
                {
                    throw new Exception(BuildAssociatedVantageClosedMessage("starting render", customTitle, trackedVantageProcessId, _vantageClosedExitCode));
                }
            }

            // In the manual D5 path no attachment is made; completion is judged only by D5 exiting
            // and the video count.
            bool skipD5UiAutomationForRender = typeOfRenderer == "d5" && manualRenderRequestedForD5;
            if (skipD5UiAutomationForRender)
            {
                Console.WriteLine("Manual D5 render path: skip UI attachment and verify completion from D5 exit and output count.");
            }
            Application attachedApp = null;
            UIA2Automation attachedAutomation = null;
            // Timer for the failure logs of the Vantage startup steps, starting before attachment.
            var vantageStartupTimer = Stopwatch.StartNew();
            try
            {
                // When attachment is skipped, both stay null and the using blocks below hold
                // nulls, which are not disposed.
                if (!skipD5UiAutomationForRender)
                {
                    attachedApp = Application.Attach(rendererProcess.Id);
                    attachedAutomation = new UIA2Automation();
                }
            }
            catch (Exception attachException)
            {
                attachedApp?.Dispose();
                attachedApp = null;
                // Attachment failure is fatal for D5 and when config files must be loaded. Vantage
                // without configs only logs it and goes on with a null app.
                if (typeOfRenderer != "vantage" || configFile1 != null || configFile2 != null)
                {
                    throw;
                }
                LogVantageAutomationFailure("UI attachment", trackedVantageProcessId, vantageStartupTimer, attachException);
            }
            // A using statement accepts null and simply skips Dispose for it.
            using (Application app = attachedApp)
            using (UIA2Automation automation = attachedAutomation)
            {
                if (typeOfRenderer == "vantage")
                {
                    Window window = null;
                    try
                    {
                        // window stays null when there is no app or the lookup fails; the startup
                        // action below then throws for it.
                        if (app != null)
                            window = app.GetMainWindow(automation);
                    }
                    catch (Exception mainWindowException)
                    {
                        // With config files to load, a missing main window is fatal, so loadConfig
                        // never runs on a null window.
                        if (configFile1 != null || configFile2 != null) throw;
                        LogVantageAutomationFailure("main window lookup", trackedVantageProcessId, vantageStartupTimer, mainWindowException);
                    }
                    // Config 1 is loaded before config 2.
                    if (configFile1 != null)
                    {
                        Console.WriteLine("Load config 1");
                        loadConfig(window, configFile1, rendererProcess);
                    }
                    if (configFile2 != null)
                    {
                        Console.WriteLine("Load config 2");
                        loadConfig(window, configFile2, rendererProcess);
                    }

                    // -1 means the baseline could not be read. It is passed to
                    // HasVantageRenderingStarted as is, and clamped to 0 for the output watch.
                    int renderImageBaseline = -1;
                    try
                    {
                        renderImageBaseline = CountImagesInFolder(outputRenderFolderPath);
                    }
                    catch (Exception exInitialCount)
                    {
                        Console.WriteLine("Cannot read Vantage image baseline yet: " + exInitialCount.Message);
                    }
                    // Updated before each step that can fail, so the failure log names the step
                    // where startup stopped.
                    string startupStage = "render queue lookup";
                    // The arguments are, in order: the startup attempt, a check that Vantage is
                    // still running, a check that rendering has begun, the manual fallback, and
                    // the error logger. The false result is handled below.
                    bool vantageStartupCompleted = VantageStartupRecovery.Run(
                        () =>
                        {
                            // A missing automation window fails the attempt instead of
                            // dereferencing null.
                            if (window == null)
                                throw new InvalidOperationException("Vantage automation window is unavailable.");
                            // If rendering has already begun, nothing is clicked.
                            if (HasVantageRenderingStarted(window, outputRenderFolderPath, renderImageBaseline))
                                return;

                            // A Start button that is already visible means the queue is open, so
                            // it is invoked directly, provided it is enabled.
                            var alreadyOpenStartBtn = FindStartBtn(window, false);
                            if (alreadyOpenStartBtn != null)
                            {
                                startupStage = "Start invocation in the already open queue";
                                if (!alreadyOpenStartBtn.IsEnabled)
                                    throw new InvalidOperationException("Vantage Start is not enabled yet.");
                                alreadyOpenStartBtn.AsButton().Invoke();
                            }
                            else
                            {
                                Console.WriteLine("Begin find and click render btn");
                                AutomationElement renderQueueBtn = null;
                                bool vantageClosedBeforeRenderQueueOpened = false;
                                // For up to 180 s, Vantage is looked up and "High Quality Render"
                                // is searched by Name. With no throw on timeout, a timeout leaves
                                // the button null and leads to the Ctrl+R path.
                                Retry.WhileException(() =>
                                {
                                    int vantageClosedExitCode;
                                    // Each poll adopts the resolved process and its PID as the
                                    // tracked Vantage.
                                    var activeVantageProcess = ResolveAssociatedVantageProcess(customTitle, trackedVantageProcessId, out vantageClosedExitCode);
                                    if (activeVantageProcess == null)
                                    {
                                        Console.WriteLine(BuildAssociatedVantageClosedMessage("finding render queue button", customTitle, trackedVantageProcessId, vantageClosedExitCode));
                                        vantageClosedBeforeRenderQueueOpened = true;
                                        return;
                                    }
                                    rendererProcess = activeVantageProcess;
                                    trackedVantageProcessId = rendererProcess.Id;

                                    Console.WriteLine("Find render queue btn");
                                    // The button is found by its Name text.
                                    renderQueueBtn = window.FindFirstDescendant(cf => cf.ByName("High Quality Render"));
                                    if (renderQueueBtn == null)
                                    {
                                        throw new Exception("try again");
                                    }
                                },
                                TimeSpan.FromSeconds(180),
                                null,
                                false);
                                // A close during the search ends the attempt with the
                                // closed-Vantage message.
                                if (vantageClosedBeforeRenderQueueOpened)
                                {
                                    throw new Exception(BuildAssociatedVantageClosedMessage("finding render queue button", customTitle, trackedVantageProcessId, 0));
                                }
                                AutomationElement startBtn = null;
                                if (renderQueueBtn != null)
                                {
                                    Console.WriteLine("Click render btn");
                                    startupStage = "render queue invocation";
                                    // If Invoke fails, the main window is read again. If rendering
                                    // has begun anyway, the attempt ends; otherwise it goes on to
                                    // wait for Start.
                                    try
                                    {
                                        renderQueueBtn.AsButton().Invoke();
                                    }
                                    catch (Exception queueInvokeException)
                                    {
                                        LogVantageAutomationFailure(startupStage, trackedVantageProcessId, vantageStartupTimer, queueInvokeException);
                                        // Re-reading the window after a failure keeps the later
                                        // lookups on the current element tree.
                                        window = app.GetMainWindow(automation);
                                        if (HasVantageRenderingStarted(window, outputRenderFolderPath, renderImageBaseline))
                                            return;
                                    }
                                    // The Start button is looked for only after the queue button
                                    // was invoked; a null result leads to the Ctrl+R path.
                                    startBtn = WaitForVantageStartBtn(window);
                                }

                                // Second route: the render queue is opened with Ctrl+R and the
                                // Start button is looked for again.
                                if (startBtn == null)
                                {
                                    Console.WriteLine("Render btn not found, solution 2: Ctrl+R to open render dialog");
                                    startupStage = "Ctrl+R render queue recovery";
                                    bool vantageClosedDuringCtrlR;
                                    startBtn = OpenRenderQueueByCtrlRAndGetStartBtn(window, rendererProcess, customTitle, trackedVantageProcessId, out vantageClosedDuringCtrlR);
                                    if (vantageClosedDuringCtrlR)
                                    {
                                        throw new Exception(BuildAssociatedVantageClosedMessage("opening render queue by Ctrl+R", customTitle, trackedVantageProcessId, 0));
                                    }
                                }
                                // With no Start button, Vantage's state decides the error: closed
                                // gives the closed message with its exit code, otherwise a
                                // not-found error.
                                if (startBtn == null)
                                {
                                    int _vantageClosedExitCode;
                                    // The exit code reported here comes from this fresh lookup.
                                    if (ResolveAssociatedVantageProcess(customTitle, trackedVantageProcessId, out _vantageClosedExitCode) == null)
                                    {
                                        throw new Exception(BuildAssociatedVantageClosedMessage("finding Start button", customTitle, trackedVantageProcessId, _vantageClosedExitCode));
                                    }
                                    throw new InvalidOperationException("Vantage Start button was not found after automatic queue recovery.");
                                }
                                startupStage = "Start invocation";
                                // A disabled Start fails the attempt instead of invoking it.
                                if (!startBtn.IsEnabled)
                                    throw new InvalidOperationException("Vantage Start is not enabled yet.");
                                startBtn.AsButton().Invoke();
                                // Focus goes back to the window that was in front at start.
                                SetForegroundWindow(prevForegroundHwnd);
                            }
                        },
                        () => IsProcessStillRunning(rendererProcess),
                        () => HasVantageRenderingStarted(window, outputRenderFolderPath, renderImageBaseline),
                        () =>
                        {
                            if (!interactiveRecovery)
                                throw new InvalidOperationException("Vantage automatic startup failed in non-interactive mode.");
                            ShowDialogStartRenderManuallyVantage();
                        },
                        ex => LogVantageAutomationFailure(startupStage, trackedVantageProcessId, vantageStartupTimer, ex));
                    // A false result from the startup recovery is reported as Vantage having
                    // closed.
                    if (!vantageStartupCompleted)
                    {
                        throw new Exception(BuildAssociatedVantageClosedMessage("recovering render startup", customTitle, trackedVantageProcessId, 0));
                    }

                    bool vantageWasCloseBeforeRenderComplete = false;
                    // A one-second pause after startup before the output watch begins.
                    System.Threading.Thread.Sleep(1000);

                    int imageInFolder = 0;
                    {
                    // int.Parse throws for a missing or non-numeric count, so Vantage needs a
                    // valid positive expected count here.
                    int numberOfImg = int.Parse(expectedNumberOfImg);
                        if (numberOfImg <= 0)
                            throw new ArgumentException("Expected Vantage image count must be positive.");
                    // The last time the image count grew; the 300 s wait below is measured from
                    // it.
                    var startTimeCheckRendering = DateTime.Now;
                    // Starts at the pre-render baseline, or 0 when the baseline could not be read.
                    int lastObservedImageCount = Math.Max(0, renderImageBaseline);
                    // Each observation returns true to stop watching. The second action sleeps 60
                    // s; the third logs errors from an observation.
                    VantageStartupRecovery.ObserveUntilComplete(
                        () =>
                        {
                            Console.WriteLine("Check if still rendering");
                            // Whether Vantage is running is read before counting, so a count taken
                            // just after exit is judged as final.
                            bool isStillRunning = IsProcessStillRunning(rendererProcess);

                            imageInFolder = 0;
                            try
                            {
                                imageInFolder = CountImagesInFolder(outputRenderFolderPath);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("!!!!!!!!!!!!!!!!!");
                                Console.WriteLine("An error occurred: " + ex.Message);
                                // If the count fails after Vantage has exited, the run is treated
                                // as an early close. While it still runs, the error is rethrown to
                                // the logger.
                                if (!isStillRunning)
                                {
                                    vantageWasCloseBeforeRenderComplete = true;
                                    return true;
                                }
                                throw;
                            }
                            Console.WriteLine(imageInFolder + " / " + numberOfImg);

                            // Once Vantage has exited, watching stops.
                            if (!isStillRunning)
                            {
                                // The exit counts as early only below the expected count. Example:
                                // 8 expected and 8 images found after exit is not an error.
                                vantageWasCloseBeforeRenderComplete = imageInFolder < numberOfImg;
                                return true;
                            }

                            // A larger count proves that Vantage began (or
                            // restarted) actual image generation.
                            if (imageInFolder > lastObservedImageCount)
                            {
                                // Growth in the count restarts the 300 s clock.
                                lastObservedImageCount = imageInFolder;
                                startTimeCheckRendering = DateTime.Now;
                            }

                            // If the count has not grown for 300 s and is still short, the manual
                            // prompt is shown (interactive only) and the clock restarts. Example:
                            // baseline 3, expected 10, count stuck at 5 for 301 s.
                            if (imageInFolder < numberOfImg && (DateTime.Now - startTimeCheckRendering).TotalSeconds > 300)
                            {
                                Console.WriteLine("Ko co img sau 300s, hien bang render manually");
                                if (interactiveRecovery) ShowDialogStartRenderManuallyVantage();
                                else Console.WriteLine("No new canonical Vantage images yet; continue observing without a manual prompt.");
                                startTimeCheckRendering = DateTime.Now;
                                return false;
                            }

                            // Below the expected count, watching continues.
                            if (imageInFolder < numberOfImg)
                            {
                                return false;
                            }

                            // Even with enough images, the watch goes on while a
                            // LavinaRenderProgressDialog is a child of the main window.
                            AutomationElement loadProgressBar = null;
                            try
                            {
                                if (window != null)
                                {
                                    // Errors while reading the UI are only logged, and the dialog
                                    // then counts as absent.
                                    loadProgressBar = window.FindFirstChild(cf => cf.ByClassName("LavinaRenderProgressDialog"));
                                }
                            }
                            catch (Exception exStillRendering)
                            {
                                LogVantageAutomationFailure("completion UI observation", trackedVantageProcessId, vantageStartupTimer, exStillRendering);
                            }

                            // A progress dialog that is still present means rendering is not done
                            // yet.
                            if (loadProgressBar != null)
                            {
                                return false;
                            }

                            Console.WriteLine("DONE rendering");
                            return true;
                        },
                        () =>
                        {
                            // Each call of this action sleeps 60 s.
                            Thread.Sleep(TimeSpan.FromSeconds(60));
                        },
                        ex => LogVantageAutomationFailure("render output observation", trackedVantageProcessId, vantageStartupTimer, ex));

                        // The message parses the expected count again and reports the last
                        // observed count.
                        if (vantageWasCloseBeforeRenderComplete)
                        {
                            throw new Exception(BuildAssociatedVantageClosedMessage("rendering before enough images were produced", customTitle, trackedVantageProcessId, 0) + " Expect: " + int.Parse(expectedNumberOfImg) + ". Got: " + imageInFolder);
                        }
                    }
                    // A 5 s pause after rendering finishes, before Vantage is closed.
                    Console.WriteLine("Render finished, sleep 5s");
                    System.Threading.Thread.Sleep(5000);
                    // Close vantage after finish
                    try
                    {
                        // Vantage is closed only if there is an attachment and it is still
                        // running. The true argument lets FlaUI kill the process if a normal close
                        // fails, and close errors are only logged.
                        if (app != null && IsProcessStillRunning(rendererProcess))
                            app.Close(true);
                    }
                    catch (Exception closeVantageException)
                    {
                        LogVantageAutomationFailure("renderer close", trackedVantageProcessId, vantageStartupTimer, closeVantageException);
                    }
                }
                else if (typeOfRenderer == "d5")
                {
                    // window and mainWindowHandle stay unset in the manual path; the watch below
                    // only uses the handle when a hidden window was recorded.
                    Window window = null;
                    IntPtr mainWindowHandle = IntPtr.Zero;
                    // The usr.ini layout sections changed by maximizing D5 are
                    // put back once D5 has closed.
                    IniReader d5UsrIni = currentUsingD5ConfigFolderPath != null
                        ? new IniReader(Path.Combine(currentUsingD5ConfigFolderPath, "usr", "usr.ini"))
                        : null;
                    // Only these two usr.ini sections are saved and restored around maximizing.
                    string[] restoredD5IniSections = new[] { "Geometry", "DragInfo" };
                    // Holds the layout taken before the first maximize that returned true; null
                    // means nothing is restored.
                    Dictionary<string, Dictionary<string, string>> d5LayoutBeforeMaximize = null;
                    IntPtr d5RenderQueueWindow = IntPtr.Zero;
                    IntPtr d5UiWindow = IntPtr.Zero;
                    // The video set before any render step, used at the end to count only videos
                    // that are new or rewritten since then.
                    var d5VideosBeforeRender = CaptureD5VideoFiles(outputRenderFolderPath);
                    bool d5RenderQueueOpened = false;
                    int openRenderQueueAttempt = 0;
                    Rectangle? renderQueueBounds = null;
                    // The UI Automation asset update click is done at most once across all
                    // attempts.
                    bool assetUpdateBtnClick = false; // only done one time
                    try
                    {
                        // In the manual path nothing is clicked, and the flow goes straight to
                        // waiting for D5 to close.
                        if (manualRenderRequestedForD5)
                        {
                            Console.WriteLine("Skip auto-start render in D5 because manual render was already requested during scene-load wait.");
                        }
                        else
                        {
                            // This path needs the attachment made before the render phase; without
                            // it the outer catch offers a manual render.
                            if (app == null)
                                throw new Exception("D5 renderer process could not be attached before opening render queue");
                            Console.WriteLine("d5 GetMainWindow");
                            window = app.GetMainWindow(automation);
                            // D5 is looked up again for up to 10 s, once per second, before its
                            // handle is used.
                            Retry.WhileException(() =>
                            {
                                rendererProcess = FindD5Process();
                                if (rendererProcess == null)
                                    throw new Exception("D5 renderer process not found before opening render queue");
                            }, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(1));
                            Console.WriteLine($"D5 render queue phase. PID={rendererProcess.Id}");
                            // The handle is refreshed again inside the retries below, because D5
                            // can recreate its main window.
                            mainWindowHandle = rendererProcess.MainWindowHandle;
                            // At most four attempts. Each one maximizes D5, checks whether the
                            // queue is already open, dismisses any assets dialog, clicks the queue
                            // button (UI Automation first, then by image), and confirms the queue
                            // within 5 s.
                            while (openRenderQueueAttempt < 4 && !d5RenderQueueOpened)
                            {
                                openRenderQueueAttempt++;
                                Console.WriteLine("=====  Open Render Queue window #" + openRenderQueueAttempt + "  =====");
                                // Snapshot taken before each maximize, since it is not known in
                                // advance whether that call will change the window.
                                var layoutBeforeThisMaximize = d5UsrIni != null
                                    ? restoredD5IniSections.ToDictionary(section => section, section => d5UsrIni.ReadSection(section))
                                    : null;
                                // First success only: a later attempt would retake
                                // the snapshot in its already maximized state.
                                if (MaximizeD5Window(window, mainWindowHandle) && d5LayoutBeforeMaximize == null)
                                    d5LayoutBeforeMaximize = layoutBeforeThisMaximize;

                                // An already open queue ends the attempts without any click and
                                // records its bounds.
                                if (IsD5RenderQueueOpen(rendererProcess.Id, rendererVersion, mainWindowHandle, out renderQueueBounds, openRenderQueueAttempt > 1))
                                {
                                    d5RenderQueueOpened = true;
                                    break;
                                }

                                // From the second attempt on, the assets dialog is also searched
                                // for deep in the tree.
                                DismissD5AssetsUpdateDialog(window, mainWindowHandle, openRenderQueueAttempt > 1);

                                // Two flags: a click was sent by any route, and the UI Automation
                                // route already sent its click, which rules out a second click.
                                bool clickedRenderQueueBtn = false;
                                bool uiaRenderQueueClickAttempted = false;
                                try
                                {
                                    // The lambda is retried for up to 5 s; exceptions thrown
                                    // inside are the retry signal.
                                    var retryButtonRes = Retry.WhileException(() =>
                                    {
                                        // Once a UI Automation click was sent, or in image-only
                                        // mode, retries return at once, so the queue button is
                                        // never clicked twice.
                                        if (uiaRenderQueueClickAttempted || D5ImageOnly) return;
                                        rendererProcess = FindD5Process();
                                        if (rendererProcess == null)
                                        {
                                            throw new Exception("D5 renderer process not found");
                                        }
                                        // The handle is taken again from the freshly found
                                        // process.
                                        mainWindowHandle = rendererProcess.MainWindowHandle;

                                        Console.WriteLine($"  [RQ find] Attaching to D5 PID={rendererProcess.Id}");
                                        using (Application application = Application.Attach(rendererProcess.Id))
                                        using (UIA2Automation automation2 = new UIA2Automation())
                                        {
                                            var window2 = application.GetMainWindow(automation2);
                                            var navigationHome = getNavHomeD5(window2, rendererVersion);
                                            Console.WriteLine("  find secondBar");
                                            // The toolbar is found by its id, falling back to the
                                            // navigation root's second child.
                                            var secondBarOfD5 = FindD5NavigationToolbar(navigationHome)
                                                ?? navigationHome.FindAllChildren().ElementAtOrDefault(1);
                                            if (secondBarOfD5 == null)
                                            {
                                                throw new Exception("Second bar of D5 not found");
                                            }
                                            Console.WriteLine("secondBarOfD5 found");
                                            // The candidate is the first child of the toolbar's
                                            // last child.
                                            var renderQueueBottomRight = secondBarOfD5.FindAllChildren().LastOrDefault()?.FindFirstChild();
                                            if (renderQueueBottomRight == null)
                                            {
                                                throw new Exception("Render Queue button not found");
                                            }
                                            // A candidate that does not look like a small
                                            // top-right icon is refused, and the exception makes
                                            // the retry look again.
                                            if (!LooksLikeD5ToolbarIcon(renderQueueBottomRight, window2))
                                            {
                                                throw new Exception("Render Queue button candidate is not a toolbar icon: " + DescribeAutomationElement(renderQueueBottomRight) + " at " + renderQueueBottomRight.BoundingRectangle);
                                            }
                                            Console.WriteLine("renderQueueBtn found");

                                            // CLICK the Asset update button
                                            if (!assetUpdateBtnClick)
                                            {
                                                // The asset update element is handled only for
                                                // versions below 3.1 or an unknown version.
                                                if (rendererVersion == null || CompareVersions(rendererVersion, "3.1") < 0)
                                                {
                                                    try
                                                    {
                                                        Console.WriteLine("  find candiate for asset update dialog");
                                                        // The asset update element is a Custom control whose
                                                        // Name contains "Assets: update".
                                                        var allButtons = window2.FindAllDescendants(cf => cf.ByControlType(ControlType.Custom));
                                                        string nameOfElement = "Assets: update";
                                                        var assetUpdateBtn = allButtons.FirstOrDefault(el => !string.IsNullOrEmpty(el.Name) && el.Name.Contains(nameOfElement));
                                                        if (assetUpdateBtn != null)
                                                        {
                                                            Console.WriteLine("$$$$$ Found Assets: update window");
                                                            // The button is searched under the last child of the
                                                            // element's second child.
                                                            var assetUpdateWindowChild = assetUpdateBtn.FindAllChildren().ElementAtOrDefault(1).FindAllChildren().LastOrDefault();
                                                            AutomationElement btnOfAssetUpdateWindow = null;
                                                            bool wasClosedBtn = false;
                                                            // For 2.10 and up, or an unknown version, the button
                                                            // is two first-child steps down and is logged as
                                                            // Close; older versions use the last child, logged
                                                            // as Later.
                                                            if (rendererVersion == null || CompareVersions(rendererVersion, "2.10") >= 0)
                                                            {
                                                                btnOfAssetUpdateWindow = assetUpdateWindowChild.FindFirstChild().FindFirstChild();
                                                                wasClosedBtn = true;
                                                            }
                                                            else
                                                            {
                                                                btnOfAssetUpdateWindow = assetUpdateWindowChild.FindAllChildren().LastOrDefault();
                                                            }
                                                            // A refused click leaves assetUpdateBtnClick false,
                                                            // so the next retry tries it again. A sent click is
                                                            // followed by 1.5 s for the dialog to go away.
                                                            if (btnOfAssetUpdateWindow != null && TryClickD5Element(btnOfAssetUpdateWindow, mainWindowHandle, "asset update button"))
                                                            {
                                                                assetUpdateBtnClick = true;
                                                                Console.WriteLine(wasClosedBtn ? "$ Clicked Close button" : "$ Clicked Later button");
                                                                System.Threading.Thread.Sleep(1500);
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine("Warning: asset update check failed: " + ex.Message);
                                                    }
                                                }
                                            }
                                            // A refused click throws inside the retry, so the
                                            // whole lookup runs again within its 5 s.
                                            if (!TryClickD5Element(renderQueueBottomRight, mainWindowHandle, "renderQueueBtn"))
                                            {
                                                throw new Exception("Render Queue button was not clicked because D5 is not on top.");
                                            }
                                            // Set only after the click went out, which stops any
                                            // further clicks in this attempt.
                                            uiaRenderQueueClickAttempted = true;
                                            clickedRenderQueueBtn = true;
                                        }
                                    }, TimeSpan.FromSeconds(5));
                                    // When the retry timed out, the last exception explains why.
                                    if (!retryButtonRes.Success && retryButtonRes.LastException != null)
                                    {
                                        Console.WriteLine("Render Queue UI Automation button attempt failed: " + retryButtonRes.LastException.Message);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Render Queue UI Automation button attempt failed: " + ex.Message);
                                }
                                // The image route is tried only when UI Automation sent no click
                                // at all.
                                if (!uiaRenderQueueClickAttempted && !clickedRenderQueueBtn)
                                {
                                    Console.WriteLine("Render Queue button was not clicked through UI Automation; trying its image.");
                                    clickedRenderQueueBtn = D5RenderImageFallback.TryClickRenderQueueButton(mainWindowHandle);
                                }
                                // Without any click, the next attempt starts after 1 s; after a
                                // click, the queue must be confirmed open.
                                if (!clickedRenderQueueBtn && !uiaRenderQueueClickAttempted)
                                {
                                    Console.WriteLine("Render Queue button was not safely located; retrying without clicking.");
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    Console.WriteLine("=== Confirm Render Queue through UI Automation or checkbox image ===");
                                    // Confirmation waits up to 5 s and records the queue's bounds
                                    // for the render step.
                                    if (WaitForD5RenderQueueOpen(rendererProcess.Id, rendererVersion, mainWindowHandle, TimeSpan.FromSeconds(5), out renderQueueBounds))
                                    {
                                        d5RenderQueueOpened = true;
                                        Console.WriteLine("Render Queue confirmed open.");
                                    }
                                    else
                                    {
                                        throw new Exception("Render Queue click was sent, but its open state could not be confirmed safely.");
                                    }
                                }
                            }
                            // Four attempts without an open queue end automation, and the outer
                            // catch offers a manual render.
                            if (!d5RenderQueueOpened)
                            {
                                throw new Exception("Render Queue could not be opened or recognized after four attempts.");
                            }

                            // Counts calls of the render lambda below.
                            int timeTryToClickRender = 0;
                            // Videos present just before the first Render click; later checks
                            // compare against this set.
                            var videosBeforeRenderClick = CaptureD5VideoFiles(outputRenderFolderPath);
                            // Polls once a second for up to 60 s. No exceptions are ignored, so a
                            // throw inside ends the retry and reaches the outer catch.
                            bool renderStarted = Retry.WhileFalse(() =>
                            {
                                // Five calls that returned false make the sixth throw.
                                if (timeTryToClickRender == 5) throw new Exception("Was try to click Render btn 5 times! But can't.");
                                timeTryToClickRender++;
                                if (timeTryToClickRender > 1)
                                {
                                    Console.WriteLine("Retrying D5 Render click attempt " + timeTryToClickRender + ".");
                                }

                                // D5 is looked up again on every attempt, and its main window
                                // handle is taken anew.
                                rendererProcess = FindD5Process();
                                if (rendererProcess == null)
                                {
                                    throw new Exception("D5 renderer process not found");
                                }
                                mainWindowHandle = rendererProcess.MainWindowHandle;

                                // The first attempt must not reuse a video that existed before
                                // this click was sent; later attempts accept any advance.
                                if (timeTryToClickRender == 1
                                        ? HasD5VideoOutputAdvanced(outputRenderFolderPath, videosBeforeRenderClick)
                                        : ConfirmD5RenderStarted(rendererProcess.Id, rendererVersion, outputRenderFolderPath, videosBeforeRenderClick, TimeSpan.Zero))
                                {
                                    Console.WriteLine("D5 is already rendering; not clicking Render.");
                                    return true;
                                }

                                // The queue's Select All box is made sure to be checked before
                                // Render is clicked; the queue bounds may be updated through ref.
                                EnsureD5RenderQueueSelectAllChecked(
                                    rendererProcess.Id,
                                    rendererVersion,
                                    mainWindowHandle,
                                    ref renderQueueBounds);

                                bool clickedRenderWithAutomation = false;
                                // In image-only mode the whole UI Automation block is skipped and
                                // only the image route below runs.
                                if (!D5ImageOnly)
                                try
                                {
                                using (Application application = Application.Attach(rendererProcess.Id))
                                using (UIA2Automation automation2 = new UIA2Automation())
                                {
                                    var window2 = application.GetMainWindow(automation2);
                                    // A missing queue only logs; the image route below can still
                                    // start the render.
                                    var renderQueueWindow = FindRenderQueueWindowInD5(window2, rendererVersion);
                                    if (renderQueueWindow == null)
                                    {
                                        Console.WriteLine("Render Queue is unavailable through UI Automation.");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // The bounds are refreshed from UI Automation for the
                                            // image route; a failed read keeps the earlier bounds.
                                            renderQueueBounds = renderQueueWindow.BoundingRectangle;
                                        }
                                        catch (Exception boundsException)
                                        {
                                            Console.WriteLine("Could not read Render Queue bounds: " + boundsException.Message);
                                        }

                                        Console.WriteLine(" Click Render button");
                                        // A candidate outside the queue's bottom-right region is
                                        // dropped, so nothing is clicked through UI Automation.
                                        AutomationElement renderBtn = FindD5RenderQueueRenderButton(renderQueueWindow, rendererVersion);
                                        if (renderBtn != null && !LooksLikeD5QueueRenderButton(renderBtn, renderQueueWindow))
                                        {
                                            Console.WriteLine("D5 Render UI Automation candidate is not in the bottom-right of Render Queue: " + DescribeAutomationElement(renderBtn) + " at " + renderBtn.BoundingRectangle);
                                            renderBtn = null;
                                        }

                                        if (renderBtn == null)
                                        {
                                            Console.WriteLine("Render button not found in Render Queue window yet.");
                                        }
                                        else
                                        {
                                            // A button already showing an active-render label
                                            // means rendering began, so nothing is clicked.
                                            if (ElementTextContains(renderBtn, D5RenderActiveNames))
                                            {
                                                Console.WriteLine("D5 Render button already shows an active render state.");
                                                return true;
                                            }

                                            // The button text before the click is kept only for
                                            // the log.
                                            string renderButtonTextBeforeClick = GetElementTextOrNull(renderBtn);
                                            Console.WriteLine("  Render button text before click: " + (renderButtonTextBeforeClick ?? "(null)"));
                                            // A refused click returns false, so the next poll
                                            // tries again without the image route.
                                            if (!TryClickD5Element(renderBtn, mainWindowHandle, "Render button"))
                                            {
                                                return false;
                                            }
                                            clickedRenderWithAutomation = true;

                                            // Move the cursor off the Render button.
                                            try
                                            {
                                                // The cursor goes to the centre of the queue; any
                                                // failure here is ignored.
                                                var queueBounds = renderQueueWindow.BoundingRectangle;
                                                Mouse.Position = new Point(
                                                    queueBounds.X + queueBounds.Width / 2,
                                                    queueBounds.Y + queueBounds.Height / 2);
                                            }
                                            catch
                                            {
                                            }
                                            // A 2 s pause, then a 3 s check, before the longer 30
                                            // s check below.
                                            Thread.Sleep(2000);
                                            // True means rendering is confirmed against the video
                                            // set taken before the click.
                                            if (ConfirmD5RenderStarted(
                                                    rendererProcess.Id,
                                                    rendererVersion,
                                                    outputRenderFolderPath,
                                                    videosBeforeRenderClick,
                                                    TimeSpan.FromSeconds(3)))
                                            {
                                                return true;
                                            }
                                            Console.WriteLine("D5 Render click was not confirmed yet; waiting before any other click.");
                                        }
                                    }
                                }
                                }
                                catch (Exception renderAutomationException)
                                {
                                    Console.WriteLine("D5 UI Automation Render attempt failed: " + renderAutomationException.Message);
                                }

                                // After a UI Automation click, only a 30 s confirmation follows.
                                // Failing it throws, so no image click is ever sent after one.
                                if (clickedRenderWithAutomation)
                                {
                                    if (ConfirmD5RenderStarted(
                                            rendererProcess.Id,
                                            rendererVersion,
                                            outputRenderFolderPath,
                                            videosBeforeRenderClick,
                                            TimeSpan.FromSeconds(30)))
                                    {
                                        return true;
                                    }
                                    throw new Exception("D5 UI Automation click was sent, but rendering was not confirmed within 30 seconds.");
                                }

                                // The image route runs only when UI Automation sent no click, and
                                // it uses the bounds gathered above.
                                if (TryStartD5RenderByImage(
                                        mainWindowHandle,
                                        renderQueueBounds,
                                        rendererProcess.Id,
                                        rendererVersion,
                                        outputRenderFolderPath,
                                        videosBeforeRenderClick))
                                {
                                    return true;
                                }

                                return false;
                            }, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(1)).Result;
                            // False after 60 s is fatal; the outer catch then offers a manual
                            // render.
                            if (!renderStarted)
                                throw new Exception("D5 rendering was not started within 60 seconds.");

                            // minimize d5 and hide its UI and Render Queue windows
                            try
                            {
                                // The handles are read before minimizing, while the windows can
                                // still be found in the tree.
                                d5RenderQueueWindow = GetD5RenderQueueWindow(window);
                                d5UiWindow = GetD5UiWindow(window);
                            }
                            catch (Exception exFindUiWindows)
                            {
                                Console.WriteLine("Could not find D5's UI and Render Queue windows: " + exFindUiWindows.Message);
                            }
                            try
                            {
                                // D5 is minimized through UIA, then the popups owned by its main
                                // window and render queue owner are hidden.
                                window.Patterns.Window.Pattern.SetWindowVisualState(WindowVisualState.Minimized);
                                // Hiding goes through SetD5WindowsShown, which cannot block here
                                // for more than 3 s.
                                SetD5WindowsShown(mainWindowHandle, d5RenderQueueWindow, false);
                                Console.WriteLine(
                                    d5UiWindow != IntPtr.Zero || d5RenderQueueWindow != IntPtr.Zero
                                        ? "Minimized D5 and hid its UI and Render Queue windows."
                                        : "Minimized D5.");
                            }
                            catch (Exception minimizeEx)
                            {
                                Console.WriteLine("Warning: can't minimize D5 main window after render started: " + minimizeEx.Message);
                            }
                        }
                    }
                    catch (Exception exD5)
                    {
                        // Any failure while starting the render ends automation for this run.
                        Console.WriteLine("Error during trying to start rendering in D5: " + exD5.Message);
                        rendererProcess = FindD5Process();
                        // A running D5 gets the manual render dialog; a closed D5 goes straight to
                        // the output check.
                        if (rendererProcess != null)
                        {
                            ShowDialogStartRenderManuallyD5();
                        }
                        else
                        {
                            Console.WriteLine("D5 has closed; checking its output instead of asking for a manual render.");
                        }
                    }

                    // Re-watch d5 process
                    Retry.WhileFalse(() =>
                    {
                        // Keep D5's hidden windows hidden while it stays
                        // minimized, and show them again once per transition
                        // when it is restored.
                        Console.WriteLine("Waiting for D5 process to close...");
                        // Tracks the previous minimized state, so the hidden windows are shown
                        // again only on a change from minimized to restored.
                        bool? d5WasMinimized = null;
                        // An unparsable count leaves 0, which turns off the ending of D5 based on
                        // finished videos.
                        int.TryParse(expectedNumberOfImg, out int expectedD5Videos);
                        // When the video set first became complete and stable; it is cleared
                        // whenever the set changes or becomes incomplete.
                        DateTime? videosCompleteSince = null;
                        string lastVideoState = null;
                        Retry.WhileFalse(() =>
                        {
                            // The inner wait ends only when D5 exits, or after its 100000 s limit.
                            if (!IsProcessStillRunning(rendererProcess)) return true;

                            // Window syncing runs only when at least one window was hidden and the
                            // main window still exists.
                            if ((d5UiWindow != IntPtr.Zero || d5RenderQueueWindow != IntPtr.Zero) &&
                                IsWindow(mainWindowHandle))
                            {
                                // Being minimized is read from the main window alone.
                                bool currentlyMinimized = IsIconic(mainWindowHandle);
                                // While D5 is minimized, any hidden window that became visible is
                                // hidden again.
                                if (currentlyMinimized && (IsWindowVisible(d5UiWindow) || IsWindowVisible(d5RenderQueueWindow)))
                                {
                                    SetD5WindowsShown(mainWindowHandle, d5RenderQueueWindow, false);
                                }
                                else if (!currentlyMinimized && d5WasMinimized == true)
                                {
                                    // When the user restores the minimized D5 window, put back
                                    // only the windows we hid so D5's UI works again.
                                    SetD5WindowsShown(mainWindowHandle, d5RenderQueueWindow, true);
                                }
                                // Recorded after every sync, so the show step runs once per
                                // restore.
                                d5WasMinimized = currentlyMinimized;
                            }

                            // Video-based ending applies only with a positive expected count.
                            if (expectedD5Videos > 0)
                            {
                                // Only videos new or rewritten since before the render are
                                // counted.
                                var currentVideos = GetD5VideosWrittenSince(outputRenderFolderPath, d5VideosBeforeRender);
                                // A fingerprint of name, length and write time, sorted by name.
                                // Equal fingerprints on two polls 2 s apart mean no video changed
                                // in between.
                                string currentVideoState = string.Join("|",
                                    currentVideos.OrderBy(v => v.Key).Select(v => v.Key + ":" + v.Value.Length + ":" + v.Value.LastWriteTimeUtc.Ticks));
                                // Both conditions must hold: the exact expected count and no
                                // change since the previous poll.
                                if (currentVideos.Count == expectedD5Videos && currentVideoState == lastVideoState)
                                {
                                    // The stable period starts at the first poll where both
                                    // conditions hold.
                                    videosCompleteSince = videosCompleteSince ?? DateTime.Now;
                                    // After D5CloseAfterVideosTimeout of stability, D5 is ended,
                                    // and a failure to end it is only logged.
                                    if (DateTime.Now - videosCompleteSince.Value >= D5CloseAfterVideosTimeout)
                                    {
                                        Console.WriteLine($"All {expectedD5Videos} D5 video(s) are written, but D5 has not closed for {D5CloseAfterVideosTimeout.TotalMinutes} minutes; ending D5 (PID {rendererProcess.Id}).");
                                        try { EndD5Process(rendererProcess); }
                                        catch (Exception ex) { Console.WriteLine("Could not end D5: " + ex.Message); }
                                        // Cleared so that a D5 still running is ended again only
                                        // after another full stable period.
                                        videosCompleteSince = null;
                                    }
                                }
                                else
                                {
                                    // Any change or an incomplete set restarts the stability
                                    // clock.
                                    videosCompleteSince = null;
                                }
                                lastVideoState = currentVideoState;
                            }
                            return false;
                        }, TimeSpan.FromSeconds(100000), TimeSpan.FromSeconds(2));
                        // The layout is restored only when a snapshot exists and D5 is no longer
                        // running.
                        if (d5LayoutBeforeMaximize != null && !IsProcessStillRunning(rendererProcess))
                        {
                            int restoredSettingsCount = 0;
                            foreach (var restoredSection in d5LayoutBeforeMaximize)
                            {
                                // Each saved key is compared with the file's current value and
                                // written only when it is missing or differs.
                                var restoredSectionNow = d5UsrIni.ReadSection(restoredSection.Key);
                                foreach (var restoredProperty in restoredSection.Value)
                                {
                                    string valueNow;
                                    // Missing keys count as changed and are written back.
                                    if (!restoredSectionNow.TryGetValue(restoredProperty.Key, out valueNow) ||
                                        valueNow != restoredProperty.Value)
                                    {
                                        if (d5UsrIni.WriteValue(restoredSection.Key, restoredProperty.Key, restoredProperty.Value))
                                            restoredSettingsCount++;
                                    }
                                }
                            }
                            // Counts only the writes that reported success.
                            Console.WriteLine($"Restored {restoredSettingsCount} D5 window layout setting(s) changed by maximizing it.");
                        }

                        // Check the number of videos
                        int videoCount = GetD5VideosWrittenSince(outputRenderFolderPath, d5VideosBeforeRender).Count;
                            // Only videos new or rewritten since the render began count, so
                            // videos from an earlier run don't change whether the count matches.
                            if (videoCount != int.Parse(expectedNumberOfImg))
                            {
                                // The count must equal the expected number exactly, so extra
                                // videos also fail. int.Parse throws for a missing count.
                                throw new Exception("Not enough video while D5 was closed. Expect: " + int.Parse(expectedNumberOfImg) + ". Got: " + videoCount);
                            }

                        // Returning true ends the outer wait once D5 has closed and the count
                        // matched.
                        return true; // d5 was closed
                    });
                    // Printed only after the D5 watch finished without an exception.
                    Console.WriteLine("DONE");
                }
            }
        }
    }
}
