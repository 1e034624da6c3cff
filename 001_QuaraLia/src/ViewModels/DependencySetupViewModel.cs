using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// The first-start overlay that installs Git and the Claude Code CLI: step, title, subtitle,
/// status line and the running log (App.RunDependencySetup fills it).
/// </summary>
public class DependencySetupViewModel : ViewModelBase
{
    private bool _showDependencyOverlay;
    private bool _dependencyFailed;
    private string _dependencyStep = "";
    private string _dependencyTitle = "";
    private string _dependencySubtitle = "";
    private string _dependencyStatus = "";
    private string _dependencyLog = "";

    public bool ShowDependencyOverlay
    {
        get => _showDependencyOverlay;
        set => SetProperty(ref _showDependencyOverlay, value);
    }

    public bool DependencyFailed
    {
        get => _dependencyFailed;
        set => SetProperty(ref _dependencyFailed, value);
    }

    public string DependencyStep
    {
        get => _dependencyStep;
        set => SetProperty(ref _dependencyStep, value);
    }

    public string DependencyTitle
    {
        get => _dependencyTitle;
        set => SetProperty(ref _dependencyTitle, value);
    }

    public string DependencySubtitle
    {
        get => _dependencySubtitle;
        set => SetProperty(ref _dependencySubtitle, value);
    }

    public string DependencyStatus
    {
        get => _dependencyStatus;
        set => SetProperty(ref _dependencyStatus, value);
    }

    public string DependencyLog
    {
        get => _dependencyLog;
        set => SetProperty(ref _dependencyLog, value);
    }
}
