/*
 * Finds and drives D5's Render Queue through UI Automation, with image-based checks and clicks as
 * a fallback. FindRenderQueueWindowInD5 picks a tree shape by renderer version, and the checkbox
 * and Render-button finders then walk a fixed child path inside it, falling back to text matching.
 * The render-start checks combine button and label text with changes in the output folder. The
 * Wait helpers poll on a deadline, and the update-dialog code clicks Cancel only when the dialog's
 * layout makes the target clear.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Collections;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.Core.Input;
using FlaUI.Core.Tools;
using FlaUI.UIA2;



namespace AutoVantage
{
	internal partial class Program
	{
		/// <summary>
		/// A null rendererVersion is handled like the newest layout. From 3.0, a child window
		/// matched by IsD5RenderQueueWindow is tried first; below 3.1 (or with no version), a
		/// Window whose Name contains "renderQueue" is the fallback. The result is that window's
		/// first grandchild. A version comparing below 3.0, such as "2.9", instead takes the first
		/// Custom element named with "Render: queue".
		/// </summary>
		private static AutomationElement FindRenderQueueWindowInD5(Window windowD5, string rendererVersion)
		{
			AutomationElement rq = null;
			if (rendererVersion == null || CompareVersions(rendererVersion, "3.0") >= 0)
			{
				AutomationElement customWindow = FindD5ChildWindow(windowD5, IsD5RenderQueueWindow);

				if (customWindow == null && (rendererVersion == null || CompareVersions(rendererVersion, "3.1") < 0))
				{
					customWindow = windowD5
						.FindAllDescendants(cf => cf.ByControlType(ControlType.Window))
						.FirstOrDefault(el => !string.IsNullOrEmpty(el.Name) && el.Name.Contains("renderQueue"));
				}

				// If either first-child level is missing, the result is null, and the "not found"
				// path is logged.
				rq = customWindow
					?.FindFirstChild()
					?.FindFirstChild();
			}
			else
			{
				rq = windowD5
					.FindAllDescendants(cf => cf.ByControlType(ControlType.Custom))
					.FirstOrDefault(el => !string.IsNullOrEmpty(el.Name) && el.Name.Contains("Render: queue"));
			}

			if (rq != null)
			{
				Console.WriteLine("FindRenderQueueWindowInD5: found! Name=" + rq.Name);
			}
			else
			{
				Console.WriteLine("FindRenderQueueWindowInD5: not found");
			}

			return rq;
		}

		/// <summary>
		/// Returns the first non-empty text found, in this order: the element's Name, then a direct
		/// Text child's Name, then the first Text descendant at any depth. That last lookup may
		/// still yield null or an empty string.
		/// </summary>
		private static string GetElementTextOrNull(AutomationElement element)
		{
			if (element == null)
			{
				return null;
			}

			if (!string.IsNullOrEmpty(element.Name))
			{
				return element.Name;
			}

			// The direct child is checked before the full descendant search, so a top-level label
			// wins over deeper text.
			var labelTextChild = element.FindFirstChild(cf => cf.ByControlType(ControlType.Text));
			if (labelTextChild != null && !string.IsNullOrEmpty(labelTextChild.Name))
			{
				return labelTextChild.Name;
			}

			return element.FindFirstDescendant(cf => cf.ByControlType(ControlType.Text))?.Name;
		}

		private static string DescribeAutomationElement(AutomationElement element)
		{
			if (element == null)
			{
				return "(null)";
			}

			// Each property is read separately, so one property that throws or is unsupported does
			// not lose the others from the description.
			string text = SafeReadAutomationValue(() => GetElementTextOrNull(element));
			string name = SafeReadAutomationValue(() => element.Name);
			string automationId = SafeReadAutomationValue(() => element.AutomationId);
			string className = SafeReadAutomationValue(() => element.ClassName);
			string controlType = SafeReadAutomationValue(() => element.ControlType.ToString());

			return $"Name='{name}', Text='{text}', ControlType='{controlType}', ClassName='{className}', AutomationId='{automationId}'";
		}

		/// <summary>
		/// A null from the getter becomes an empty string, and any exception becomes a marker
		/// string carrying its message. Callers therefore always get text back.
		/// </summary>
		private static string SafeReadAutomationValue(Func<string> getter)
		{
			try
			{
				return getter() ?? "";
			}
			catch (Exception ex)
			{
				return $"<unsupported:{ex.Message}>";
			}
		}

		/// <summary>
		/// For example, 20 elements with maxCount 8 prints entries [0] to [7], then "truncated 12
		/// more elements".
		/// </summary>
		private static void LogAutomationElements(string title, AutomationElement[] elements, int maxCount = 12)
		{
			if (elements == null)
			{
				Console.WriteLine($"{title}: (null)");
				return;
			}

			Console.WriteLine($"{title}: count={elements.Length}");
			for (int i = 0; i < elements.Length && i < maxCount; i++)
			{
				Console.WriteLine($"  [{i}] {DescribeAutomationElement(elements[i])}");
			}

			if (elements.Length > maxCount)
			{
				Console.WriteLine($"  ... truncated {elements.Length - maxCount} more elements");
			}
		}

		/// <summary>
		/// Logs, step by step, the same path the structural checkbox and button lookups use: child
		/// 1, then its child 2, then that element's first child, then that child's last child. A
		/// missing step shows as "(null)" from there on, instead of throwing.
		/// </summary>
		private static void LogD5RenderQueueStructure(AutomationElement renderQueueWindow)
		{
			if (renderQueueWindow == null)
			{
				Console.WriteLine("D5 Render Queue structure: window is null");
				return;
			}

			AutomationElement[] firstChildOfRenderQueue = renderQueueWindow.FindAllChildren();
			LogAutomationElements("D5 Render Queue top-level children", firstChildOfRenderQueue, 8);

			// ElementAtOrDefault gives null when there are fewer than two children, and the
			// null-conditional calls below then carry the null forward.
			AutomationElement secondPart = firstChildOfRenderQueue.ElementAtOrDefault(1);
			Console.WriteLine($"D5 Render Queue secondPart: {DescribeAutomationElement(secondPart)}");

			AutomationElement[] secondPartChildren = secondPart?.FindAllChildren();
			if (secondPartChildren != null)
			{
				LogAutomationElements("D5 Render Queue secondPart children", secondPartChildren, 8);
			}

			AutomationElement thirdElementOfSecondPart = secondPartChildren?.ElementAtOrDefault(2);
			Console.WriteLine($"D5 Render Queue thirdElementOfSecondPart: {DescribeAutomationElement(thirdElementOfSecondPart)}");

			AutomationElement firstChildOfThird = thirdElementOfSecondPart?.FindFirstChild();
			Console.WriteLine($"D5 Render Queue firstChildOfThird: {DescribeAutomationElement(firstChildOfThird)}");

			AutomationElement[] firstChildOfThirdChildren = firstChildOfThird?.FindAllChildren();
			if (firstChildOfThirdChildren != null)
			{
				LogAutomationElements("D5 Render Queue firstChildOfThird children", firstChildOfThirdChildren, 8);
			}

			AutomationElement finalBarOfRenderQueue = firstChildOfThirdChildren?.LastOrDefault();
			Console.WriteLine($"D5 Render Queue finalBarOfRenderQueue: {DescribeAutomationElement(finalBarOfRenderQueue)}");
		}

		/// <summary>
		/// A null element throws ArgumentNullException instead of producing an empty rectangle.
		/// Otherwise the element's BoundingRectangle is returned as is.
		/// </summary>
		private static System.Drawing.Rectangle GetSafeBoundingRectangle(AutomationElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException(nameof(element));
			}

			return element.BoundingRectangle;
		}

		private static AutomationElement FindD5UpdateDialog(AutomationBase automation)
		{
			// Only dialogs owned by a process named d5_launcher count. With no such process
			// running, null is returned without scanning the desktop.
			HashSet<int> d5ProcessIds = new HashSet<int>(Process.GetProcessesByName("d5_launcher").Select(p => p.Id));
			if (d5ProcessIds.Count == 0)
			{
				return null;
			}

			// Only top-level desktop windows with class UpdateMessageDlg are considered, and the
			// first one whose ProcessId is in the set is returned.
			AutomationElement[] candidates = automation.GetDesktop().FindAllChildren(cf => cf.ByClassName("UpdateMessageDlg"));
			return candidates.FirstOrDefault(w => d5ProcessIds.Contains(w.Properties.ProcessId.ValueOrDefault));
		}

		/// <summary>
		/// Returns NotFound when no dialog exists and Closed when the dialog disappears after the
		/// click. Every other outcome returns StillOpen, so the caller can try again later.
		/// </summary>
		private static D5UpdateDialogState TryDismissD5UpdateDialog(AutomationBase automation, IntPtr prevForegroundHwnd)
		{
			AutomationElement dialog = FindD5UpdateDialog(automation);
			if (dialog == null)
			{
				return D5UpdateDialogState.NotFound;
			}
			Console.WriteLine("Found D5 update dialog: " + DescribeAutomationElement(dialog));

			AutomationElement cancelButton = null;
			// The candidate names are tried in array order, and the first Text element that
			// matches one stops the search. The click target is that text's parent, not the text
			// itself.
			for (int i = 0; i < D5UpdateDialogCancelNames.Length; i++)
			{
				string name = D5UpdateDialogCancelNames[i];
				cancelButton = dialog.FindFirstDescendant(cf => cf.ByName(name).And(cf.ByControlType(ControlType.Text)));
				if (cancelButton != null)
				{
					break;
				}
			}
			AutomationElement cancelParent = cancelButton?.Parent;

			// If the parent also contains an update label, the centre of the parent could land on
			// that label instead of Cancel, so no click is made.
			bool updateButtonStillPresent =
				cancelParent != null &&
				cancelParent.FindAllDescendants(cf => cf.ByControlType(ControlType.Text))
					.Any(t => ElementTextEquals(t, D5UpdateDialogUpdateNames));

			if (cancelParent == null || updateButtonStillPresent)
			{
				Console.WriteLine("  Cancel button of D5 update dialog not found (yet). Skip clicking.");
				return D5UpdateDialogState.StillOpen;
			}

			System.Drawing.Rectangle bounds = GetSafeBoundingRectangle(cancelParent);
			// An empty or negative size means the element is not laid out on screen yet, so no
			// click is made.
			if (bounds.Width <= 0 || bounds.Height <= 0)
			{
				Console.WriteLine("  Cancel button of D5 update dialog has no on-screen area (yet). Skip clicking.");
				return D5UpdateDialogState.StillOpen;
			}

			IntPtr d5Hwnd = dialog.Properties.NativeWindowHandle.ValueOrDefault;
			// Integer centre of the parent: for example, bounds X=100, Y=200, W=80, H=30 give the
			// point (140, 215).
			System.Drawing.Point clickPoint = new System.Drawing.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
			Console.WriteLine("  Clicking Cancel of D5 update dialog at (" + clickPoint.X + ", " + clickPoint.Y + ").");
			// The cursor position is saved before the click and put back afterwards, whether or
			// not the click succeeds.
			Point mousePosition = Mouse.Position;
			bool clicked = ClickD5PointSafely(clickPoint, d5Hwnd, "Cancel of D5 update dialog", d5Hwnd);
			Mouse.Position = mousePosition;
			// A failed click returns at once, without waiting for the dialog to close.
			if (!clicked)
			{
				return D5UpdateDialogState.StillOpen;
			}

			// Polls every 300 ms for up to 5 s until FindD5UpdateDialog no longer finds a dialog.
			bool dialogClosed = Retry.WhileFalse(
					() => FindD5UpdateDialog(automation) == null,
					TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(300))
				.Result;
			Console.WriteLine(dialogClosed
				? "  Clicked Cancel of D5 update dialog. Dialog closed."
				: "  Clicked Cancel of D5 update dialog but it is still open. Will retry.");

			// Restore the window that was in the foreground before we made D5
			// the foreground app for this click.
			SetForegroundWindow(prevForegroundHwnd);

			return dialogClosed ? D5UpdateDialogState.Closed : D5UpdateDialogState.StillOpen;
		}
		/// <summary>
		/// Case-insensitive substring match; for example, the text "Cancel Rendering" matches the
		/// candidate "rendering". Empty candidates are skipped, and an element with no text never
		/// matches.
		/// </summary>
		private static bool ElementTextContains(AutomationElement element, params string[] candidates)
		{
			string text = GetElementTextOrNull(element);
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}

			return candidates.Any(candidate => !string.IsNullOrEmpty(candidate) && text.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>
		/// Only the element's text is trimmed, not the candidates: " Render " equals "render", but
		/// a candidate with spaces around it would never match.
		/// </summary>
		private static bool ElementTextEquals(AutomationElement element, params string[] candidates)
		{
			string text = GetElementTextOrNull(element);
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}

			return candidates.Any(candidate => !string.IsNullOrEmpty(candidate) && string.Equals(text.Trim(), candidate, StringComparison.OrdinalIgnoreCase));
		}
		/// <summary>
		/// Three strategies run in order: the fixed structural path, then a checkbox whose text
		/// contains "All", then the only checkbox if exactly one exists. If all three fail, the
		/// tree is logged and null is returned.
		/// </summary>
		private static AutomationElement FindD5RenderQueueSelectAllCheckbox(AutomationElement renderQueueWindow)
		{
			if (renderQueueWindow == null)
			{
				return null;
			}

			try
			{
				// The null-conditional chain stops at the first missing level. Exceptions from the
				// automation calls are caught so the fallbacks still run.
				AutomationElement selectAllChild = renderQueueWindow.FindAllChildren() // root
					.ElementAtOrDefault(1)? // secondPart
					.FindAllChildren().ElementAtOrDefault(2)? // thirdElementOfSecondPart
					.FindFirstChild()? // firstChild of third
					.FindFirstChild(); // top check box

				if (selectAllChild != null)
				{
					Console.WriteLine("D5 Render Queue structural checkbox: " + DescribeAutomationElement(selectAllChild));
					return selectAllChild;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("D5 Render Queue structural checkbox failed: " + ex.Message);
			}

			var checkBoxes = renderQueueWindow.FindAllDescendants(cf => cf.ByControlType(ControlType.CheckBox));
			// The match is a case-insensitive substring test, so "All" already covers "Select
			// All".
			var selectAllCheckBox = checkBoxes.FirstOrDefault(el => ElementTextContains(el, "All", "Select All"));
			if (selectAllCheckBox != null)
			{
				Console.WriteLine("D5 Render Queue selected checkbox by name: " + DescribeAutomationElement(selectAllCheckBox));
				return selectAllCheckBox;
			}

			// A single checkbox is accepted even when its text matches nothing. With two or more
			// unnamed checkboxes, the result is null.
			if (checkBoxes.Length == 1)
			{
				Console.WriteLine("D5 Render Queue selected only checkbox candidate: " + DescribeAutomationElement(checkBoxes[0]));
				return checkBoxes[0];
			}

			Console.WriteLine("D5 Render Queue checkbox not found by any method");
			LogD5RenderQueueStructure(renderQueueWindow);
			return null;
		}

		/// <summary>
		/// The button group is the last child of the same structural element the checkbox path
		/// reaches. Where the button sits inside the group depends on the version. If the
		/// structural path fails, the first Button whose trimmed text equals "Render" or "Cancel"
		/// is used.
		/// </summary>
		private static AutomationElement FindD5RenderQueueRenderButton(AutomationElement renderQueueWindow, string rendererVersion)
		{
			if (renderQueueWindow == null)
			{
				return null;
			}

			try
			{
				AutomationElement buttonGroup = renderQueueWindow.FindAllChildren() // root
					.ElementAtOrDefault(1)? // secondPart
					.FindAllChildren().ElementAtOrDefault(2)? // thirdElementOfSecondPart
					.FindFirstChild()? // firstChild of third
					.FindAllChildren().LastOrDefault(); // finalBarOfRenderQueue

				if (buttonGroup != null)
				{
					AutomationElement renderButton = null;
					// From "2.7" to "2.9" inclusive, the group's last child is the button itself;
					// for example, "2.8" takes this branch. Any other version, including null,
					// goes one level deeper to the first child of that last child.
					if (rendererVersion != null && CompareVersions(rendererVersion, "2.7") >= 0 && CompareVersions(rendererVersion, "2.9") <= 0)
					{
						renderButton = buttonGroup.FindAllChildren().LastOrDefault(); // render button
						Console.WriteLine("D5 Render Queue structural button (2.7-2.9): " + DescribeAutomationElement(renderButton));
					}
					else
					{
						renderButton = buttonGroup.FindAllChildren().LastOrDefault()?.FindFirstChild(); // render button
						Console.WriteLine("D5 Render Queue structural button (>=2.10): " + DescribeAutomationElement(renderButton));
					}

					if (renderButton != null)
					{
						return renderButton;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("D5 Render Queue structural button failed: " + ex.Message);
			}

			var buttons = renderQueueWindow.FindAllDescendants(cf => cf.ByControlType(ControlType.Button));
			// A Button reading either "Render" or "Cancel" is accepted, whichever comes first in
			// descendant order.
			var namedButton = buttons.FirstOrDefault(el => ElementTextEquals(el, "Render", "Cancel"));
			if (namedButton != null)
			{
				Console.WriteLine("D5 Render Queue selected button by text: " + DescribeAutomationElement(namedButton));
				return namedButton;
			}

			Console.WriteLine("D5 Render Queue render button not found by any method");
			LogD5RenderQueueStructure(renderQueueWindow);
			return null;
		}

		/// <summary>
		/// Attaches a new automation session on every call and disposes it afterwards. Three checks
		/// run in order: any button text containing an active-render name, then the structural
		/// render button's text, then any Text element mentioning rendering progress. Any exception
		/// is logged and counted as not started.
		/// </summary>
		private static bool IsD5RenderStarted(int processId, string rendererVersion)
		{
			try
			{
				using (Application d5App = Application.Attach(processId))
				using (AutomationBase automation = new UIA2Automation())
				{
					Window mainWindowD5 = d5App.GetMainWindow(automation);
					AutomationElement renderQueueWindow = FindRenderQueueWindowInD5(mainWindowD5, rendererVersion);
					if (renderQueueWindow == null)
					{
						return false;
					}

					if (renderQueueWindow.FindAllDescendants(cf => cf.ByControlType(ControlType.Button))
						.Any(button => ElementTextContains(button, D5RenderActiveNames)))
					{
						return true;
					}

					AutomationElement renderButton = FindD5RenderQueueRenderButton(renderQueueWindow, rendererVersion);
					if (renderButton != null && ElementTextContains(renderButton, D5RenderActiveNames))
					{
						return true;
					}

					return renderQueueWindow.FindAllDescendants(cf => cf.ByControlType(ControlType.Text))
						.Any(element => ElementTextContains(
							element,
							"Rendering",
							"In Progress",
							"Processing"));
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("D5 render-start verification through UI Automation failed: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Checks UI Automation first, then the output folder, once per second until one succeeds
		/// or the deadline passes. Both checks run at least once, even with a zero timeout.
		/// </summary>
		private static bool ConfirmD5RenderStarted(
			int processId,
			string rendererVersion,
			string outputFolder,
			Dictionary<string, D5VideoFileState> videosBeforeClick,
			TimeSpan timeout)
		{
			DateTime renderStartedByDeadline = DateTime.UtcNow + timeout;
			while (true)
			{
				if (IsD5RenderStarted(processId, rendererVersion))
				{
					Console.WriteLine("D5 render-start state confirmed through UI Automation.");
					return true;
				}

				if (HasD5VideoOutputAdvanced(outputFolder, videosBeforeClick))
				{
					Console.WriteLine("D5 render-start state confirmed by a new or changing output video.");
					return true;
				}

				if (DateTime.UtcNow >= renderStartedByDeadline)
				{
					return false;
				}

				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Returns false only when the image-based click itself fails. A click that is made but not
		/// confirmed within 30 s throws instead, so callers can tell "could not click" apart from
		/// "clicked without effect".
		/// </summary>
		private static bool TryStartD5RenderByImage(
			IntPtr mainWindowHandle,
			Rectangle? renderQueueBounds,
			int processId,
			string rendererVersion,
			string outputFolder,
			Dictionary<string, D5VideoFileState> videosBeforeClick)
		{
			if (!D5RenderImageFallback.TryClickRender(mainWindowHandle, renderQueueBounds))
			{
				return false;
			}

			if (ConfirmD5RenderStarted(
				processId,
				rendererVersion,
				outputFolder,
				videosBeforeClick,
				TimeSpan.FromSeconds(30)))
			{
				return true;
			}

			throw new Exception("OpenCV clicked D5 Render, but rendering was not confirmed within 30 seconds.");
		}

		/// <summary>
		/// Unless D5ImageOnly is set, UI Automation decides first. A found queue returns true even
		/// when its bounds cannot be read, and renderQueueBounds then stays null.
		/// </summary>
		private static bool IsD5RenderQueueOpen(
			int processId,
			string rendererVersion,
			IntPtr mainWindowHandle,
			out Rectangle? renderQueueBounds,
			bool thoroughImageCheck = true)
		{
			renderQueueBounds = null;
			if (!D5ImageOnly)
			{
				try
				{
					using (Application d5App = Application.Attach(processId))
					using (AutomationBase automation = new UIA2Automation())
					{
						Window mainWindow = d5App.GetMainWindow(automation);
						AutomationElement renderQueueWindow = FindRenderQueueWindowInD5(mainWindow, rendererVersion);
						if (renderQueueWindow != null)
						{
							try
							{
								renderQueueBounds = renderQueueWindow.BoundingRectangle;
							}
							catch (Exception ex)
							{
								Console.WriteLine("Could not read Render Queue bounds: " + ex.Message);
							}

							return true;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Render Queue UI Automation check failed: " + ex.Message);
				}
			}

			// This line is reached only when UI Automation found nothing or was skipped, so
			// renderQueueBounds is still null here.
			return D5RenderImageFallback.IsRenderQueueVisible(mainWindowHandle, renderQueueBounds, thoroughImageCheck);
		}

		private static bool WaitForD5RenderQueueOpen(
			int processId,
			string rendererVersion,
			IntPtr mainWindowHandle,
			TimeSpan timeout,
			out Rectangle? renderQueueBounds)
		{
			DateTime queueOpenByDeadline = DateTime.UtcNow + timeout;
			while (true)
			{
				// The deadline is checked before the probe, so only the final attempt asks for the
				// thorough image check. A zero timeout gives a single thorough attempt.
				bool lastAttempt = DateTime.UtcNow >= queueOpenByDeadline;
				if (IsD5RenderQueueOpen(
					processId,
					rendererVersion,
					mainWindowHandle,
					out renderQueueBounds,
					lastAttempt))
				{
					return true;
				}

				if (lastAttempt)
				{
					return false;
				}

				// Polls every 150 ms between attempts.
				Thread.Sleep(150);
			}
		}

		/// <summary>
		/// Returns the first state that is not Unknown, or whatever the final attempt reports,
		/// which may still be Unknown. checkboxCenter comes from the last call made.
		/// </summary>
		private static D5SelectAllState WaitForD5SelectAllState(
			IntPtr mainWindowHandle,
			Rectangle? renderQueueBounds,
			TimeSpan timeout,
			out System.Drawing.Point checkboxCenter)
		{
			DateTime stateCheckDeadline = DateTime.UtcNow + timeout;
			while (true)
			{
				bool lastAttempt = DateTime.UtcNow >= stateCheckDeadline;
				D5SelectAllState state = D5RenderImageFallback.GetSelectAllState(
					mainWindowHandle,
					renderQueueBounds,
					lastAttempt,
					out checkboxCenter);

				if (state != D5SelectAllState.Unknown || lastAttempt)
				{
					return state;
				}

				Thread.Sleep(150);
			}
		}

		/// <summary>
		/// A reading is trusted only when two consecutive samples agree and neither is Unknown. A
		/// trusted state that differs from stateBeforeClick is returned at once; for example, two
		/// matching new readings return after about 300 ms. Otherwise, the latest trusted state (or
		/// Unknown) is returned after the timeout.
		/// </summary>
		private static D5SelectAllState WaitForD5SelectAllStateAfterClick(
			IntPtr mainWindowHandle,
			Rectangle? renderQueueBounds,
			D5SelectAllState stateBeforeClick,
			TimeSpan timeout,
			out System.Drawing.Point checkboxCenter)
		{
			DateTime stateCheckDeadline = DateTime.UtcNow + timeout;
			D5SelectAllState latestClearlyDetectedState = D5SelectAllState.Unknown;
			// Stays Point.Empty until a trusted reading exists.
			checkboxCenter = System.Drawing.Point.Empty;
			D5SelectAllState previousReadableState = D5SelectAllState.Unknown;
			int samplesTaken = 0;
			do
			{
				samplesTaken++;
				Thread.Sleep(150);

				System.Drawing.Point latestCheckboxCenter;
				D5SelectAllState state = D5RenderImageFallback.GetSelectAllState(
					mainWindowHandle,
					renderQueueBounds,
					false,
					out latestCheckboxCenter);

				if (state != D5SelectAllState.Unknown && state == previousReadableState)
				{
					latestClearlyDetectedState = state;
					checkboxCenter = latestCheckboxCenter;

					if (state != stateBeforeClick)
					{
						return state;
					}
				}

				// Unknown is stored here too, so an Unknown sample between two equal readings
				// breaks the pair.
				previousReadableState = state;
			}
			while (DateTime.UtcNow < stateCheckDeadline || samplesTaken < 3);

			return latestClearlyDetectedState;
		}

		/// <summary>
		/// When D5 is not in the foreground and fewer than 5 retries have been used, this
		/// increments the caller's counter, waits 2 s and returns true. It returns false once D5 is
		/// in front or 5 retries have been spent, which adds at most 10 s of waiting in total.
		/// </summary>
		private static bool WaitForD5FocusRetry(IntPtr mainWindowHandle, ref int focusRetries, string what)
		{
			if (IsWindowInForeground(mainWindowHandle) || focusRetries >= 5)
			{
				return false;
			}

			focusRetries++;
			Console.WriteLine("D5 is not in front for " + what + "; trying again in 2s (" + focusRetries + "/5).");
			Thread.Sleep(2000);
			return true;
		}
	}
}
