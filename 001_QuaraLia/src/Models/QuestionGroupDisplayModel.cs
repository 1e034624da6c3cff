using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace QuaraLia.Models
{
    /// <summary>
    /// Questions, IsAnswered, IsHeldForLimit and any question's HasAnswer all raise a CanSubmit
    /// change, so bindings to CanSubmit refresh without polling.
    /// </summary>
    public class QuestionGroupDisplayModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty list so the first Questions set has a list to unsubscribe from.
        /// </summary>
        private List<QuestionDisplayModel> _questions = new();
        private bool _isAnswered;

        public List<QuestionDisplayModel> Questions
        {
            get => _questions;
            set
            {
                // Stop listening to old questions
                foreach (var q in _questions)
                    q.PropertyChanged -= OnQuestionChanged;

                // Null becomes an empty list, so the next set never iterates null and CanSubmit
                // stays false.
                _questions = value ?? new();

                // Start listening to new questions and attach option-level
                // listeners so answer changes propagate into CanSubmit.
                foreach (var q in _questions)
                {
                    q.AttachOptionListeners();
                    q.PropertyChanged += OnQuestionChanged;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Questions)));
                // A new list can flip CanSubmit, so it is raised along with Questions.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSubmit)));
            }
        }

        public bool IsAnswered
        {
            get => _isAnswered;
            // Returning early on an equal value keeps repeated sets from re-raising both events.
            set { if (_isAnswered == value) return; _isAnswered = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAnswered))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSubmit))); }
        }

        /// <summary>Can submit when the group is not yet answered and all questions have at least one answer.</summary>
        public bool CanSubmit => !_isAnswered && _questions.Count > 0 && _questions.All(q => q.HasAnswer);

        private bool _isHeldForLimit;
        /// <summary>True while a user-typed answer is queued behind a rate
        /// limit.</summary>
        public bool IsHeldForLimit
        {
            get => _isHeldForLimit;
            set { if (_isHeldForLimit == value) return; _isHeldForLimit = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHeldForLimit))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSubmit))); }
        }

        private string _holdStatusText = "";
        /// <summary>Display text for the held-for-limit indicator. Empty when
        /// not held.</summary>
        public string HoldStatusText
        {
            get => _holdStatusText;
            set { if (_holdStatusText == value) return; _holdStatusText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HoldStatusText))); }
        }

        private System.Windows.Input.ICommand? _sendHeldAnswerNowCommand;
        /// <summary>Command for sending a held answer right away, bound by the
        /// per-group held-for-limit indicator.</summary>
        public System.Windows.Input.ICommand? SendHeldAnswerNowCommand
        {
            get => _sendHeldAnswerNowCommand;
            set { if (_sendHeldAnswerNowCommand == value) return; _sendHeldAnswerNowCommand = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SendHeldAnswerNowCommand))); }
        }

        /// <summary>
        /// Only HasAnswer changes affect CanSubmit; other question property changes are ignored
        /// here.
        /// </summary>
        private void OnQuestionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(QuestionDisplayModel.HasAnswer))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSubmit)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
