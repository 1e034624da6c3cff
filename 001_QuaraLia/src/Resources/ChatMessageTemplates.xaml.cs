/*
 * Handles clicks and load events raised by controls inside chat message templates. Context-menu
 * handlers reach the message through the menu's PlacementTarget and find the nearest
 * IChatMessageHost by walking up the tree. They skip the action when the host reports
 * ActionsInert; otherwise they flip a flag on the MessageViewModel or ask the host to raise an
 * event. Diff text is rendered into a RichTextBox as coloured runs and rebuilt whenever
 * DiffSegments changes. Attachment thumbnails and previews load images from disk only after
 * checking the extension and that the file exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;
using QuaraLia.ViewModels;
using QuaraLia.Views;

namespace QuaraLia.Resources;

/// <summary>
/// Code-behind for ChatMessageTemplates.xaml: event handlers for the
/// controls defined in the message templates.
/// </summary>
public partial class ChatMessageTemplates
{
    /// <summary>
    /// Compared case-insensitively, so "photo.PNG" passes; a thumbnail loads only when its file
    /// ends in one of these six extensions.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
    };

    public ChatMessageTemplates() => InitializeComponent();

    /// <summary>
    /// Walks up from start to the first ancestor that implements IChatMessageHost, returning null
    /// if none is found. When the visual parent is null, as at the root of a popup's separate tree,
    /// it steps to the logical Parent or else the TemplatedParent so the search can cross out of
    /// that tree.
    /// </summary>
    private static IChatMessageHost? FindHost(DependencyObject? start)
    {
        DependencyObject? current = start;
        while (current != null)
        {
            if (current is IChatMessageHost host)
                return host;
            DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(current);
            if (parent == null && current is FrameworkElement fe)
                parent = fe.Parent ?? fe.TemplatedParent;
            current = parent;
        }
        return null;
    }

    /// <summary>
    /// A context menu lives in its own tree, so the message is found from the menu's
    /// PlacementTarget by walking visual parents until one has a MessageViewModel as DataContext.
    /// The walk stops with null at the first parent that is not a FrameworkElement.
    /// </summary>
    private static MessageViewModel? FindMessageFromMenuItem(object sender)
    {
        if (sender is not MenuItem item || item.Parent is not ContextMenu ctx || ctx.PlacementTarget is not FrameworkElement root)
            return null;

        for (FrameworkElement? el = root; el != null; el = System.Windows.Media.VisualTreeHelper.GetParent(el) as FrameworkElement)
        {
            if (el.DataContext is MessageViewModel msg)
                return msg;
        }

        return null;
    }

    // === Context menu actions ===

    private void ToggleBookmark_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Parent is not ContextMenu ctx || ctx.PlacementTarget is not FrameworkElement target)
            return;
        // Every context-menu action first needs a host; if none is found or ActionsInert is set,
        // the click does nothing.
        IChatMessageHost? host = FindHost(target);
        if (host == null || host.ActionsInert)
            return;

        MessageViewModel? msg = null;
        for (FrameworkElement? el = target; el != null; el = System.Windows.Media.VisualTreeHelper.GetParent(el) as FrameworkElement)
        {
            if (el.DataContext is MessageViewModel m) { msg = m; break; }
        }
        if (msg != null)
        {
            // The header is rewritten at once so the open menu shows the new state, and then the
            // host is notified.
            msg.IsBookmarked = !msg.IsBookmarked;
            item.Header = msg.IsBookmarked ? "Remove Bookmark" : "Bookmark";
            host.RaiseBookmarkToggled();
        }
    }

    private void SaveToNotepad_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Parent is not ContextMenu ctx || ctx.PlacementTarget is not FrameworkElement target)
            return;
        IChatMessageHost? host = FindHost(target);
        if (host == null || host.ActionsInert)
            return;

        MessageViewModel? msg = null;
        for (FrameworkElement? el = target; el != null; el = System.Windows.Media.VisualTreeHelper.GetParent(el) as FrameworkElement)
        {
            if (el.DataContext is MessageViewModel m) { msg = m; break; }
        }
        if (msg != null)
            host.RaiseSaveToNotepad(msg);
    }

    private void ReplyToMessage_Click(object sender, RoutedEventArgs e)
    {
        // The host search starts from PlacementTarget, or from null when the sender is not a menu
        // item inside a ContextMenu; in that case FindHost returns null and the click is ignored.
        IChatMessageHost? host = FindHost((sender as MenuItem)?.Parent is ContextMenu ctx ? ctx.PlacementTarget : null);
        if (host == null || host.ActionsInert)
            return;

        MessageViewModel? msg = FindMessageFromMenuItem(sender);
        if (msg != null)
            host.RaiseReply(msg);
    }

    private void InsertQuote_Click(object sender, RoutedEventArgs e)
    {
        // The owning menu is found with ItemsControlFromItemContainer here rather than through
        // item.Parent.
        if (sender is not MenuItem item || ItemsControl.ItemsControlFromItemContainer(item) is not ContextMenu ctx)
            return;

        if (ctx.PlacementTarget is not UIElement target)
            return;
        IChatMessageHost? host = FindHost(target);
        if (host == null || host.ActionsInert)
            return;

        // Only TextBox and RichTextBox targets can supply a selection; any other target leaves
        // selectedText null.
        string? selectedText = null;
        if (target is TextBox tb)
            selectedText = tb.SelectedText;
        else if (target is RichTextBox rt)
            selectedText = rt.Selection.Text;

        MessageViewModel? msg = FindMessageFromMenuItem(item);
        if (msg == null)
            return;

        // With no selection the quote falls back to the whole message text; if that is blank too,
        // nothing is inserted.
        if (string.IsNullOrWhiteSpace(selectedText))
            selectedText = msg.Text;

        if (string.IsNullOrWhiteSpace(selectedText))
            return;

        host.RaiseInsertQuote(msg, selectedText);
    }

    private void CopySelection_Click(object sender, RoutedEventArgs e)
    {
        // The right-click context menu copies the current TEXT SELECTION only.
        if (sender is not MenuItem item || item.Parent is not ContextMenu ctx || ctx.PlacementTarget is not UIElement target)
            return;

        string? selectedText = null;
        if (target is TextBox tb)
            selectedText = tb.SelectedText;
        else if (target is RichTextBox rt)
            selectedText = rt.Selection.Text;

        if (!string.IsNullOrEmpty(selectedText))
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened; the
            // failure is logged and the copy is dropped. An empty selection copies nothing, so the
            // clipboard keeps its previous content.
            try { Clipboard.SetText(selectedText); } catch (System.Runtime.InteropServices.ExternalException ex) { DiagnosticLogger.Log("CLIPBOARD", $"Clipboard copy failed: {ex.Message}"); }
        }
    }

    private void CopyAllRichText_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Parent is not ContextMenu ctx ||
            ctx.PlacementTarget is not RichTextBox rtb)
            return;

        // Prefers the Markdown source attached to the box; the rendered plain text of the whole
        // document is used only when that source is empty.
        string content = MarkdownTextBehavior.GetMarkdownText(rtb);
        if (string.IsNullOrEmpty(content))
        {
            TextRange range = new(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            content = range.Text;
        }

        if (!string.IsNullOrEmpty(content))
        {
            // TrimEnd drops trailing whitespace, such as the final paragraph break that document
            // text ends with.
            try { Clipboard.SetText(content.TrimEnd()); } catch (System.Runtime.InteropServices.ExternalException ex) { DiagnosticLogger.Log("CLIPBOARD", $"Clipboard copy failed: {ex.Message}"); }
        }
    }

    // === Hover actions ===

    private void ToggleHeart_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern matches only a non-null host whose ActionsInert is false.
        if (FindHost(sender as DependencyObject) is not { ActionsInert: false } host)
            return;

        if (sender is FrameworkElement { DataContext: MessageViewModel msg })
        {
            msg.IsLiked = !msg.IsLiked;
            host.RaiseHeartToggled();
        }
    }

    /// <summary>
    /// The thinking, enhanced-thinking and diff toggles flip view-model flags directly, with no
    /// host lookup and no ActionsInert check.
    /// </summary>
    private void ThinkingToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MessageViewModel msg })
        {
            msg.IsThinkingExpanded = !msg.IsThinkingExpanded;
        }
    }

    private void GroupCollapseToggle_Click(object sender, MouseButtonEventArgs e)
    {
        // When the user clicks the collapsed header, mark UserToggled so
        // auto-expand rules on group close don't undo the expansion until
        // the user explicitly re-collapses.
        if (sender is FrameworkElement { DataContext: MessageViewModel msg } && msg.Group is { } group)
        {
            group.UserToggled = true;
            group.SearchExpanded = false;   // search-expand is dismissed by explicit user action
            group.IsExpanded = !group.IsExpanded;
        }
        // Handled is set even when there is no group, so the click never bubbles on to ancestor
        // handlers.
        e.Handled = true;
    }

    private void EnhancedThinkingToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MessageViewModel msg })
        {
            msg.IsEnhancedThinkingExpanded = !msg.IsEnhancedThinkingExpanded;
        }
    }

    private void CopyThinkingEvents_Click(object sender, RoutedEventArgs e)
    {
        // The message comes from Tag, not DataContext, and nothing is copied when it has no
        // thinking events.
        if (sender is not FrameworkElement fe || fe.Tag is not MessageViewModel msg) return;
        if (!msg.HasThinkingEvents) return;
        var sb = new System.Text.StringBuilder();
        // Writes one line per event: type, case id, sources in brackets, variant in parentheses
        // and summary after a dash, skipping empty parts. An event with case id "C1", sources a
        // and b and summary "done" gives "<Type> C1 [a,b] — done".
        foreach (var ev in msg.ThinkingEvents)
        {
            sb.Append(ev.Type.ToString());
            if (!string.IsNullOrEmpty(ev.CaseId)) sb.Append($" {ev.CaseId}");
            if (ev.Sources != null && ev.Sources.Length > 0) sb.Append($" [{string.Join(",", ev.Sources)}]");
            if (!string.IsNullOrEmpty(ev.Variant)) sb.Append($" ({ev.Variant})");
            if (!string.IsNullOrEmpty(ev.Summary)) sb.Append($" — {ev.Summary}");
            sb.AppendLine();
        }
        try { Clipboard.SetText(sb.ToString()); } catch { }
    }

    private void OpenFullOutput_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ToolUseViewModel tool })
            return;

        // Without a tool name the window is titled just "Full output". Show opens it modelessly,
        // owned by the window that contains the clicked element.
        string title = string.IsNullOrEmpty(tool.ToolName) ? "Full output" : $"{tool.ToolName} — full output";
        var window = new TextViewerWindow(title, tool.FullOutputText)
        {
            Owner = Window.GetWindow(sender as DependencyObject)
        };
        window.Show();
    }

    private void DiffToggle_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MessageViewModel msg })
        {
            msg.IsDiffExpanded = !msg.IsDiffExpanded;
        }
    }

    /// <summary>
    /// Renders the current segments once on load, then rebuilds on each DiffSegments change.
    /// PropertyChangedEventManager holds the handler weakly, so the view model does not keep this
    /// RichTextBox alive, and Unloaded detaches the handler.
    /// </summary>
    private void DiffRichTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not RichTextBox rtb) return;
        if (rtb.DataContext is not MessageViewModel vm) return;

        PopulateDiffDocument(rtb, vm.DiffSegments);

        // Re-populate when DiffSegments changes.
        EventHandler<PropertyChangedEventArgs> handler = (_, args) =>
        {
            if (args.PropertyName == nameof(MessageViewModel.DiffSegments))
                PopulateDiffDocument(rtb, vm.DiffSegments);
        };
        PropertyChangedEventManager.AddHandler(vm, handler, nameof(MessageViewModel.DiffSegments));
        rtb.Unloaded += (_, _) => PropertyChangedEventManager.RemoveHandler(vm, handler, nameof(MessageViewModel.DiffSegments));
    }

    /// <summary>
    /// Brushes are looked up from application resources on first use and then cached for all diff
    /// views; FindResource throws if a key is absent.
    /// </summary>
    private static Brush? _diffAddedBg;
    private static Brush? _diffRemovedBg;
    private static Brush? _diffAddedFg;
    private static Brush? _diffRemovedFg;
    private static Brush DiffAddedBg => _diffAddedBg ??= (Brush)System.Windows.Application.Current.FindResource("DiffAddedBackgroundBrush");
    private static Brush DiffRemovedBg => _diffRemovedBg ??= (Brush)System.Windows.Application.Current.FindResource("DiffRemovedBackgroundBrush");
    private static Brush DiffAddedFg => _diffAddedFg ??= (Brush)System.Windows.Application.Current.FindResource("SuccessBrush");
    private static Brush DiffRemovedFg => _diffRemovedFg ??= (Brush)System.Windows.Application.Current.FindResource("ErrorBrush");

    /// <summary>
    /// Builds a new FlowDocument on every call and replaces the box's document, so earlier content
    /// never accumulates. Null or empty segments leave an empty monospaced document.
    /// </summary>
    private static void PopulateDiffDocument(RichTextBox rtb, List<DiffSegment>? segments)
    {
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Code,Consolas,Courier New"),
            FontSize = 12.0,
            PagePadding = new Thickness(0),
        };

        if (segments == null || segments.Count == 0)
        {
            rtb.Document = doc;
            return;
        }

        var paragraph = new System.Windows.Documents.Paragraph();
        // Remove any default paragraph padding so text starts at top
        paragraph.Margin = new Thickness(0);

        foreach (var segment in segments)
        {
            // Each segment is split on '\n' with a LineBreak between the pieces. Empty pieces add
            // no Run but keep their break, so "a\n\nb" yields Run a, LineBreak, LineBreak, Run b,
            // and the blank line survives.
            string[] lines = segment.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                    paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                if (lines[i].Length == 0) continue;

                var run = new System.Windows.Documents.Run(lines[i]);
                // Added runs get the success colours, and removed runs get the error colours plus
                // strikethrough; any other kind keeps the document's default styling.
                switch (segment.Kind)
                {
                    case DiffKind.Added:
                        run.Background = DiffAddedBg;
                        run.Foreground = DiffAddedFg;
                        break;
                    case DiffKind.Removed:
                        run.Background = DiffRemovedBg;
                        run.Foreground = DiffRemovedFg;
                        run.TextDecorations = TextDecorations.Strikethrough;
                        break;
                }
                paragraph.Inlines.Add(run);
            }
        }

        doc.Blocks.Add(paragraph);
        rtb.Document = doc;
    }

    // === Attachment/Inline image handlers ===

    private void AttachmentImage_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Image img)
            return;

        // Tag holds either a FileAttachment or a cached path string; anything else yields null and
        // nothing is loaded.
        string? path = ResolveAttachmentImagePath(img.Tag);
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            string ext = Path.GetExtension(path);
            // Unknown extensions and missing files return before the image is touched.
            if (!ImageExtensions.Contains(ext) || !File.Exists(path))
                return;

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // DecodePixelWidth 400 decodes a scaled-down bitmap to limit memory, and Freeze makes
            // it immutable and usable across threads.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 400;
            bitmap.EndInit();
            bitmap.Freeze();

            img.Source = bitmap;
            // The image is made visible only after a successful load; any exception is swallowed
            // and leaves it unchanged.
            img.Visibility = Visibility.Visible;
        }
        catch { /* Ignore image load errors */ }
    }

    /// <summary>
    /// Resolves the image path from a thumbnail's <c>Tag</c>: for a file attachment the
    /// original is restored if its copy is missing, otherwise a cached path string is used.
    /// </summary>
    private static string? ResolveAttachmentImagePath(object? tag)
    {
        if (tag is FileAttachment att)
        {
            ImageAttachmentPreparer.RestoreOriginalIfCopyMissing(att);
            return att.FilePath;
        }
        if (tag is string cached)
            return cached;
        return null;
    }

    private void InlineImage_Click(object sender, MouseButtonEventArgs e)
    {
        // Inline images carry their path as the DataContext string; a path that no longer exists
        // opens nothing.
        if (sender is not FrameworkElement fe || fe.DataContext is not string filePath)
            return;

        if (!File.Exists(filePath)) return;
        ShowImagePreviewWindow(fe, filePath);
    }

    private void AttachmentPreview_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe)
            return;

        // Prefer the attachment bound to Tag, falling back to the DataContext.
        FileAttachment? attachment = fe.Tag as FileAttachment ?? fe.DataContext as FileAttachment;
        // The restore runs before the checks below, which then read the attachment's FilePath.
        if (attachment is not null)
            ImageAttachmentPreparer.RestoreOriginalIfCopyMissing(attachment);
        // Only image attachments whose file exists open a preview, titled with the file name.
        if (attachment != null && attachment.IsImage && File.Exists(attachment.FilePath))
            ShowImagePreviewWindow(fe, attachment.FilePath, attachment.FileName);
    }

    private static void ShowImagePreviewWindow(DependencyObject source, string filePath, string? title = null)
    {
        // If the source is not inside a window, no preview is shown.
        Window? owner = Window.GetWindow(source);
        if (owner == null) return;
        QuaraLia.Infrastructure.ImagePreviewHelper.ShowPreviewWindow(owner, filePath, title);
    }
}
