using System.Collections.Generic;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// A single 5W2H+H (plus E) question derived from plan-discussion implication analysis.
    /// </summary>
    public class PlanDiscussionQuestion
    {
        /// <summary>The zero-based index of this question within the batch.</summary>
        public int Index { get; set; }

        /// <summary>The 5W2H+H (plus E) question text itself.</summary>
        public string Question { get; set; } = "";

        /// <summary>Optional suggested answers the user may pick instead of typing their own.</summary>
        public List<string> SuggestedAnswers { get; set; } = new List<string>();
    }

    /// <summary>
    /// The result of running plan-discussion implication analysis over a plan.
    /// Carries 5W2H+H (plus E) clarifying questions for refining the plan before execution.
    /// </summary>
    public class PlanDiscussionResult
    {
        /// <summary>The set of 5W2H+H (plus E) clarifying questions.</summary>
        public List<PlanDiscussionQuestion> Questions { get; set; } = new List<PlanDiscussionQuestion>();
    }
}
