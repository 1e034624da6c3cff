namespace QuaraLia.ViewModels;

/// <summary>What a sub-tab of a project tab shows.</summary>
public enum SubTabType
{
    Chat,
    FileEditor
}
