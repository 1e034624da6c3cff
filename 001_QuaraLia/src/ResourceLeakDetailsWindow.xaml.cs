/*
 * Shows resource-leak findings in a list, each flattened by ResourceLeakRow into display text,
 * copy targets and visibility flags. The window binds the rows and shows a banner when some scans
 * were incomplete. It lets the user ignore a build-warning code: the code is saved to settings,
 * then the findings are recomputed through the supplied callback and rebound. Copy buttons carry
 * their text in Tag and briefly show whether copying worked.
 */
using System.Windows;
using System.Windows.Controls;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.ViewModels;

namespace QuaraLia;

public sealed class ResourceLeakRow
{
    public ResourceLeakRow(ResourceLeakFinding f)
    {
        SignalText = MainViewModel.ResourceLeakSignalLabel(f.Signal);
        // An em dash stands in for a missing project name.
        Project = string.IsNullOrEmpty(f.ProjectName) ? "—" : f.ProjectName!;
        Detail = f.Detail ?? "";
        IsProcess = f.Signal == ResourceLeakSignal.RuntimeAssemblyLockByProcess;
        IsBuildWarning = f.Signal == ResourceLeakSignal.BuildWarning;
        Code = f.Code ?? "";

        if (IsProcess)
        {
            // Process rows show "PID 1234 (name)", or "PID ?" when no PID is known; CopyPidTag
            // stays null then, which hides the PID copy button.
            var pidPart = f.Pid is { } p ? $"PID {p}" : "PID ?";
            PathOrPid = string.IsNullOrEmpty(f.ProcessName) ? pidPart : pidPart + " (" + f.ProcessName + ")";
            ProcessDetail = FormatProcessDetail(f.Age, f.CpuSeconds);
            CopyPidTag = f.Pid is { } pid ? pid.ToString() : null;
        }
        else
        {
            // Non-process rows fall back from the offending path to the project path, then to a
            // dash.
            PathOrPid = f.OffendingPath ?? f.ProjectPath ?? "—";
            ProcessDetail = "";
        }

        // Path-copy button for any row with a non-empty OffendingPath.
        CopyPathTag = f.OffendingPath;
    }

    public string SignalText { get; }
    public string Project { get; }
    public string PathOrPid { get; }
    public string ProcessDetail { get; }
    public string Detail { get; }
    public bool IsProcess { get; }
    public string Code { get; }
    public bool IsBuildWarning { get; }

    /// <summary>
    /// The ignore button appears only for build warnings that have a code, since the click handler
    /// needs that code.
    /// </summary>
    public Visibility IgnoreCodeVisibility => IsBuildWarning && !string.IsNullOrEmpty(Code)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ProcessDetailVisibility => IsProcess && !string.IsNullOrEmpty(ProcessDetail)
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Process rows show ProcessDetail instead, so Detail is hidden for them.
    /// </summary>
    public Visibility DetailVisibility => !IsProcess && !string.IsNullOrEmpty(Detail)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string? CopyPathTag { get; }
    public string? CopyPidTag { get; }

    public Visibility CopyPathVisibility => !string.IsNullOrEmpty(CopyPathTag)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility CopyPidVisibility => !string.IsNullOrEmpty(CopyPidTag)
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Age 90 s and CPU 2.345 give "Age 1m 30s  ·  CPU 2.3s"; with both null the result is empty.
    /// </summary>
    private static string FormatProcessDetail(TimeSpan? age, double? cpuSeconds)
    {
        var parts = new List<string>();
        if (age is not null) parts.Add("Age " + FormatAge(age.Value));
        if (cpuSeconds is not null) parts.Add($"CPU {cpuSeconds.Value:F1}s");
        return string.Join("  ·  ", parts);
    }

    private static string FormatAge(TimeSpan t)
    {
        // Hours are not wrapped at 24, so 26.5 hours reads "26h 30m"; under a minute shows whole
        // seconds only.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
        return $"{(int)t.TotalSeconds}s";
    }
}

public partial class ResourceLeakDetailsWindow : Window
{
    private readonly AppSettings? _settings;
    private readonly SettingsService? _settingsService;
    private readonly Func<IReadOnlyList<ResourceLeakFinding>>? _recomputeAndGetFindings;

    public ResourceLeakDetailsWindow(
        IReadOnlyList<ResourceLeakFinding> findings,
        IReadOnlyList<ResourceLeakIncompleteScan> incompleteScans,
        bool anyIncomplete,
        AppSettings? settings = null,
        SettingsService? settingsService = null,
        Func<IReadOnlyList<ResourceLeakFinding>>? recomputeAndGetFindings = null)
    {
        InitializeComponent();
        _settings = settings;
        _settingsService = settingsService;
        _recomputeAndGetFindings = recomputeAndGetFindings;

        BindFindings(findings);

        // A null incompleteScans list counts as empty; the banner is set only here, not after a
        // recompute.
        var banner = ResourceLeakIncompleteScan.FormatIncompleteBanner(incompleteScans ?? Array.Empty<ResourceLeakIncompleteScan>(), anyIncomplete);
        if (!string.IsNullOrEmpty(banner))
        {
            IncompleteBannerText.Text = banner;
            IncompleteBanner.Visibility = Visibility.Visible;
        }
    }

    private void BindFindings(IReadOnlyList<ResourceLeakFinding> findings)
    {
        // A null list counts as empty; rebinding replaces ItemsSource outright.
        var rows = (findings ?? Array.Empty<ResourceLeakFinding>()).Select(f => new ResourceLeakRow(f)).ToList();
        FindingsList.ItemsSource = rows;

        bool any = rows.Count > 0;
        FindingsList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        EmptyLabel.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void IgnoreCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string code || string.IsNullOrWhiteSpace(code))
            return;

        // Without the optional settings, service and callback, ignoring does nothing.
        if (_settings is null || _settingsService is null || _recomputeAndGetFindings is null)
            return;

        // Creates the list on first use; matching ignores case, so "abc" is not added when "ABC"
        // is already present, and saving happens only on an actual add.
        var ignored = _settings.IgnoredBuildWarningCodes ??= new List<string>();
        if (!ignored.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
        {
            ignored.Add(code);
            _settingsService.Save(_settings);
        }

        // Findings are recomputed even when the code was already present, so the list always
        // reflects current settings.
        var refreshed = _recomputeAndGetFindings();
        BindFindings(refreshed);
    }

    private void CopyPathButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string path && !string.IsNullOrEmpty(path))
            CopyWithFeedback(b, path, "Copy path");
    }

    private void CopyPidButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string pid && !string.IsNullOrEmpty(pid))
            CopyWithFeedback(b, pid, "Copy PID");
    }

    private void CopyWithFeedback(Button button, string text, string caption)
    {
        string feedback;
        try
        {
            Clipboard.SetText(text);
            feedback = "Copied!";
        }
        catch (Exception exClip) when (exClip is not OutOfMemoryException and not StackOverflowException)
        {
            feedback = "Failed";
        }

        button.Content = feedback;
        // After 1.5 s the caption is restored; the delay continuation is marshalled back to the
        // dispatcher, and the IsLoaded check skips the update once the window has closed.
        _ = Task.Delay(1500).ContinueWith(_ =>
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded) button.Content = caption;
            }));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
