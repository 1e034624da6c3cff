using System.ComponentModel;
using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Models;

/// <summary>
/// IsMissing is the only property that raises PropertyChanged. Setting any other property notifies
/// no bound view.
/// </summary>
public class ProjectInfo : INotifyPropertyChanged
{
    private bool _isMissing;

    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? GitRemoteUrl { get; set; }
    public string? TechStack { get; set; }
    public DateTime LastOpened { get; set; }
    public DateTime RegisteredAt { get; set; }
    public string? Notes { get; set; }

    // Tolerant decoding: a type tag this build doesn't know (e.g. written by a newer release)
    // decodes to the default instead of failing the whole load.
    [JsonConverter(typeof(TolerantEnumConverter<ProjectType>))]
    public ProjectType Type { get; set; }
    public OnboardingStatus OnboardingStatus { get; set; }
    public DateTime? OnboardingCompletedAt { get; set; }
    /// <summary>
    /// Home-machine identity — the label of the machine this project is meant to
    /// run on. Null when no home machine is assigned.
    /// </summary>
    public string? HomeMachineId { get; set; }
    /// <summary>
    /// Stored machine name for <see cref="HomeMachineId"/>.
    /// </summary>
    public string? HomeMachineName { get; set; }
    /// <summary>
    /// UTC stamp of when the home binding was assigned.
    /// </summary>
    public DateTime? HomeAssignedAtUtc { get; set; }

    /// <summary>
    /// UI state: this row is the dashboard's currently-open project.
    /// </summary>
    public bool IsCurrent { get; set; }

    /// <summary>
    /// Runtime flag set when a registered project's Path fails an
    /// existence probe; raises <see cref="PropertyChanged"/> on change.
    /// </summary>
    public bool IsMissing
    {
        get => _isMissing;
        set
        {
            // This guard suppresses repeat notifications when successive existence probes report
            // the same state.
            if (_isMissing == value) return;
            _isMissing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMissing)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class ProjectGitStatus
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Branch { get; set; }
    public int? DirtyCount { get; set; }
    public bool DirtyCountIsApproximate { get; set; }
    public int? UnpushedCount { get; set; }
    public DateTime LastOpened { get; set; }
    /// <summary>
    /// Null counts add as zero, so DirtyCount 3 with UnpushedCount null gives 3. A zero therefore
    /// cannot tell unknown counts apart from clean ones.
    /// </summary>
    public int PendingCount => (DirtyCount ?? 0) + (UnpushedCount ?? 0);
    public bool IsActiveProject { get; set; }
}
