/*
 * Holds one selectable answer option: a fixed label and description, a command assigned after
 * construction, and an IsSelected flag that notifies bindings when it changes.
 */
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels
{
    public class QuestionOptionViewModel : ViewModelBase
    {
        public string Label { get; }
        public string Description { get; }

        /// <summary>
        /// Not assigned by the constructor, so it stays null until the owner sets it.
        /// </summary>
        public RelayCommand SelectCommand { get; set; }

        private bool _isSelected;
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
}
