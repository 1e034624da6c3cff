using System.Text.Json;
using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// A chat's question card answers through the latch (ChatSessionViewModel.SubmitAnswer): held while the limit holds.
public class HeldAnswerLatchTests
{
    [Fact]
    public void A_question_card_answer_waits_out_the_limit_then_delivers_the_questions_and_chosen_labels()
    {
        var latch = new HeldAnswerLatch();
        const string questions = """[{"question":"Which db?","options":[{"label":"SQLite"},{"label":"Postgres"}]},{"question":"Extras?","multiSelect":true}]""";
        latch.SetAnswer("req-1", "tool-1", questions, new List<(string, IReadOnlyList<string>)>
        {
            ("Which db?", new[] { "Postgres" }),
            ("Extras?", new[] { "Cache", "Logs" }),
        });
        latch.Arm();
        string? delivered = null;

        Assert.False(latch.TryRelease(false, () => true, () => delivered = latch.UpdatedInputJson));
        Assert.True(latch.TryRelease(false, () => false, () => delivered = latch.UpdatedInputJson));

        using var doc = JsonDocument.Parse(delivered!);
        Assert.Equal(questions, doc.RootElement.GetProperty("questions").GetRawText());
        var answers = doc.RootElement.GetProperty("answers");
        Assert.Equal("Postgres", answers.GetProperty("Which db?").GetString());
        Assert.Equal("Cache, Logs", answers.GetProperty("Extras?").GetString());
        Assert.Equal(new[] { "Which db? → Postgres", "Extras? → Cache, Logs" }, latch.DisplayLines);
        Assert.Equal(("req-1", "tool-1"), (latch.RequestId, latch.ToolUseId));
    }
}
