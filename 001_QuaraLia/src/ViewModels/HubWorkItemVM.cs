/*
 * Wraps one hub work item for display. Its cancel command defers to the owning HubViewModel, which
 * confirms and calls the hub, and the owner passes newer snapshots in through Update.
 */
using System.Windows.Input;
using QuaraLia.Core.Abstractions;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

public sealed class HubWorkItemVM : ViewModelBase
{
    private readonly HubViewModel _owner;
    private HubWorkItem _model;

    public HubWorkItemVM(HubWorkItem model, HubViewModel owner)
    {
        _model = model;
        _owner = owner;
        CancelCommand = new RelayCommand(() => _owner.CancelItem(this));
    }

    public string Id => _model.Id;

    public string Title => _model.Title;

    public string StatusText => _model.StatusText;

    public bool IsInProgressTeamTask => _model.IsInProgressTeamTask;

    /// <summary>
    /// With no project this is just the kind; otherwise the project and kind are joined with " / ".
    /// </summary>
    public string SubtitleText => string.IsNullOrEmpty(_model.Project)
        ? _model.Kind
        : _model.Project + " / " + _model.Kind;

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Old values, including the derived subtitle, are captured before the model swap, so change
    /// notices fire only for text that differs. Id is not notified because the owner matches items
    /// by Id before calling this.
    /// </summary>
    internal void Update(HubWorkItem model)
    {
        string prevTitle = _model.Title;
        string prevStatus = _model.StatusText;
        string prevSubtitle = SubtitleText;
        bool prevInProgress = _model.IsInProgressTeamTask;

        _model = model;

        if (prevTitle != model.Title) OnPropertyChanged(nameof(Title));
        if (prevStatus != model.StatusText) OnPropertyChanged(nameof(StatusText));
        if (prevSubtitle != SubtitleText) OnPropertyChanged(nameof(SubtitleText));
        if (prevInProgress != model.IsInProgressTeamTask) OnPropertyChanged(nameof(IsInProgressTeamTask));
    }
}
