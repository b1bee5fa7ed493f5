// Stand-in for FlaUI.UIA2, which no package registry here serves. Windows UI Automation (UIA2)
// does not exist on this host, so every member says so by throwing NotSupportedException.
using System;
using System.Drawing;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.EventHandlers;
using FlaUI.Core.Identifiers;

namespace FlaUI.UIA2
{
    public class UIA2Automation : AutomationBase
    {
        /// <summary>
        /// Unlike FlaUI, whose UIA2Automation builds real property, event, pattern and text
        /// attribute libraries here, this stub passes null and an empty pattern library.
        /// </summary>
        public UIA2Automation()
            : base(null, null, new NoPatternLibrary(), null)
        {
        }

        internal static NotSupportedException Unavailable()
        {
            return new NotSupportedException("Windows UI Automation (UIA2) is not available on this host.");
        }

        public override AutomationType AutomationType => AutomationType.UIA2;
        public override object NotSupportedValue => throw Unavailable();
        public override object MixedAttributeValue => throw Unavailable();
        public override ITreeWalkerFactory TreeWalkerFactory => throw Unavailable();
        public override TimeSpan TransactionTimeout { get => throw Unavailable(); set => throw Unavailable(); }
        public override TimeSpan ConnectionTimeout { get => throw Unavailable(); set => throw Unavailable(); }
        public override ConnectionRecoveryBehaviorOptions ConnectionRecoveryBehavior { get => throw Unavailable(); set => throw Unavailable(); }
        public override CoalesceEventsOptions CoalesceEvents { get => throw Unavailable(); set => throw Unavailable(); }
        public override AutomationElement GetDesktop() => throw Unavailable();
        public override AutomationElement FromPoint(Point point) => throw Unavailable();
        public override AutomationElement FromHandle(IntPtr hwnd) => throw Unavailable();
        public override AutomationElement FocusedElement() => throw Unavailable();
        public override FocusChangedEventHandlerBase RegisterFocusChangedEvent(Action<AutomationElement> action) => throw Unavailable();
        public override void UnregisterFocusChangedEvent(FocusChangedEventHandlerBase eventHandler) => throw Unavailable();
        public override void UnregisterAllEvents() => throw Unavailable();
        public override bool Compare(AutomationElement element1, AutomationElement element2) => throw Unavailable();
    }

    // AutomationBase reads AllForCurrentFramework in its constructor: no pattern exists here.
    internal class NoPatternLibrary : IPatternLibrary
    {
        /// <summary>
        /// Empty here; in FlaUI the UIA2 pattern library lists the patterns UIA2 supports.
        /// </summary>
        public PatternId[] AllForCurrentFramework => new PatternId[0];
        public PatternId AnnotationPattern => throw UIA2Automation.Unavailable();
        public PatternId DockPattern => throw UIA2Automation.Unavailable();
        public PatternId DragPattern => throw UIA2Automation.Unavailable();
        public PatternId DropTargetPattern => throw UIA2Automation.Unavailable();
        public PatternId ExpandCollapsePattern => throw UIA2Automation.Unavailable();
        public PatternId GridItemPattern => throw UIA2Automation.Unavailable();
        public PatternId GridPattern => throw UIA2Automation.Unavailable();
        public PatternId InvokePattern => throw UIA2Automation.Unavailable();
        public PatternId ItemContainerPattern => throw UIA2Automation.Unavailable();
        public PatternId LegacyIAccessiblePattern => throw UIA2Automation.Unavailable();
        public PatternId MultipleViewPattern => throw UIA2Automation.Unavailable();
        public PatternId ObjectModelPattern => throw UIA2Automation.Unavailable();
        public PatternId RangeValuePattern => throw UIA2Automation.Unavailable();
        public PatternId ScrollItemPattern => throw UIA2Automation.Unavailable();
        public PatternId ScrollPattern => throw UIA2Automation.Unavailable();
        public PatternId SelectionItemPattern => throw UIA2Automation.Unavailable();
        public PatternId SelectionPattern => throw UIA2Automation.Unavailable();
        public PatternId SpreadsheetItemPattern => throw UIA2Automation.Unavailable();
        public PatternId SpreadsheetPattern => throw UIA2Automation.Unavailable();
        public PatternId StylesPattern => throw UIA2Automation.Unavailable();
        public PatternId SynchronizedInputPattern => throw UIA2Automation.Unavailable();
        public PatternId TableItemPattern => throw UIA2Automation.Unavailable();
        public PatternId TablePattern => throw UIA2Automation.Unavailable();
        public PatternId Text2Pattern => throw UIA2Automation.Unavailable();
        public PatternId TextChildPattern => throw UIA2Automation.Unavailable();
        public PatternId TextEditPattern => throw UIA2Automation.Unavailable();
        public PatternId TextPattern => throw UIA2Automation.Unavailable();
        public PatternId TogglePattern => throw UIA2Automation.Unavailable();
        public PatternId Transform2Pattern => throw UIA2Automation.Unavailable();
        public PatternId TransformPattern => throw UIA2Automation.Unavailable();
        public PatternId ValuePattern => throw UIA2Automation.Unavailable();
        public PatternId VirtualizedItemPattern => throw UIA2Automation.Unavailable();
        public PatternId WindowPattern => throw UIA2Automation.Unavailable();
    }
}
