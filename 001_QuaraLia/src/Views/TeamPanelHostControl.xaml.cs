/*
 * Routes mouse-wheel input inside the team panel and handles how the panel is closed in its two
 * hosts. The host control leaves wheel input over the log box to the log box. The nearest inner
 * ScrollViewer takes the wheel while it can still move that way. Otherwise the outer page viewer
 * scrolls by the same line-based amount. When the host becomes hidden and the view model reports
 * the team panel not visible, the host exits All projects mode. The standalone window turns
 * closing and Escape into hiding through the view model's hide command, unless AllowClose is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaraLia.ViewModels;

namespace QuaraLia.Views
{
    /// <summary>
    /// Team panel host. Hiding it while the team panel is no longer visible exits All projects.
    /// Inner scroll viewers take the wheel until they reach their edge; then the page
    /// <see cref="TeamScrollViewer"/> scrolls. The log box scrolls itself.
    /// </summary>
    public partial class TeamPanelHostControl : UserControl
    {
        public TeamPanelHostControl()
        {
            InitializeComponent();
        }

        private void HostRoot_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Both checks are needed: a hide while IsTeamPanelVisible is still true leaves All
            // projects mode as it is.
            if (e.NewValue is false
                && DataContext is TabHostViewModel tabHost
                && !tabHost.IsTeamPanelVisible)
            {
                tabHost.ExitAllProjectsMode();
            }
        }

        /// <summary>
        /// Wheel over the log box is left to the log box. Wheel over another inner scroller
        /// scrolls it while it can move in that direction; otherwise the page scrolls.
        /// </summary>
        private void TeamScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var teamScroll = (ScrollViewer)sender;

            // OriginalSource is the innermost element under the pointer; if it is not a
            // DependencyObject, the wheel goes straight to the page.
            if (e.OriginalSource is DependencyObject src)
            {
                // Returning without setting Handled lets the log box run its own wheel scrolling.
                if (IsWithinNamedElement(src, "LogTextBox", teamScroll))
                    return;

                // An inner viewer with ScrollableHeight 0 has nothing to scroll, so it is treated
                // as absent and the page scrolls.
                if (FindInnerScrollViewer(src, teamScroll) is { } inner && inner.ScrollableHeight > 0)
                {
                    bool scrollingUp = e.Delta > 0;
                    bool innerAtTop = inner.VerticalOffset <= 0;
                    bool innerAtBottom = inner.VerticalOffset >= inner.ScrollableHeight;

                    // Positive Delta means wheel up. The inner viewer takes the event only while
                    // it can still move in that direction; at its edge the event falls through to
                    // the page.
                    if ((scrollingUp && !innerAtTop) || (!scrollingUp && !innerAtBottom))
                    {
                        int lines = SystemParameters.WheelScrollLines;
                        if (lines is <= 0 or > 100) lines = 3;
                        const double deltaPerLine = 16;
                        // Worked example: one notch gives Delta 120 and, with 3 lines, 120/120 × 3
                        // × 16 = 48 px. The value is subtracted, so wheel up lowers the offset
                        // toward the top. A system setting of zero or below, or above 100, falls
                        // back to 3 lines.
                        double scrollPx = (e.Delta / 120.0) * lines * deltaPerLine;
                        inner.ScrollToVerticalOffset(inner.VerticalOffset - scrollPx);
                        // Handling the preview event stops the bubbling MouseWheel, so the same
                        // notch is not scrolled a second time.
                        e.Handled = true;
                        return;
                    }
                }
            }

            {
                int lines = SystemParameters.WheelScrollLines;
                if (lines is <= 0 or > 100) lines = 3;
                const double deltaPerLine = 16;
                double outerScrollPx = (e.Delta / 120.0) * lines * deltaPerLine;
                // The page scrolls by the same formula and marks the event handled, so inner
                // viewers sitting at their edge do not also react.
                teamScroll.ScrollToVerticalOffset(teamScroll.VerticalOffset - outerScrollPx);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up from node using the visual parent, or the logical parent when a
        /// FrameworkElement has no visual parent. It stops before stopAt, so the page viewer itself
        /// is never returned; null means none was found.
        /// </summary>
        private static ScrollViewer? FindInnerScrollViewer(DependencyObject? node, DependencyObject stopAt)
        {
            while (node is not null && node != stopAt)
            {
                if (node is ScrollViewer sv)
                    return sv;
                DependencyObject? visualParent = System.Windows.Media.VisualTreeHelper.GetParent(node);
                node = visualParent ?? (node is FrameworkElement fe ? LogicalTreeHelper.GetParent(fe) : null);
            }
            return null;
        }

        /// <summary>
        /// Uses the same upward walk as FindInnerScrollViewer and compares Name exactly; true only
        /// if a matching element lies below stopAt.
        /// </summary>
        private static bool IsWithinNamedElement(DependencyObject? node, string name, DependencyObject stopAt)
        {
            while (node is not null && node != stopAt)
            {
                if (node is FrameworkElement fe && fe.Name == name)
                    return true;
                DependencyObject? visualParent = System.Windows.Media.VisualTreeHelper.GetParent(node);
                node = visualParent ?? (node is FrameworkElement fe2 ? LogicalTreeHelper.GetParent(fe2) : null);
            }
            return false;
        }
    }

    /// <summary>
    /// Standalone window for the team panel. Unless <see cref="AllowClose"/> is set,
    /// closing only hides the window and the team panel.
    /// </summary>
    public partial class TeamPanelWindow : Window
    {
        /// <summary>
        /// Must be set to true before calling Close for the window to really close; otherwise
        /// OnClosing cancels the close.
        /// </summary>
        public bool AllowClose { get; set; }

        public TeamPanelWindow(TabHostViewModel tabHost)
        {
            InitializeComponent();
            DataContext = tabHost;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (AllowClose)
                return;

            // Cancelling keeps the window instance alive so it can be shown again. Running the
            // hide command keeps the view model's panel state in step with the hidden window.
            e.Cancel = true;
            Hide();

            if (DataContext is TabHostViewModel tabHost)
                tabHost.HideTeamPanelCommand.Execute(null);
        }

        private void TeamPanelWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            // Escape inside any text box is left to the text box rather than hiding the panel.
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
                return;

            if (DataContext is TabHostViewModel tabHost)
            {
                tabHost.HideTeamPanelCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
