using System.ComponentModel;
using QuaraLia.ViewModels;

namespace QuaraLia.Models
{
    /// <summary>
    /// One question of a question group: its text and options. It has an answer once an option
    /// is selected; <see cref="AttachOptionListeners"/> makes option selection raise HasAnswer.
    /// </summary>
    public class QuestionDisplayModel : INotifyPropertyChanged
    {
        public string Question { get; set; } = "";

        public List<QuestionOptionViewModel> Options { get; set; } = new();

        public bool HasAnswer => Options.Any(o => o.IsSelected);

        /// <summary>Listens to the options (once each) so a selection raises HasAnswer.</summary>
        public void AttachOptionListeners()
        {
            foreach (var option in Options)
            {
                option.PropertyChanged -= OnOptionChanged;
                option.PropertyChanged += OnOptionChanged;
            }
        }

        private void OnOptionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(QuestionOptionViewModel.IsSelected))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAnswer)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
