/*
 * Holds one selectable option for display: a fixed label and description, an IsSelected flag that
 * raises change notifications, and a SelectCommand assigned after construction.
 */
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

public class QuestionOptionViewModel : ViewModelBase
{
    private bool _isSelected;

    public string Label { get; }
    public string Description { get; }
    public RelayCommand SelectCommand { get; set; } = null!;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public QuestionOptionViewModel(string label, string description)
    {
        Label = label;
        Description = description;
    }
}
