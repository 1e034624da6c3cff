namespace QuaraLia.Services.Highlighting;
/// <summary>
/// What caused a completion check to run. Only emitted as a boolean on
/// completion_request / completion_show — never the surrounding text, which
/// a user edits without being asked to expose.
/// </summary>
public enum CompletionTrigger
{
    /// <summary>
    /// Only this kind goes out with completion events, never the surrounding text.
    /// </summary>
    Manual,
    Dot,
    Typing,
    Angle,
}
