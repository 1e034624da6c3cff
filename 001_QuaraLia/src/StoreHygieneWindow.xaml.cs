/*
 * Shows how the chat history directory breaks down by store class, lists manual owner-created
 * backup directories, and lets the user preview and apply a remnant sweep or recycle one backup
 * directory. Every scan or sweep builds a fresh StoreHygieneService inside Task.Run, and the
 * result comes back to the UI thread. There, IsLoaded checks skip any control updates if the
 * window was closed during the await. RunAnalyzeAsync runs on Loaded and again after each
 * successful delete or sweep, which refreshes both the class table and the _lastReport that Copy
 * reads. SetButtonsEnabled locks the controls for each operation, and finally blocks unlock them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using Microsoft.VisualBasic.FileIO;

namespace QuaraLia
{
    public partial class StoreHygieneWindow : Window
    {
        private readonly ChatHistoryService _chatHistory;
        /// <summary>
        /// Holds the most recent successful report. It is null until the first analysis finishes,
        /// and a later failed analysis leaves the previous value in place.
        /// </summary>
        private StoreAccountingReport? _lastReport;

        public StoreHygieneWindow(ChatHistoryService chatHistory)
        {
            InitializeComponent();
            _chatHistory = chatHistory;
            // The first scan starts only once the window has loaded. RunAnalyzeAsync catches its
            // own exceptions, so this async lambda does not let them reach the dispatcher.
            Loaded += async (_, _) => await RunAnalyzeAsync();
        }

        private async Task RunAnalyzeAsync()
        {
            LoadingLabel.Visibility = Visibility.Visible;
            ResultsPanel.Visibility = Visibility.Collapsed;
            SetButtonsEnabled(false);
            try
            {
                // The analysis and the one-off directory listing run on the same service instance
                // in one worker call. Returning them as a tuple keeps the table and the list from
                // the same scan.
                var (report, oneOffs) = await Task.Run(() =>
                {
                    var svc = new StoreHygieneService(_chatHistory, _chatHistory.HistoryDir);
                    return (svc.Analyze(), svc.ListOwnerOneOffDirs());
                });
                // If the window closed while the worker ran, nothing is rendered and _lastReport
                // keeps its old value.
                if (!IsLoaded) return;
                _lastReport = report;
                RenderReport(report);
                RenderOneOffs(oneOffs);
                ResultsPanel.Visibility = Visibility.Visible;
                LoadingLabel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure the results panel stays collapsed, and the loading label shows the
                // error message instead.
                if (IsLoaded) LoadingLabel.Text = "Error: " + ex.Message;
            }
            finally
            {
                // The buttons come back even after an error, so Recheck can retry.
                if (IsLoaded) SetButtonsEnabled(true);
            }
        }

        private void RenderReport(StoreAccountingReport report)
        {
            HistoryDirText.Text = "History dir: " + _chatHistory.HistoryDir;

            // This row order sets the display order and matches the order CopyButton_Click uses
            // for the text report.
            var rows = new List<StoreClassRow>
            {
                new("LiveMonolith",      report.LiveMonolith),
                new("LiveSegmentedDir",  report.LiveSegmentedDir),
                new("SidecarIndex",      report.SidecarIndex),
                new("BackupGeneration",  report.BackupGeneration),
                new("MigratedRemnant",   report.MigratedRemnant),
                new("OrphanTemp",        report.OrphanTemp),
                new("OwnerOneOff",       report.OwnerOneOff),
                new("Unknown",           report.Unknown),
            };
            ClassList.ItemsSource = rows;

            GrandTotalCount.Text = report.GrandTotal.Count.ToString();
            // The grand total is taken from the report as given, not summed from the rows above.
            GrandTotalBytes.Text = FileHelper.FormatSize(report.GrandTotal.Bytes);
        }

        private void RenderOneOffs(IReadOnlyList<OwnerOneOffDir> dirs)
        {
            // An empty result clears ItemsSource so rows from an earlier scan do not linger, and
            // it hides the whole section.
            if (dirs.Count == 0)
            {
                ManualBackupsList.ItemsSource = null;
                ManualBackupsSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                // ToList hands the binding a fixed snapshot. Deletable decides each row's
                // DeleteVisibility, so only deletable rows show a delete button.
                ManualBackupsList.ItemsSource = dirs.Select(d => new OwnerOneOffRow(d.FullPath, d.Bytes, d.Deletable)).ToList();
                ManualBackupsSection.Visibility = Visibility.Visible;
            }
        }

        private async void DeleteOneOffButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button carries its row in Tag. The Deletable check is repeated here,
            // independently of the button's visibility.
            if (sender is not FrameworkElement el || el.Tag is not OwnerOneOffRow row) return;
            if (!row.Deletable) return;
            var confirm = MessageBox.Show(this,
                "Delete this manual backup directory?\n\n" + row.FullPath + "\n(" + row.Size + ")\n\n" +
                "This is a manual, owner-created backup — NOT a sweep remnant. It will be sent to the " +
                "Recycle Bin when it fits, so it can normally be restored from there — but Windows may " +
                "delete a very large directory permanently if it exceeds the Recycle Bin size limit.\n\n" +
                "Proceed?",
                "Delete manual backup", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            // The default button is Cancel, so pressing Enter or dismissing the box aborts the
            // delete.
            if (confirm != MessageBoxResult.OK) return;

            SetButtonsEnabled(false);
            SweepStatus.Text = "Deleting " + row.FullPath + "...";
            try
            {
                var path = row.FullPath;
                // The recycle runs on a worker thread. On success the window rescans, so the list
                // and totals drop the removed directory.
                await Task.Run(() => DeleteDirectoryToRecycleBin(path));
                if (!IsLoaded) return;
                SweepStatus.Text =
                    $"Deleted manual backup: {row.FullPath} ({row.Size}) — sent to the Recycle Bin " +
                    "(or permanently removed by Windows if too large for it).";
                await RunAnalyzeAsync();
            }
            catch (Exception ex)
            {
                if (IsLoaded) SweepStatus.Text = "Error deleting " + row.FullPath + ": " + ex.Message;
            }
            finally
            {
                if (IsLoaded) SetButtonsEnabled(true);
            }
        }

        // Sends the whole directory (recursively) to the Recycle Bin. Refuses a reparse point
        // (junction/symlink) with an InvalidOperationException, because a shell recursive-delete
        // follows the link and would remove the link TARGET's contents instead of just the link.
        private static void DeleteDirectoryToRecycleBin(string path)
        {
            // Only a directory that exists is checked for the reparse flag. A missing path goes on
            // to DeleteDirectory, which throws, and the click handler shows that message in
            // SweepStatus.
            if (Directory.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidOperationException(
                    $"'{path}' is a reparse point (junction/symlink) — refusing to recycle it, " +
                    "because the shell delete would follow the link and remove the target's contents.");
            // OnlyErrorDialogs suppresses the shell's progress and confirmation UI, because the
            // confirmation has already been shown by this window.
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        private async void RecheckButton_Click(object sender, RoutedEventArgs e)
        {
            // RunAnalyzeAsync already catches internally. This outer catch covers anything that
            // still escapes, since an exception leaving an async void handler would reach the
            // dispatcher.
            try { await RunAnalyzeAsync(); }
            catch (Exception ex) { if (IsLoaded) LoadingLabel.Text = "Error: " + ex.Message; }
        }

        private async void PreviewSweepButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonsEnabled(false);
            SweepStatus.Text = "Previewing sweep...";
            try
            {
                var result = await Task.Run(() =>
                {
                    var svc = new StoreHygieneService(_chatHistory, _chatHistory.HistoryDir);
                    // This is the same call the apply path uses for its plan. With false and no
                    // confirmed set, the result only reports what would be removed and what would
                    // be kept.
                    return svc.SweepRemnants(false, null, null);
                });
                if (!IsLoaded) return;
                SweepStatus.Text =
                    $"Dry-run: would remove {result.Deleted.Count} remnant(s), " +
                    $"reclaiming {FileHelper.FormatSize(result.ReclaimedBytes)}. " +
                    $"Kept/skipped: {result.Skipped.Count}. " +
                    "Nothing was deleted.";
            }
            catch (Exception ex)
            {
                if (IsLoaded) SweepStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                if (IsLoaded) SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Works in two phases. A dry run builds the plan, the user confirms its count and size,
        /// and then a second call with true receives the planned paths.
        /// </summary>
        private async void ApplySweepButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonsEnabled(false);
            SweepStatus.Text = "Computing sweep plan...";

            SweepResult plan;
            try
            {
                plan = await Task.Run(() =>
                {
                    var svc = new StoreHygieneService(_chatHistory, _chatHistory.HistoryDir);
                    return svc.SweepRemnants(false, null, null);
                });
            }
            catch (Exception ex)
            {
                if (IsLoaded) { SweepStatus.Text = "Error: " + ex.Message; SetButtonsEnabled(true); }
                return;
            }

            // If the window closed during planning, the method returns without touching any
            // controls.
            if (!IsLoaded) return;

            // An empty plan skips the confirmation box entirely.
            if (plan.Deleted.Count == 0)
            {
                SweepStatus.Text = "Nothing to sweep — no eligible remnants.";
                SetButtonsEnabled(true);
                return;
            }

            var confirm = MessageBox.Show(this,
                $"This will permanently delete {plan.Deleted.Count} remnant file(s) and reclaim " +
                $"{FileHelper.FormatSize(plan.ReclaimedBytes)}.\n\n" +
                "Live chat bodies, sidecar indexes, and the newest backup per chat are never touched.\n\n" +
                "Proceed?",
                "Apply sweep", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

            if (confirm != MessageBoxResult.OK)
            {
                SweepStatus.Text = "Sweep cancelled.";
                SetButtonsEnabled(true);
                return;
            }

            try
            {
                SweepStatus.Text = "Applying sweep...";
                // The planned paths are compared case-insensitively, as Windows file paths are.
                // They are passed to the applying call so it receives exactly the set the user
                // confirmed.
                var confirmed = new HashSet<string>(plan.Deleted, StringComparer.OrdinalIgnoreCase);
                var result = await Task.Run(() =>
                {
                    var svc = new StoreHygieneService(_chatHistory, _chatHistory.HistoryDir);
                    return svc.SweepRemnants(true, null, confirmed);
                });
                if (!IsLoaded) return;

                // Example: a plan of 10 and a result of 7 deletions gives 3, which are reported as
                // left in place. A result of 0 adds no extra sentence.
                int noLongerQualifiedCount = plan.Deleted.Count - result.Deleted.Count;
                SweepStatus.Text =
                    $"Sweep applied: removed {result.Deleted.Count} file(s), " +
                    $"reclaimed {FileHelper.FormatSize(result.ReclaimedBytes)}. " +
                    $"Skipped: {result.Skipped.Count}." +
                    (noLongerQualifiedCount > 0 ? $" {noLongerQualifiedCount} planned file(s) no longer qualified and were left in place." : "");

                // The rescan updates the class table and the one-off list to reflect what was
                // removed.
                await RunAnalyzeAsync();
            }
            catch (Exception ex)
            {
                if (IsLoaded) SweepStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                if (IsLoaded) SetButtonsEnabled(true);
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Copy does nothing until an analysis has completed at least once.
            if (_lastReport == null) return;
            var sb = new StringBuilder();
            sb.AppendLine("QuaraLia Chat Store Report");
            sb.AppendLine($"History dir: {_chatHistory.HistoryDir}");
            sb.AppendLine(new string('─', 60));
            AppendRow(sb, "LiveMonolith",     _lastReport.LiveMonolith);
            AppendRow(sb, "LiveSegmentedDir", _lastReport.LiveSegmentedDir);
            AppendRow(sb, "SidecarIndex",     _lastReport.SidecarIndex);
            AppendRow(sb, "BackupGeneration", _lastReport.BackupGeneration);
            AppendRow(sb, "MigratedRemnant",  _lastReport.MigratedRemnant);
            AppendRow(sb, "OrphanTemp",       _lastReport.OrphanTemp);
            AppendRow(sb, "OwnerOneOff",      _lastReport.OwnerOneOff);
            AppendRow(sb, "Unknown",          _lastReport.Unknown);
            sb.AppendLine(new string('─', 60));
            AppendRow(sb, "Grand total", _lastReport.GrandTotal);
            sb.AppendLine($"Date: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // The clipboard can be unavailable, for example while another process holds it. On
            // failure the caption becomes "Failed", and because the method returns here, the timer
            // below never resets it.
            try { Clipboard.SetText(sb.ToString()); } catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { CopyButton.Content = "Failed"; return; }

            var original = CopyButton.Content;
            CopyButton.Content = "Copied!";
            // ContinueWith runs off the UI thread, so the caption is restored through the
            // Dispatcher after 1.5 seconds. It is skipped if the window has closed by then.
            Task.Delay(1500).ContinueWith(_ => Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded) CopyButton.Content = original;
            }));
        }

        private static void AppendRow(StringBuilder sb, string cls, StoreClassStat stat)
        {
            // Uses fixed widths: the class name is left-aligned in 20 characters, the count
            // right-aligned in 6, and the size right-aligned in 12. This keeps the copied text in
            // columns when viewed in a monospace font.
            sb.AppendLine($"{cls,-20} {stat.Count,6}  {FileHelper.FormatSize(stat.Bytes),12}");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void SetButtonsEnabled(bool enabled)
        {
            RecheckButton.IsEnabled      = enabled;
            CopyButton.IsEnabled         = enabled;
            PreviewSweepButton.IsEnabled = enabled;
            ApplySweepButton.IsEnabled   = enabled;
            // Disabling the list also disables the per-row delete buttons while any operation
            // runs.
            ManualBackupsList.IsEnabled  = enabled;
        }
    }

    /// <summary>
    /// An immutable binding row for one manual backup directory. Size is formatted once here, and
    /// DeleteVisibility follows Deletable.
    /// </summary>
    public sealed class OwnerOneOffRow
    {
        public string FullPath { get; }
        public long Bytes { get; }
        public bool Deletable { get; }
        public string Size { get; }
        public Visibility DeleteVisibility => Deletable ? Visibility.Visible : Visibility.Collapsed;
        public OwnerOneOffRow(string fullPath, long bytes, bool deletable)
        {
            FullPath = fullPath;
            Bytes = bytes;
            Deletable = deletable;
            Size = FileHelper.FormatSize(bytes);
        }
    }

    /// <summary>
    /// An immutable binding row for one store class. Bytes holds the formatted size text, not the
    /// raw number.
    /// </summary>
    public sealed class StoreClassRow
    {
        public string Class { get; }
        public int    Count { get; }
        public string Bytes { get; }
        public StoreClassRow(string cls, StoreClassStat stat)
        {
            Class = cls;
            Count = stat.Count;
            Bytes = FileHelper.FormatSize(stat.Bytes);
        }
    }
}
