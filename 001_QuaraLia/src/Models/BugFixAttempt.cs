namespace QuaraLia.Models;

/// <summary>One fix attempt on a bug: its number, when, the hypothesis tried and the result ("FIXED" or other).</summary>
public class BugFixAttempt
{
    public int Attempt { get; set; }
    public DateTime Date { get; set; }
    public string? Hypothesis { get; set; }
    public string? Result { get; set; }
}
