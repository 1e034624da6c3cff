namespace QuaraLia.Core.Models;

public class ProjectFolder
{
    /// <summary>
    /// The initializers keep Id, Name and ProjectKeys non-null when a stored record omits them,
    /// because System.Text.Json leaves absent properties untouched.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> ProjectKeys { get; set; } = new();

    /// <summary>
    /// Left-to-right order among siblings in the project strip.
    /// </summary>
    public int StripOrder { get; set; }

    /// <summary>
    /// UI state: whether a Folder card in the project strip is expanded into child project
    /// cards. Persisted so the expansion choice survives restart.
    /// <c>JsonIgnoreCondition.WhenWritingDefault</c> drops the field from disk when it
    /// carries the <c>false</c> default.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsExpanded { get; set; }
}
