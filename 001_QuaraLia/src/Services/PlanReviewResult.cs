/*
 * Carries a plan review's verdict, comments, suggestions and truncation flag.
 */
namespace QuaraLia.Services;

public class PlanReviewResult
{
    /// <summary>
    /// Stays "error" until a caller assigns a verdict.
    /// </summary>
    public string Verdict { get; set; } = "error";
    public string Comments { get; set; } = "";
    public List<string> Suggestions { get; set; } = new();
    public bool MayBeTruncated { get; set; }
}
