/*
 * Renders a TaskSpec as a markdown preamble. It starts with a title heading and a status and
 * creation-date line. Then it adds one "###" section for each non-empty text field or non-empty
 * list, always in the fixed order below. It ends with a coherence-check directive only when both
 * Goal and Proposal are set. There is one static method with no shared state, and the result is
 * trimmed of trailing whitespace.
 */
using System.Text;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Builds the markdown task preamble from a <see cref="TaskSpec" />. Pure formatter — no store
/// or view-model dependencies.
/// </summary>
public static class TaskPreambleFormatter
{
    /// <summary>
    /// Expects a non-null task whose UseCases, AcceptanceCriteria, Checklist and ChecklistDone
    /// lists are non-null, because they are read directly and a null would throw
    /// NullReferenceException.
    /// </summary>
    public static string Build(TaskSpec task)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"## Current Task: {task.Title}");
        // The yyyy-MM-dd format keeps only the date part of CreatedAt, and Status is written
        // through its default string form.
        sb.AppendLine($"Status: {task.Status} | Created: {task.CreatedAt:yyyy-MM-dd}");

        // IsNullOrEmpty lets whitespace-only text through, so a field holding only spaces still
        // produces its heading.
        if (!string.IsNullOrEmpty(task.Goal))
        {
            // The blank line before each heading keeps sections apart in rendered markdown,
            // whichever earlier sections were skipped.
            sb.AppendLine();
            sb.AppendLine("### Goal");
            sb.AppendLine(task.Goal);
        }

        if (task.UseCases.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Use Cases");
            foreach (var uc in task.UseCases)
                sb.AppendLine($"- {uc}");
        }

        if (!string.IsNullOrEmpty(task.Contracts))
        {
            sb.AppendLine();
            sb.AppendLine("### Contracts");
            sb.AppendLine(task.Contracts);
        }

        if (!string.IsNullOrEmpty(task.Specifications))
        {
            sb.AppendLine();
            sb.AppendLine("### Specifications");
            sb.AppendLine(task.Specifications);
        }

        if (!string.IsNullOrEmpty(task.Prototype))
        {
            sb.AppendLine();
            sb.AppendLine("### Prototype");
            sb.AppendLine(task.Prototype);
        }

        if (!string.IsNullOrEmpty(task.Proposal))
        {
            sb.AppendLine();
            sb.AppendLine("### Proposed Solution");
            sb.AppendLine(task.Proposal);
        }

        if (!string.IsNullOrEmpty(task.Plan))
        {
            sb.AppendLine();
            sb.AppendLine("### Plan");
            sb.AppendLine(task.Plan);
        }

        if (task.AcceptanceCriteria.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Acceptance Criteria");
            // Acceptance criteria are always written as unchecked boxes, since no completion state
            // for them is read here.
            foreach (var ac in task.AcceptanceCriteria)
                sb.AppendLine($"- [ ] {ac}");
        }

        if (task.Checklist.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Checklist");
            for (var i = 0; i < task.Checklist.Count; i++)
            {
                // ChecklistDone is matched to Checklist by index, and the bounds check treats
                // missing flags as not done. For example, three items with flags [true] give "-
                // [x]", "- [ ]", "- [ ]"; extra flags are ignored.
                var done = i < task.ChecklistDone.Count && task.ChecklistDone[i];
                sb.AppendLine($"- [{(done ? "x" : " ")}] {task.Checklist[i]}");
            }
        }

        if (!string.IsNullOrEmpty(task.Notes))
        {
            sb.AppendLine();
            sb.AppendLine("### Notes");
            sb.AppendLine(task.Notes);
        }

        // Directive: when both a Goal and a Proposal exist, require the agent to check that the
        // proposal actually solves the stated goal before implementing.
        if (!string.IsNullOrEmpty(task.Goal) && !string.IsNullOrEmpty(task.Proposal))
        {
            sb.AppendLine();
            sb.AppendLine("### ⚠ Coherence Check (MANDATORY before implementation)");
            sb.AppendLine("Before writing ANY code, verify Goal↔Proposal coherence:");
            sb.AppendLine("1. Re-read **Goal** above — what exactly is broken or missing?");
            sb.AppendLine("2. Re-read **Proposed Solution** — what exactly will you do?");
            sb.AppendLine("3. **Causality test**: \"If I execute Proposal, will the specific problem in Goal disappear?\" — not \"will things improve generally\", but will THIS problem be solved?");
            sb.AppendLine("4. **Side-effect test**: \"Does Proposal introduce a new problem that didn't exist before?\"");
            sb.AppendLine("5. If step 3 answer is NO — STOP. You are solving the wrong problem. Rewrite Proposal before proceeding.");
            sb.AppendLine("6. If step 4 answer is YES — flag the side-effect to the user before proceeding.");
            sb.AppendLine();
            sb.AppendLine("This check exists because LLMs tend to confidently solve a *related but different* problem than the one stated. The user may not be technical enough to catch this. You are the last line of defense.");
        }

        // TrimEnd drops the newline left by the last AppendLine, so the preamble ends on its final
        // text character.
        return sb.ToString().TrimEnd();
    }
}
