/*
 * Drives the Vantage and D5 renderer windows through UI Automation, Win32 focus calls and keyboard
 * and mouse input. It ticks the D5 render-queue Select All checkbox and loads a Vantage scene
 * config through the File menu. It opens the Vantage render queue with Ctrl+R and finds its start
 * button, then detects whether rendering has begun. It also sets up UTF-8 console output and DPI
 * awareness for the process. Each UI step polls and retries because windows appear, repaint and
 * take focus asynchronously, and most failures end in an exception.
 */
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Tools;
using FlaUI.UIA2;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AutoVantage
{
   partial class Program
   {
      /// <summary>
      /// Ticks D5's Select All and confirms that it reads Checked, or throws. It reads the
      /// on-screen state first and clicks only from Unchecked or PartiallyChecked. Each attempt
      /// tries a UI Automation click, then falls back to an image-located click, and then waits for
      /// the new state. renderQueueBounds is refreshed in place, so later image reads and the
      /// caller see the latest queue-window rectangle. Focus retries that decrement attempt do not
      /// use up one of the five attempts.
      /// </summary>
      private static void EnsureD5RenderQueueSelectAllChecked(
         int processId,
         string rendererVersion,
         IntPtr mainWindowHandle,
         ref System.Drawing.Rectangle? renderQueueBounds)
      {
         // Set by every state read; later used to check that the UI Automation candidate is the
         // same checkbox that was seen on screen.
         System.Drawing.Point uiaClickPoint;
         var state = WaitForD5SelectAllState(
            mainWindowHandle,
            renderQueueBounds,
            TimeSpan.FromSeconds(3),
            out uiaClickPoint);

         if (state == D5SelectAllState.Checked)
         {
            Console.WriteLine("D5 Select All is already checked; skipping click.");
            return;
         }
         if (state != D5SelectAllState.Unchecked && state != D5SelectAllState.PartiallyChecked)
         {
            throw new Exception(
               "Could not uniquely recognize the D5 Select All checkbox state.");
         }

         int focusRetryCount = 0;
         bool attemptedClick = false;
         for (int attempt = 1; attempt <= 5; attempt++)
         {
            // The first pass uses the state read above; later passes re-read it after the previous
            // click (or after a focus retry) before deciding to click again.
            if (attemptedClick)
            {
               // The prior click needs time to repaint the separate Qt checkbox
               // window. Do not click again from a half-updated mixed state.
               state = WaitForD5SelectAllState(
                  mainWindowHandle,
                  renderQueueBounds,
                  TimeSpan.FromSeconds(1),
                  out uiaClickPoint);
               if (state == D5SelectAllState.Checked)
               {
                  Console.WriteLine(
                     "D5 Select All checked state confirmed before attempt " +
                     attempt + ".");
                  return;
               }
               if (state == D5SelectAllState.Unknown)
               {
                  if (WaitForD5FocusRetry(mainWindowHandle, ref focusRetryCount,
                        "reading All"))
                  {
                     // Undoes the coming increment so that a focus recovery is not counted as a
                     // click attempt.
                     attempt--;
                     continue;
                  }
                  throw new Exception(
                     "D5 Select All state became ambiguous; stopping automatic retries.");
               }
            }
            attemptedClick = true;

            bool clicked = false;
            // When D5ImageOnly is set, clicked stays false, so every attempt goes straight to the
            // image fallback.
            if (!D5ImageOnly)
            {
               try
               {
                  // D5 has one renderer application. Querying its current window
                  // avoids activating an older D5 that happens to own a visible
                  // queue window after the active renderer has exited.
                  using (var app = Application.Attach(processId))
                  using (var automation = new UIA2Automation())
                  {
                     var mainWindow = app.GetMainWindow(automation);
                     var queueWindow =
                        FindRenderQueueWindowInD5(mainWindow, rendererVersion);
                     if (queueWindow != null)
                     {
                        try
                        {
                           // Written back through the ref parameter so the image fallback below
                           // and the following state reads use the current window position.
                           renderQueueBounds = queueWindow.BoundingRectangle;
                        }
                        catch (Exception boundsEx)
                        {
                           Console.WriteLine(
                              "Could not refresh Render Queue bounds: " +
                              boundsEx.Message);
                        }

                        var selectAll =
                           FindD5RenderQueueSelectAllCheckbox(queueWindow);
                        // Guards against clicking a different control that merely matches the
                        // automation search; a mismatch falls through to the image path.
                        if (selectAll != null &&
                            !IsSameCheckbox(selectAll, uiaClickPoint))
                        {
                           Console.WriteLine(
                              "D5 Select All UI Automation candidate " +
                              selectAll.BoundingRectangle +
                              " is not the checkbox seen on screen at " +
                              uiaClickPoint +
                              "; not clicking it.");
                           selectAll = null;
                        }

                        if (selectAll != null)
                        {
                           Console.WriteLine(
                              "Clicking " + state +
                              " D5 Select All through UI Automation (attempt " +
                              attempt + ").");
                           clicked = TryClickD5Element(selectAll,
                              mainWindowHandle, "Select All");
                        }
                     }
                  }
               }
               catch (Exception uiaEx)
               {
                  Console.WriteLine(
                     "D5 Select All UI Automation attempt failed: " +
                     uiaEx.Message);
               }
            }

            if (!clicked)
            {
               Console.WriteLine(
                  "D5 Select All control was not clicked through UI Automation; trying the image coordinate.");
               D5SelectAllState imageAttemptState;
               if (!D5RenderImageFallback.TryClickSelectAllByImage(
                      mainWindowHandle, renderQueueBounds, out imageAttemptState))
               {
                  // The image path re-reads the state before clicking, so a checkbox that became
                  // checked in the meantime counts as success.
                  if (imageAttemptState == D5SelectAllState.Checked)
                  {
                     Console.WriteLine(
                        "D5 Select All checked state confirmed before the image click (attempt " +
                        attempt + ").");
                     return;
                  }
                  if (WaitForD5FocusRetry(mainWindowHandle, ref focusRetryCount,
                        "clicking All"))
                  {
                     attempt--;
                     continue;
                  }
                  throw new Exception(
                     "Could not safely click the D5 Select All checkbox.");
               }
               // The state seen by the image read replaces the earlier one as the pre-click state
               // handed to the post-click wait.
               state = imageAttemptState;
            }

            state = WaitForD5SelectAllStateAfterClick(
               mainWindowHandle,
               renderQueueBounds,
               state,
               TimeSpan.FromSeconds(3),
               out uiaClickPoint);
            if (state == D5SelectAllState.Checked)
            {
               Console.WriteLine("D5 Select All checked state confirmed after attempt " + attempt + ".");
               return;
            }
            if (state == D5SelectAllState.Unknown)
            {
               if (WaitForD5FocusRetry(mainWindowHandle, ref focusRetryCount,
                     "reading All after the click"))
               {
                  // Unlike the other focus retries, this one keeps the attempt counted. On attempt
                  // 5 it leaves the loop and reaches the final check below.
                  continue;
               }
               throw new Exception(
                  "D5 Select All state became ambiguous after clicking; stopping automatic retries.");
            }
            // A definite Unchecked or PartiallyChecked after the fifth click ends with an
            // exception instead of another loop pass.
            if (attempt == 5)
               throw new Exception("D5 Select All was still " + state +
                                   " after five attempts.");
            Console.WriteLine("D5 Select All is now " + state +
                              "; retrying safely.");
         }
         // Reached only when the fifth attempt ended in an ambiguous read followed by a successful
         // focus retry, so one last 1-second read decides the outcome.
         if (WaitForD5SelectAllState(
                mainWindowHandle,
                renderQueueBounds,
                TimeSpan.FromSeconds(1),
                out uiaClickPoint) == D5SelectAllState.Checked)
         {
            Console.WriteLine("D5 Select All checked state confirmed after the last attempt.");
            return;
         }
         throw new Exception(
            "D5 Select All was not confirmed checked after five attempts.");
      }

      
      /// <summary>
      /// Opens File, then "Open Scene as Config Only...", retrying the whole sequence for up to 60
      /// seconds. Each inner search retries for up to 10 seconds and throws while the element is
      /// missing.
      /// </summary>
      private static void clickOpenConfig(Window window)
      {
         Retry.WhileException(() => { 

            AutomationElement fileMenu = null;
            Retry.WhileException(() =>
            {
               fileMenu = window.FindFirstDescendant(cf => cf.ByName("File"));
               if(fileMenu == null)
               {
                  throw new Exception("try again");
               }               
            }, TimeSpan.FromSeconds(10));
            fileMenu.AsMenuItem().Expand();

            AutomationElement openConfig = null;
            Retry.WhileException(() =>
            {
               openConfig = fileMenu.FindFirstDescendant(cf => cf.ByName("Open Scene as Config Only..."));
               if (openConfig == null)
               {
                  throw new Exception("try again");
               }
            }, TimeSpan.FromSeconds(10));
            var rect = openConfig.BoundingRectangle;
            // Clicks the item's top-left corner, which Rectangle.Contains treats as inside the
            // rectangle.
            FlaUI.Core.Input.Mouse.LeftClick(new System.Drawing.Point(rect.X, rect.Y));
            // If the cursor is not inside the item's bounds after the click, the click is assumed
            // to have missed and the outer retry reopens the menu.
            if(!rect.Contains(FlaUI.Core.Input.Mouse.Position))
            {
               throw new Exception("bam truot");
            }
         }, TimeSpan.FromSeconds(60));
      }

      /// <summary>
      /// Opens the config dialog, retrying up to 10 times until a child window named "Open Vantage
      /// file" appears. It then types pathToConfig into the File name box and presses Enter. That
      /// step repeats for up to 30 seconds while any child window of the main window remains.
      /// </summary>
      private static void loadConfig(Window window, string pathToConfig, Process vantageProcess)
      {
         AutomationElement openWindow = null;
         int numberOfTry = 0;
         do
         {

            numberOfTry = numberOfTry + 1;
            clickOpenConfig(window);
            // Gives the dialog time to appear before the 5-second search for a child window.
            Thread.Sleep(2000);
            Retry.WhileException(() =>
            {
               openWindow = (window.FindFirstChild(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Window))).AsWindow();
               if (openWindow == null)
               {
                  Console.WriteLine("OPENWINDOW NULL - TRYING AGAIN");
                  throw new Exception("open == null try again");
               }
            }, TimeSpan.FromSeconds(5));
            if (openWindow != null)
            {
               // Any other dialog that came up is closed and the open step is repeated.
               if (openWindow.Name != "Open Vantage file")
               {
                  openWindow.AsWindow().Close();
                  Console.WriteLine("GOT WINDOW BUT NOT OPEN CONFIG");
                  openWindow = null;
               }
            }
            if (openWindow == null && numberOfTry >= 10)
               throw new Exception("Load Config failed code A1");
         }
         while (openWindow == null);

         AutomationElement editBox = null;

         Retry.WhileException(() =>
         {
            editBox = openWindow.FindFirstDescendant(cf => cf.ByName("File name:").And(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Edit)));
            if (editBox == null)
            {
               throw new Exception("try again");
            }

         }, TimeSpan.FromSeconds(30));

         Retry.WhileException(() =>
         {
            editBox.AsTextBox().Text = pathToConfig;
            FlaUI.Core.Input.Keyboard.Press(FlaUI.Core.WindowsAPI.VirtualKeyShort.RETURN);
            
            // A child window still present after Enter means the dialog did not accept the path,
            // so the text is set and Enter pressed again.
            if (window.FindFirstChild(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Window)).AsWindow() != null)
            {
               throw new Exception("try again");
            }
         }, TimeSpan.FromSeconds(30));
      }

      /// <summary>
      /// Searches by automation ID primaryButton (when allowed), then by the names "Start" and
      /// "Start Queue". Each name is tried first as a Button and then as any control type. Returns
      /// null when nothing matches.
      /// </summary>
      private static AutomationElement FindStartBtn(Window window, bool allowPrimaryButton = true)
      {
         Console.WriteLine("FindStartBtn");
         var startBtn = allowPrimaryButton
            ? window.FindFirstDescendant(cf =>
                  cf.ByAutomationId("primaryButton")
                    .And(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button)))
            : null;
         if (startBtn == null)
         {
            foreach (var name in new[] { "Start", "Start Queue" })
            {
               startBtn = window.FindFirstDescendant(cf =>
                     cf.ByName(name)
                       .And(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button)));
               if (startBtn == null)
                  startBtn = window.FindFirstDescendant(cf => cf.ByName(name));
               if (startBtn != null)
                  break;
            }
         }
         if (startBtn == null)
            Console.WriteLine("StartBtn not found");
         else
            Console.WriteLine("Found StartBtn name: " + startBtn.Name);
         return startBtn;
      }

      private static void LogVantageAutomationFailure(
         string stage,
         int processId,
         Stopwatch timer,
         Exception ex)
      {
         // Reports elapsed seconds to one decimal (12.345 s prints as 12.3) and the exception's
         // HRESULT as eight hex digits; the full exception text follows, including its stack
         // trace.
         Console.WriteLine(
            "Vantage automation could not complete " + stage +
            "; PID=" + processId + ", elapsed=" +
            timer.Elapsed.TotalSeconds.ToString("F1") +
            "s, HRESULT=0x" +
            System.Runtime.InteropServices.Marshal.GetHRForException(ex).ToString("X8") +
            ". " + ex);
      }

      /// <summary>
      /// Polls every 250 ms for about 5 seconds, roughly 20 searches, and returns null if no start
      /// button appears.
      /// </summary>
      private static AutomationElement WaitForVantageStartBtn(Window window)
      {
         var timer = Stopwatch.StartNew();
         do
         {
            var startBtn = FindStartBtn(window, true);
            if (startBtn != null)
               return startBtn;
            Thread.Sleep(250);
         }
         while (timer.Elapsed < TimeSpan.FromSeconds(5));
         return null;
      }

      /// <summary>
      /// Treats rendering as started when the output folder holds more images than imageBaseline,
      /// or when a LavinaRenderProgressDialog is a direct child of the window. A negative baseline
      /// disables the image check, and a failure to count images falls through to the dialog check.
      /// </summary>
      private static bool HasVantageRenderingStarted(
         Window window, string outputFolder, int imageBaseline)
      {
         try
         {
            if (imageBaseline >= 0 &&
                CountImagesInFolder(outputFolder) > imageBaseline)
               return true;
         }
         catch (Exception imageEx)
         {
            Console.WriteLine(
               "Cannot observe Vantage startup output yet: " +
               imageEx.Message);
         }
         return window != null &&
                window.FindFirstChild(cf =>
                   cf.ByClassName("LavinaRenderProgressDialog")) != null;
      }

      /// <summary>
      /// Sends Ctrl+R to Vantage at most once and waits up to 30 seconds, in 1-second retries, for
      /// a start button. It returns null with vantageClosed set if the associated Vantage process
      /// disappears. The out value is copied from a local because a lambda cannot assign an out
      /// parameter.
      /// </summary>
      private static AutomationElement OpenRenderQueueByCtrlRAndGetStartBtn(Window window,
         Process rendererProcess,
         string customTitle,
         int trackedVantageProcessId,
         out bool vantageClosed)
      {
         AutomationElement startBtn = null;
         bool localVantageClosed = false;
         var shortcutSent = false;

         Retry.WhileException(() =>
         {
            int vantageClosedExitCode;
            var current = ResolveAssociatedVantageProcess(
               customTitle, trackedVantageProcessId, out vantageClosedExitCode);
            // Returning without throwing ends the retry loop, so a closed Vantage stops the wait
            // at once.
            if (current == null)
            {
               Console.WriteLine(BuildAssociatedVantageClosedMessage(
                  "opening render queue by Ctrl+R",
                  customTitle,
                  trackedVantageProcessId,
                  vantageClosedExitCode));
               localVantageClosed = true;
               return;
            }
            rendererProcess = current;

            // Before Ctrl+R the primaryButton match is not accepted, so only a named Start button
            // can short-circuit sending the shortcut.
            startBtn = FindStartBtn(window, shortcutSent);
            if (startBtn != null)
               return;
            // Once the shortcut has gone out, later passes only wait for the queue and never send
            // it again.
            if (shortcutSent)
               throw new Exception("Waiting for render queue after Ctrl+R");

            var activated = false;
            for (int activationAttempt = 0; activationAttempt < 10;
                 activationAttempt++)
            {
               // Back-off grows by 500 ms per attempt (0, 500, … 4500 ms), about 22.5 seconds in
               // total across the 10 attempts.
               Thread.Sleep(500 * activationAttempt);
               Console.WriteLine("Focus on vantage by maximize ");
               // maximize
               SetForegroundWindow(rendererProcess.MainWindowHandle);
               window.Patterns.Window.Pattern.SetWindowVisualState(
                  FlaUI.Core.Definitions.WindowVisualState.Maximized);
               // Allow the desktop shell time to update foreground state.
               Thread.Sleep(50);
               // A successful activation request is not enough: modal Qt/D5
               // ownership, an intervening foreground change, or a desktop
               // policy can leave Vantage inactive. Ctrl+R is sent only while
               // this same process verifiably owns the foreground window.
               var foreground = GetForegroundWindow();
               if (foreground != IntPtr.Zero &&
                   foreground == rendererProcess.MainWindowHandle)
               {
                  activated = true;
                  break;
               }
            }
            if (!activated)
               throw new Exception(
                  "Vantage is not focused after 10 attempts");

            Console.WriteLine("Send Ctrl+R");
            // Checks focus again right before typing, since it can change between activation and
            // the keystrokes.
            if (rendererProcess.MainWindowHandle == IntPtr.Zero ||
                GetForegroundWindow() != rendererProcess.MainWindowHandle)
               throw new Exception("Vantage lost focus before Ctrl+R");
            try
            {
               FlaUI.Core.Input.Keyboard.Press(
                  FlaUI.Core.WindowsAPI.VirtualKeyShort.CONTROL);
               // Set as soon as Ctrl is down, so even if pressing R fails the shortcut is not sent
               // a second time.
               shortcutSent = true;
               FlaUI.Core.Input.Keyboard.Press(
                  FlaUI.Core.WindowsAPI.VirtualKeyShort.KEY_R);
            }
            finally
            {
               // The nested finally releases Ctrl even if releasing R throws, so no modifier is
               // left held down.
               try
               {
                  FlaUI.Core.Input.Keyboard.Release(
                     FlaUI.Core.WindowsAPI.VirtualKeyShort.KEY_R);
               }
               finally
               {
                  FlaUI.Core.Input.Keyboard.Release(
                     FlaUI.Core.WindowsAPI.VirtualKeyShort.CONTROL);
               }
            }

            // Here primaryButton is accepted too; throwing "try again" lets the retry loop wait
            // for the queue to open.
            startBtn = FindStartBtn(window, true);
            if (startBtn == null)
               throw new Exception("try again");
         }, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(1));

         vantageClosed = localVantageClosed;
         return startBtn;
      }

      static void ConfigureRedirectedConsoleOutput()
      {
         // Avoid the host console code page without changing the process-wide
         // code page.
         var utf8 = new System.Text.UTF8Encoding(false);
         // UTF8Encoding(false) writes no byte-order mark; AutoFlush sends each write to the
         // redirected stream at once.
         System.Console.SetOut(new System.IO.StreamWriter(
            System.Console.OpenStandardOutput(), utf8)
         {
            AutoFlush = true
         });
         System.Console.SetError(new System.IO.StreamWriter(
            System.Console.OpenStandardError(), utf8)
         {
            AutoFlush = true
         });
      }

      /// <summary>
      /// Asks for per-monitor DPI awareness through progressively older Windows APIs, falling back
      /// to SetProcessDPIAware when the newer functions or their library are unavailable. This
      /// keeps screen coordinates from UI Automation and mouse input in the same pixel space.
      /// </summary>
      static void EnableDpiAwareness()
      {
         try
         {
            // A false return, or a missing entry point, moves on to the next API.
            if (SetProcessDpiAwarenessContext(new IntPtr(-4)))
               return;
         }
         catch (EntryPointNotFoundException)
         {
         }
         try
         {
            // PROCESS_PER_MONITOR_DPI_AWARE.
            if (SetProcessDpiAwareness(2) == 0)
               return;
         }
         catch (DllNotFoundException)
         {
         }
         catch (EntryPointNotFoundException)
         {
         }
         // Last resort; its result is not checked.
         SetProcessDPIAware();
      }
   }
}
