using System.Collections.Generic;

namespace QuaraLia.Core.Models;

/// <summary>
/// A plan-discussion dialog captured from the <c>AskUserQuestion</c> tool: the question(s)
/// the model asked, plus its suggested answers.
/// </summary>
public class PlanDiscussionResult
{
    /// <summary>The extracted questions, in tool order. May be empty.</summary>
    public List<PlanDiscussionQuestion> Questions { get; set; } = new();
}

/// <summary>One question from the batch, with its position and suggested answers.</summary>
public class PlanDiscussionQuestion
{
    /// <summary>Position within the batch.</summary>
    public int Index { get; set; }

    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string Question { get; set; } = "";

    /// <summary>
    /// Starts empty, so a question without suggestions has an empty list rather than null.
    /// </summary>
    public List<string> SuggestedAnswers { get; set; } = new();
}
