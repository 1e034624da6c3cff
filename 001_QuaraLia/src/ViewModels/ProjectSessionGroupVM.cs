/*
 * Shows one project's sessions, treating the first entry in Roles as the primary session. Most
 * properties project a field of the primary and fall back to "", 0 or false when Roles is empty.
 * Because these values are computed from the list on each read, Update replaces the list and then
 * raises a notification for every derived property by name. The executing cognit text is kept
 * separately and changes only through SetExecutingCognit, not through Update.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels
{
    public class ProjectSessionGroupVM : ViewModelBase
    {
        public string ProjectPath { get; }

        /// <summary>
        /// The constructor assigns this field directly, so the initial label raises no
        /// notification.
        /// </summary>
        private string _projectLabel;
        public string ProjectLabel
        {
            get => _projectLabel;
            private set => SetProperty(ref _projectLabel, value);
        }

        /// <summary>All sessions belonging to this project; the first one is
        /// the primary session.</summary>
        public ObservableCollection<SessionHealthInfo> Roles { get; } = new();

        /// <summary>
        /// Null when there are no sessions; every Primary-based property then returns its default.
        /// </summary>
        private SessionHealthInfo? Primary => Roles.Count > 0 ? Roles[0] : null;

        public string PrimaryElapsed => Primary?.Elapsed ?? "";
        /// <summary>
        /// Expands the short role codes and passes any other value through unchanged. For example,
        /// "Dev (fixing)" becomes "Developer (fixing)" and "QA" stays "QA".
        /// </summary>
        public string PrimaryRole    => Primary == null ? "" : Primary.Role switch
        {
            "Dev"          => "Developer",
            "Dev (fixing)" => "Developer (fixing)",
            "Review"       => "Reviewer",
            _              => Primary.Role
        };
        public string PrimaryPhase       => Primary?.PhaseName ?? "";
        public string PrimaryExecutor    => Primary?.ExecutorLabel ?? "";
        private string _executingCognitText = "";
        public string ExecutingCognitText => _executingCognitText;
        public bool HasExecutingCognit => !string.IsNullOrEmpty(_executingCognitText);

        /// <summary>Sets the live cognit's describe text; null or "" clears it.</summary>
        internal void SetExecutingCognit(string describeText)
        {
            // Normalising null to "" makes null and empty compare equal, so clearing twice raises
            // nothing the second time.
            var text = describeText ?? "";
            if (_executingCognitText == text) return;
            _executingCognitText = text;
            OnPropertyChanged(nameof(ExecutingCognitText));
            OnPropertyChanged(nameof(HasExecutingCognit));
        }
        /// <summary>
        /// Both counts must be positive. For example, round 2 of 3 gives "Round 2/3", while round 2
        /// with a maximum of 0 gives "".
        /// </summary>
        public string PrimaryReviewRound => Primary != null && Primary.ReviewRound > 0 && Primary.MaxReviewRounds > 0
            ? $"Round {Primary.ReviewRound}/{Primary.MaxReviewRounds}" : "";
        public int    PrimaryIdleSeconds => Primary?.IdleSeconds ?? 0;
        /// <summary>
        /// Zero idle seconds, or no primary, gives "".
        /// </summary>
        public string IdleText           => Primary != null && Primary.IdleSeconds > 0
            ? $"Idle {Primary.IdleSeconds}s" : "";
        /// <summary>
        /// The threshold is inclusive: 30 seconds warns and 29 does not. With no primary, the value
        /// is 0 and no warning is shown.
        /// </summary>
        public bool   IsIdleWarning      => PrimaryIdleSeconds >= 30;
        public string HealthIcon         => Primary?.HealthIcon ?? "";
        public bool   HasIssue           => Primary?.HasIssue ?? false;

        public string PrimaryFailureKind        => Primary?.FailureKind        ?? "";
        public string PrimaryWhatBroke          => Primary?.WhatBroke          ?? "";
        public string PrimaryConsequence        => Primary?.Consequence        ?? "";
        public string PrimaryActionTaken        => Primary?.ActionTaken        ?? "";
        public string PrimaryExpectedFromUser   => Primary?.ExpectedFromUser   ?? "";
        /// <summary>
        /// FailureKind is not counted; only these four text fields make a diagnosis.
        /// </summary>
        public bool   HasDiagnosis =>
            !string.IsNullOrEmpty(PrimaryWhatBroke) ||
            !string.IsNullOrEmpty(PrimaryConsequence) ||
            !string.IsNullOrEmpty(PrimaryActionTaken) ||
            !string.IsNullOrEmpty(PrimaryExpectedFromUser);

        public ProjectSessionGroupVM(string projectPath, string projectLabel, IReadOnlyList<SessionHealthInfo> items)
        {
            ProjectPath   = projectPath;
            _projectLabel = projectLabel;
            foreach (var item in items) Roles.Add(item);
        }

        /// <summary>
        /// The label and the sessions are replaced together; the previous list is discarded, not
        /// merged.
        /// </summary>
        public void Update(IReadOnlyList<SessionHealthInfo> items, string projectLabel)
        {
            ProjectLabel = projectLabel;
            Roles.Clear();
            foreach (var item in items) Roles.Add(item);
            // Roles changing does not notify these computed properties, so each must be raised
            // explicitly. Any property added above that reads Primary needs a line here as well.
            OnPropertyChanged(nameof(PrimaryElapsed));
            OnPropertyChanged(nameof(PrimaryRole));
            OnPropertyChanged(nameof(PrimaryPhase));
            OnPropertyChanged(nameof(PrimaryExecutor));
            OnPropertyChanged(nameof(PrimaryReviewRound));
            OnPropertyChanged(nameof(PrimaryIdleSeconds));
            OnPropertyChanged(nameof(IdleText));
            OnPropertyChanged(nameof(IsIdleWarning));
            OnPropertyChanged(nameof(HealthIcon));
            OnPropertyChanged(nameof(HasIssue));
            OnPropertyChanged(nameof(PrimaryFailureKind));
            OnPropertyChanged(nameof(PrimaryWhatBroke));
            OnPropertyChanged(nameof(PrimaryConsequence));
            OnPropertyChanged(nameof(PrimaryActionTaken));
            OnPropertyChanged(nameof(PrimaryExpectedFromUser));
            OnPropertyChanged(nameof(HasDiagnosis));
            // Raised even though Update leaves the cognit text unchanged.
            OnPropertyChanged(nameof(ExecutingCognitText));
            OnPropertyChanged(nameof(HasExecutingCognit));
        }
    }
}
