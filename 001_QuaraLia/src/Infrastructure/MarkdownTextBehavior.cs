/*
 * Renders markdown strings bound to a RichTextBox as FlowDocuments by two routes: a direct full
 * render while IsStreaming is false, and a throttled route while it is true that tries to append
 * only the new tail to the shown document before falling back to a full rebuild. Per-control state
 * sits in a weak table keyed by the RichTextBox and is shared by the property callbacks, the
 * throttle timer and both render methods. The first MarkdownText change also hooks mouse and
 * context-menu handlers that hit-test hyperlinks, fire their clicks, and record a right-clicked
 * link so ContextMenuOpening can prepend link rows. When IsStreaming turns false, the final text
 * gets a full render and the stream counters are logged.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Attached property for rendering markdown text into a RichTextBox.
/// Usage: &lt;RichTextBox local:MarkdownTextBehavior.MarkdownText="{Binding Message}" /&gt;
/// Uses MarkdownFlowDocumentRenderer to convert markdown to FlowDocument.
/// Clickable hyperlinks: WPF RichTextBox doesn't activate Hyperlink clicks
/// reliably by default, so we wire a PreviewMouseLeftButtonDown handler that does
/// hit-testing via TextPointer and fires Hyperlink.DoClick().
/// </summary>
public static class MarkdownTextBehavior
{
    // Per-element render state. Created lazily via GetOrCreateValue; collected with the RTB.
    private class RenderState
    {
        /// <summary>
        /// Created on the first deferred streaming render and then reused; its Tick stops it and
        /// flushes PendingText.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer? ThrottleTimer;
        /// <summary>
        /// Text behind the document now shown. Both render methods return early when the new text
        /// equals it, so setting it to null forces the next render.
        /// </summary>
        public string? LastRenderedText;
        /// <summary>
        /// Newest text seen while streaming and not yet rendered. A non-streaming render clears it,
        /// so a later flush has nothing to draw.
        /// </summary>
        public string? PendingText;
        public bool MouseHooked;
        /// <summary>
        /// Duration of the last streaming render. It feeds the throttle policy together with
        /// RenderClock, which RecordStreamRender restarts when each streaming render ends.
        /// </summary>
        public double LastRenderMs;
        public readonly System.Diagnostics.Stopwatch RenderClock = new();
        /// <summary>
        /// Document and source text that the delta route appends to; cleared whenever a full
        /// non-streaming render replaces the document.
        /// </summary>
        public FlowDocument? StreamDocument;
        public string? StreamText;
        /// <summary>
        /// Passed by ref to TryAppendTail and saved only when the append succeeds; zeroed after
        /// every full render.
        /// </summary>
        public int CommittedLineCount;
        public int CommittedBlockCount;
        /// <summary>
        /// Diagnostic counters, reported in the summary logged at stream end.
        /// </summary>
        public int RenderCount;
        public int MaxTextLen;
        public int LastTextLen;

        /// <summary>Reset per-stream counters. Called on IsStreaming false→true.</summary>
        public void ResetForNewStream()
        {
            RenderCount = 0; MaxTextLen = 0; LastTextLen = 0; LastRenderMs = 0;
            // Reset also stops the clock, so ScheduleStreamingRender sees double.MaxValue as the
            // time since the last render until the first render of the new stream.
            RenderClock.Reset();
            StreamDocument = null; StreamText = null;
            CommittedLineCount = 0; CommittedBlockCount = 0;
        }
    }

    /// <summary>Enables the DELTA_RENDER diagnostic log entries.</summary>
    public static bool DeltaRenderLoggingEnabled { get; set; } = true;

    // ==== DIAG instrumentation constants ====
    private const double RenderLogFloorMs = 8;
    /// <summary>
    /// Passed with RenderLogFloorMs to RenderInstrumentationPolicy.ShouldLog in RecordStreamRender.
    /// </summary>
    private const int RenderLogSampleEvery = 20;

    /// <summary>The attached markdown text. Bind this to the RichTextBox.</summary>
    public static readonly DependencyProperty MarkdownTextProperty =
        DependencyProperty.RegisterAttached(
            "MarkdownText",
            typeof(string),
            typeof(MarkdownTextBehavior),
            new PropertyMetadata(null, OnMarkdownTextChanged)
        );

    public static string? GetMarkdownText(DependencyObject obj) => (string?)obj.GetValue(MarkdownTextProperty);
    public static void SetMarkdownText(DependencyObject obj, string? value) => obj.SetValue(MarkdownTextProperty, value);

    /// <summary>When true, streaming deltas are applied without a full document rebuild.</summary>
    public static readonly DependencyProperty IsStreamingProperty =
        DependencyProperty.RegisterAttached(
            "IsStreaming",
            typeof(bool),
            typeof(MarkdownTextBehavior),
            new PropertyMetadata(false, OnIsStreamingChanged)
        );

    public static bool GetIsStreaming(DependencyObject obj) => (bool)obj.GetValue(IsStreamingProperty);
    public static void SetIsStreaming(DependencyObject obj, bool value) => obj.SetValue(IsStreamingProperty, value);

    /// <summary>When true, single line breaks become hard breaks.</summary>
    public static readonly DependencyProperty PreserveLineBreaksProperty =
        DependencyProperty.RegisterAttached(
            "PreserveLineBreaks",
            typeof(bool),
            typeof(MarkdownTextBehavior),
            new PropertyMetadata(false, OnPreserveLineBreaksChanged)
        );

    public static bool GetPreserveLineBreaks(DependencyObject obj) => (bool)obj.GetValue(PreserveLineBreaksProperty);
    public static void SetPreserveLineBreaks(DependencyObject obj, bool value) => obj.SetValue(PreserveLineBreaksProperty, value);

    // Per-element state — weak-referenced so a destroyed RichTextBox's state is collected with it.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RichTextBox, RenderState> _states = new();
    // Tag for dynamically-added context-menu items so we can remove them on re-open.
    private static readonly object DynamicItemTag = new();
    // Link target captured at right-click (PreviewMouseRightButtonDown) and consumed in
    // ContextMenuOpening. Stored per element as attached properties.
    private static readonly DependencyProperty CurrentLinkTargetProperty =
        DependencyProperty.RegisterAttached("CurrentLinkTarget", typeof(string), typeof(MarkdownTextBehavior), new PropertyMetadata(null));
    private static readonly DependencyProperty CurrentLinkIsWebProperty =
        DependencyProperty.RegisterAttached("CurrentLinkIsWeb", typeof(bool), typeof(MarkdownTextBehavior), new PropertyMetadata(false));

    // ==== WIRING / THROTTLE ====

    private static void OnMarkdownTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Callbacks ignore targets that are not a RichTextBox.
        if (d is not RichTextBox rtb) return;

        // Handlers are hooked on the first MarkdownText change; MouseHooked makes the hooking
        // happen once per control.
        var state = _states.GetOrCreateValue(rtb);
        EnsureHyperlinksClickable(rtb, state);

        // A null value becomes an empty string, so an empty document is rendered.
        var text = e.NewValue?.ToString() ?? "";

        // While streaming, only the newest text is kept; values replaced before the throttle fires
        // are never rendered.
        if (GetIsStreaming(rtb))
        {
            state.PendingText = text;
            ScheduleStreamingRender(rtb, state);
            return;
        }

        // Stopping a pending timer keeps a later tick from drawing older streaming text over this
        // full render.
        state.ThrottleTimer?.Stop();
        state.PendingText = null;
        RenderMarkdown(rtb, text);
    }

    /// <summary>Trailing throttle — single timer per element; the interval comes from StreamRenderThrottlePolicy.</summary>
    private static void ScheduleStreamingRender(RichTextBox rtb, RenderState state)
    {
        var pendingLen = state.PendingText?.Length ?? 0;
        // Double.MaxValue when the clock is not running, meaning no streaming render has finished
        // since the last reset.
        var sinceLastMs = state.RenderClock.IsRunning ? state.RenderClock.Elapsed.TotalMilliseconds : double.MaxValue;
        var delayMs = StreamRenderThrottlePolicy.NextIntervalMs(state.LastRenderMs, pendingLen, sinceLastMs);

        // A non-positive delay renders at once, skipping the timer.
        if (delayMs <= 0)
        {
            state.ThrottleTimer?.Stop();
            FlushStreamingRender(rtb, state);
            return;
        }

        if (state.ThrottleTimer is null)
        {
            state.ThrottleTimer = new System.Windows.Threading.DispatcherTimer();
            state.ThrottleTimer.Tick += (_, _) =>
            {
                state.ThrottleTimer!.Stop();
                FlushStreamingRender(rtb, state);
            };
        }
        // Trailing throttle: a running timer keeps its interval, and its tick renders whatever
        // PendingText holds then. With a 50 ms delay and texts arriving at 0, 10 and 20 ms, one
        // render of the third text happens at about 50 ms.
        if (!state.ThrottleTimer.IsEnabled)
        {
            // Math.Max keeps the interval at least 1 ms.
            state.ThrottleTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs));
            state.ThrottleTimer.Start();
        }
    }

    private static void FlushStreamingRender(RichTextBox rtb, RenderState state)
    {
        // Null when a full render has already taken over, so the flush does nothing.
        if (state.PendingText is not null)
            RenderStreamingDelta(rtb, state, state.PendingText);
    }

    private static void OnIsStreamingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb) return;
        var wasStreaming = (bool)e.OldValue;
        var nowStreaming = (bool)e.NewValue;

        // On false→true the counters are reset and the previous stream document is dropped, so the
        // first flush does a full render.
        if (!wasStreaming && nowStreaming)
            _states.GetOrCreateValue(rtb).ResetForNewStream();

        // STREAM END FLUSH: full-render the final text.
        if (wasStreaming && !nowStreaming)
        {
            // IsStreaming is already false here, so RenderMarkdown takes its non-streaming route
            // and records no timing. If the last flush already showed this exact text,
            // RenderMarkdown returns early and the streamed document stays.
            var state = _states.GetOrCreateValue(rtb);
            state.ThrottleTimer?.Stop();
            var finalText = GetMarkdownText(rtb) ?? "";
            state.PendingText = null;
            RenderMarkdown(rtb, finalText);
            // Release stream artifacts — the FlowDocument is rebuilt fresh on the next stream start.
            state.StreamDocument = null; state.StreamText = null;
            // Stopping the clock makes the next stream start with no elapsed time carried over.
            state.RenderClock.Reset();

            // ==== DIAG ====
            if (DeltaRenderLoggingEnabled && state.RenderCount > 0)
                DiagnosticLogger.Log("DELTA_RENDER",
                    $"summary renders={state.RenderCount} maxLen={state.MaxTextLen} lastLen={state.LastTextLen}");
        }
    }

    private static void OnPreserveLineBreaksChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Nulling LastRenderedText defeats the equality check, so the same text is rendered again
        // under the new line-break rule.
        if (d is not RichTextBox rtb) return;
        // Different preservation rules require a full re-render.
        _states.GetOrCreateValue(rtb).LastRenderedText = null;
        var text = GetMarkdownText(rtb) ?? "";
        RenderMarkdown(rtb, text);
    }

    /// <summary>
    /// Renders directly rather than through RenderMarkdown, so the stream fields are left as they
    /// are. Without application resources it returns with LastRenderedText still null, so the next
    /// render proceeds.
    /// </summary>
    public static void ForceRerender(RichTextBox rtb)
    {
        var state = _states.GetOrCreateValue(rtb);
        state.LastRenderedText = null;
        var text = GetMarkdownText(rtb) ?? "";
        if (Application.Current?.Resources is not { } res) return;
        rtb.Document = MarkdownFlowDocumentRenderer.Render(text, res, GetPreserveLineBreaks(rtb));
        state.LastRenderedText = text;
    }

    // ==== WIRING / THROTTLE (end) ====

    // ==== CLICK / CONTEXT MENU ====

    private static void EnsureHyperlinksClickable(RichTextBox rtb, RenderState state)
    {
        // The handlers are added once and are never removed.
        if (state.MouseHooked) return;
        state.MouseHooked = true;
        rtb.PreviewMouseLeftButtonDown += OnRtbPreviewMouseLeftButtonDown;
        rtb.PreviewMouseRightButtonDown += OnRtbPreviewMouseRightButtonDown;
        rtb.PreviewMouseMove += OnRtbPreviewMouseMove;
        rtb.ContextMenuOpening += OnRtbContextMenuOpening;
    }

    private static void OnRtbPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        // Hand over a hyperlink, IBeam elsewhere, using the same hit test as the clicks.
        rtb.Cursor = TryGetHyperlinkAtMouse(rtb, e) is not null ? Cursors.Hand : Cursors.IBeam;
    }

    private static void OnRtbPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        // Clicks that are not over a hyperlink fall through to normal RichTextBox handling.
        if (TryGetHyperlinkAtMouse(rtb, e) is not { } hyperlink) return;

        // Imperative fire — hyperlink is already resolved via the pointer position.
        try { hyperlink.DoClick(); } catch { }
        // Exceptions from DoClick are swallowed. Marking the event handled keeps the RichTextBox
        // from processing the click on a link.
        e.Handled = true;
    }

    private static void OnRtbPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        // A right-click away from a link clears the captured values, so no link rows appear.
        if (TryGetHyperlinkAtMouse(rtb, e) is not { } hyperlink)
        {
            SetCurrentLinkTarget(rtb, null);
            SetCurrentLinkIsWeb(rtb, false);
            return;
        }
        SetCurrentLinkTarget(rtb, GetLinkTarget(hyperlink));
        // Only links with a NavigateUri count as web links; every other hyperlink is treated as a
        // local path.
        SetCurrentLinkIsWeb(rtb, hyperlink.NavigateUri is not null);
    }

    private static Hyperlink? TryGetHyperlinkAtMouse(RichTextBox rtb, MouseEventArgs e)
    {
        // GetPositionFromPoint throws InvalidOperationException when layout is not current; that
        // case is treated as no link.
        try { return GetHyperlinkAt(rtb, e.GetPosition(rtb)); }
        catch (InvalidOperationException) { return null; }
    }

    private static void OnRtbContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The captured values are consumed and cleared, so a menu opened later without a
        // right-click over a link shows no link rows.
        if (sender is not RichTextBox rtb || rtb.ContextMenu is not { } menu) return;
        ApplyLinkMenu(menu.Items, GetCurrentLinkTarget(rtb), GetCurrentLinkIsWeb(rtb));
        SetCurrentLinkTarget(rtb, null);
        SetCurrentLinkIsWeb(rtb, false);
    }

    /// <summary>A link-specific context-menu row.</summary>
    internal readonly record struct LinkMenuEntry(string Header, LinkMenuAction Action, bool Enabled);

    /// <summary>
    /// One action per row kind; WireLinkMenuClick maps each to a click handler.
    /// </summary>
    internal enum LinkMenuAction { Open, ShowInFolder, CopyPath, CopyLink }

    /// <summary>Pure: which link rows to show for a clicked target. Web: Copy Link only.
    /// Local: Open, Show in Folder (enabled only when the target or its containing folder
    /// exists), Copy Path, plus Copy Link when the target differs from the resolved path.</summary>
    internal static IReadOnlyList<LinkMenuEntry> BuildLinkMenu(string target, bool isWebLink, string? resolvedPath, bool targetExists)
    {
        // Web links get a single Copy Link row.
        if (isWebLink)
            return [new LinkMenuEntry("Copy Link", LinkMenuAction.CopyLink, true)];

        // Open and Copy Path are always enabled; only Show in Folder depends on targetExists.
        var rows = new List<LinkMenuEntry>
        {
            new("Open", LinkMenuAction.Open, true),
            new("Show in Folder", LinkMenuAction.ShowInFolder, targetExists),
            new("Copy Path", LinkMenuAction.CopyPath, true),
        };
        // Example: target "notes/a.md" resolving to "C:\docs\notes\a.md" yields four rows. A
        // target already equal to its resolved path yields three.
        if (resolvedPath is null || !string.Equals(target, resolvedPath, StringComparison.Ordinal))
            rows.Add(new LinkMenuEntry("Copy Link", LinkMenuAction.CopyLink, true));
        return rows;
    }

    /// <summary>Drops the dynamic rows a previous open added, then prepends rows for the
    /// captured target.</summary>
    internal static void ApplyLinkMenu(ItemCollection items, string? target, bool isWebLink)
    {
        // Walks backward so removals don't shift indexes not yet visited. Rows are matched by
        // reference to DynamicItemTag, so the menu's own items stay.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i] is FrameworkElement { Tag: var tag } && ReferenceEquals(tag, DynamicItemTag))
                items.RemoveAt(i);
        }
        // With no captured target, only the old dynamic rows are removed.
        if (string.IsNullOrEmpty(target)) return;
        // Web links are not resolved, so resolvedPath stays null for them.
        string? resolvedPath = null;
        if (!isWebLink)
            resolvedPath = MarkdownFlowDocumentRenderer.TryResolveLocalPath(target);
        bool targetExists = false;
        if (resolvedPath is not null)
        {
            // Also true when only the parent folder exists, which matches the folder fallback in
            // ShowInFolder.
            targetExists = File.Exists(resolvedPath) || Directory.Exists(resolvedPath);
            var parent = Path.GetDirectoryName(resolvedPath);
            if (!targetExists && !string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                targetExists = true;
        }
        var rows = BuildLinkMenu(target, isWebLink, resolvedPath, targetExists);
        // Rows are inserted at the top in order, followed by a tagged separator so the next open
        // removes it too.
        var index = 0;
        foreach (var row in rows)
        {
            var item = new MenuItem { Header = row.Header, Tag = DynamicItemTag, IsEnabled = row.Enabled };
            // Disabled rows get no Click handler.
            if (row.Enabled) WireLinkMenuClick(item, row.Action, target, resolvedPath);
            items.Insert(index++, item);
        }
        items.Insert(index, new Separator { Tag = DynamicItemTag });
    }

    /// <summary>
    /// Each handler captures the target and resolved path from this menu open.
    /// </summary>
    private static void WireLinkMenuClick(MenuItem item, LinkMenuAction action, string target, string? resolvedPath)
    {
        switch (action)
        {
            case LinkMenuAction.Open:
                // Open goes by the raw target, not by resolvedPath.
                item.Click += (_, _) => MarkdownFlowDocumentRenderer.OpenLocalPath(target);
                break;
            case LinkMenuAction.ShowInFolder:
                item.Click += (_, _) => ShowInFolder(resolvedPath);
                break;
            case LinkMenuAction.CopyPath:
                // Falls back to the raw target when the path did not resolve.
                item.Click += (_, _) => CopyToClipboard(resolvedPath ?? target);
                break;
            case LinkMenuAction.CopyLink:
                item.Click += (_, _) => CopyToClipboard(target);
                break;
        }
    }

    /// <summary>Explorer /select, when the target exists; folder view when only its containing
    /// folder does.</summary>
    private static void ShowInFolder(string? resolvedPath)
    {
        // Nothing happens for an unresolved path.
        if (string.IsNullOrEmpty(resolvedPath)) return;
        try
        {
            if (File.Exists(resolvedPath) || Directory.Exists(resolvedPath))
            {
                // "/select," with a quoted path opens the folder and highlights the item.
                // UseShellExecute false starts the explorer executable directly.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SystemPaths.ExplorerExe)
                {
                    Arguments = "/select," + QuoteExplorerArg(resolvedPath),
                    UseShellExecute = false
                });
                return;
            }
            // Otherwise the parent folder is opened; when neither exists, nothing is started.
            var directory = Path.GetDirectoryName(resolvedPath);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SystemPaths.ExplorerExe)
                {
                    Arguments = QuoteExplorerArg(directory),
                    UseShellExecute = false
                });
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown.
            DiagnosticLogger.Log("EXPLORER", $"Show in folder failed: {ex.Message}");
        }
    }

    /// <summary>Quotes a path for explorer.exe. A path that still ends in a separator after
    /// trimming (a drive root) gets the separator doubled so it doesn't escape the closing quote.</summary>
    internal static string QuoteExplorerArg(string path)
    {
        // Example: "D:\Docs\" trims to "D:\Docs" and becomes "\"D:\Docs\"". A drive root "C:\"
        // keeps its separator, which is doubled to "C:\\", so the backslash can't escape the
        // closing quote.
        path = Path.TrimEndingDirectorySeparator(path);
        if (path.EndsWith(Path.DirectorySeparatorChar))
            path += Path.DirectorySeparatorChar;
        return "\"" + path + "\"";
    }

    private static void CopyToClipboard(string text)
    {
        // Clipboard.SetText can throw ExternalException while another process holds the clipboard;
        // that failure is logged only.
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            DiagnosticLogger.Log("CLIPBOARD", $"Clipboard write failed: {ex.Message}");
        }
    }

    /// <summary>Hit-test the RTB at (x, y) for a Hyperlink. Uses GetPositionFromPoint + walks
    /// up the logical tree of the TextElement to find the enclosing Hyperlink. Returns null if
    /// the point isn't over a hyperlink.</summary>
    private static Hyperlink? GetHyperlinkAt(RichTextBox rtb, System.Windows.Point point)
    {
        // With snapToText false, the result is null when the point is not over text.
        var tp = rtb.GetPositionFromPoint(point, false);
        if (tp == null) return null;

        // tp.Parent is a DependencyObject wrapping the run/inline; walk up.
        DependencyObject? current = tp.Parent;
        // Walking logical parents finds the link even from a nested inline, such as bold text
        // inside it.
        while (current != null)
        {
            if (current is Hyperlink h) return h;
            current = LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    private static string GetLinkTarget(Hyperlink h)
    {
        // With a NavigateUri the absolute URI is the target; otherwise the link's visible text is
        // used as the target.
        if (h.NavigateUri is not null)
            return h.NavigateUri.AbsoluteUri;
        var range = new System.Windows.Documents.TextRange(h.ContentStart, h.ContentEnd);
        return range.Text ?? "";
    }

    // Attached property wrappers — private because XAML uses MarkdownTextProperty only.
    private static string? GetCurrentLinkTarget(DependencyObject o) => (string?)o.GetValue(CurrentLinkTargetProperty);
    private static void SetCurrentLinkTarget(DependencyObject o, string? v) => o.SetValue(CurrentLinkTargetProperty, v);
    private static bool GetCurrentLinkIsWeb(DependencyObject o) => (bool)o.GetValue(CurrentLinkIsWebProperty);
    private static void SetCurrentLinkIsWeb(DependencyObject o, bool v) => o.SetValue(CurrentLinkIsWebProperty, v);

    // ==== CLICK / CONTEXT MENU (end) ====

    // ==== RENDER ====

    private static void RenderMarkdown(RichTextBox rtb, string text)
    {
        var state = _states.GetOrCreateValue(rtb);
        // Identical text is skipped; callers force a render by nulling LastRenderedText first.
        if (text == state.LastRenderedText) return;

        // Earlier length, used only for deltaChars in the log.
        var prevLen = state.LastRenderedText?.Length ?? 0;

        // Without application resources nothing is rendered and LastRenderedText is not updated,
        // so a later call retries.
        if (Application.Current?.Resources is not { } res) return;

        state.LastRenderedText = text;

        // Timing runs only when IsStreaming is true, for example when PreserveLineBreaks changes
        // mid-stream.
        var isStreaming = GetIsStreaming(rtb);
        var sw = isStreaming ? System.Diagnostics.Stopwatch.StartNew() : null;

        rtb.Document = MarkdownFlowDocumentRenderer.Render(
            text, res, preserveLineBreaks: GetPreserveLineBreaks(rtb));

        // A full rebuild invalidates the stream delta state — the next streaming flush
        // re-seeds the committed prefix.
        state.StreamDocument = null;
        // After this reset, canDelta is false on the next streaming flush, so it does a full
        // render that becomes the new delta base.
        state.StreamText = null;
        state.CommittedLineCount = 0;
        state.CommittedBlockCount = 0;

        // Non-streaming renders return without recording timing.
        if (sw is null) return;
        sw.Stop();
        RecordStreamRender(state, text, prevLen, sw.Elapsed.TotalMilliseconds, isStreaming);
    }

    private static void RenderStreamingDelta(RichTextBox rtb, RenderState state, string text)
    {
        // Unchanged text is not rendered again.
        if (text == state.LastRenderedText) return;

        var prevLen = state.LastRenderedText?.Length ?? 0;

        if (Application.Current?.Resources is not { } res) return;

        var preserveLineBreaks = GetPreserveLineBreaks(rtb);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Appending needs a base document and its text, no preserved line breaks, and the control
        // still showing that same document. Any other assignment to rtb.Document, such as
        // ForceRerender, breaks the reference match.
        var canDelta = state.StreamDocument is not null
            && state.StreamText is not null
            && !preserveLineBreaks
            && ReferenceEquals(rtb.Document, state.StreamDocument);

        var appended = false;

        if (canDelta) {
            // Locals take the ref updates, so a failed append leaves the committed counts
            // untouched.
            var lineCount = state.CommittedLineCount;
            var blockCount = state.CommittedBlockCount;
            appended = MarkdownFlowDocumentRenderer.TryAppendTail(
                state.StreamDocument!,
                state.StreamText!,
                text,
                res,
                preserveLineBreaks,
                ref lineCount,
                ref blockCount);

            if (appended) {
                state.CommittedLineCount = lineCount;
                state.CommittedBlockCount = blockCount;
            }
        }

        // The fallback full render becomes the new base with zero committed lines and blocks.
        if (!appended) {
            var doc = MarkdownFlowDocumentRenderer.Render(text, res, preserveLineBreaks);
            rtb.Document = doc;
            state.StreamDocument = doc;
            state.CommittedLineCount = 0;
            state.CommittedBlockCount = 0;
        }

        // Updated on both routes, so StreamText always matches the text behind StreamDocument.
        state.StreamText = text;
        state.LastRenderedText = text;
        sw.Stop();
        RecordStreamRender(state, text, prevLen, sw.Elapsed.TotalMilliseconds, isStreaming: true);
    }

    /// <summary>DIAG instrumentation — updates RenderState counters + emits sampled summary
    /// via DiagnosticLogger.Log("DELTA_RENDER", ...).</summary>
    private static void RecordStreamRender(RenderState state, string text, int prevLen, double elapsedMs, bool isStreaming)
    {
        // Guard; only streaming renders count.
        if (!isStreaming) return;
        // The duration and the restarted clock drive the next throttle interval.
        state.LastRenderMs = elapsedMs;
        state.RenderClock.Restart();
        state.RenderCount++;
        if (text.Length > state.MaxTextLen) state.MaxTextLen = text.Length;
        state.LastTextLen = text.Length;

        // ==== DIAG ====
        if (DeltaRenderLoggingEnabled && RenderInstrumentationPolicy.ShouldLog(
                isStreaming, elapsedMs, text.Length,
                state.RenderCount,
                RenderLogFloorMs, RenderLogSampleEvery))
        {
            // deltaChars is negative when the text got shorter.
            DiagnosticLogger.Log("DELTA_RENDER",
                $"len={text.Length} deltaChars={text.Length - prevLen} ms={elapsedMs:F1} streaming={isStreaming}");
        }
    }
}
