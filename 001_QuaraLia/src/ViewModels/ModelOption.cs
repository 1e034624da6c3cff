namespace QuaraLia.ViewModels;

/// <summary>
/// Represents a model option for a CLI provider dropdown.
/// Label is shown in the UI; CliValue is the value handed to the CLI.
/// </summary>
public record ModelOption
{
    public string Label { get; init; } = "";
    public string CliValue { get; init; } = "";

    /// <summary>
    /// WPF dropdowns without a display path call ToString, so this shows the label.
    /// </summary>
    public override string ToString() => Label;
}
