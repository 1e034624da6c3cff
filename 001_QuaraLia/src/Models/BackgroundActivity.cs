/*
 * Describes one background activity tied to a chat. Its id, start time, optional estimated
 * duration, kind, category and safety level are fixed at creation through init setters, while
 * Description stays mutable and notifies bound views when it changes.
 */
using System;
using System.Runtime.CompilerServices;
using QuaraLia.Core.Models;

namespace QuaraLia.Models;

public class BackgroundActivity : System.ComponentModel.INotifyPropertyChanged
{
    public Guid Id { get; init; }
    public string ChatId { get; init; } = string.Empty;
    public DateTime StartedAtUtc { get; init; }
    public TimeSpan? EstimatedDuration { get; init; }
    public ActivityKind Kind { get; init; } = ActivityKind.Background;
    public string Category { get; init; } = string.Empty;

    /// <summary>Live detail text. Raises PropertyChanged so views bind to it directly.</summary>
    private string _description = string.Empty;
    public string Description
    {
        get => _description;
        set
        {
            // Equal text returns early, so repeated identical updates raise no PropertyChanged and
            // cause no rebinding.
            if (_description == value) return;
            _description = value;
            OnPropertyChanged();
        }
    }

    public SafetyLevel SafetyLevel { get; init; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new(propertyName));
}
