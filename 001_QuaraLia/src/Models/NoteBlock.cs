namespace QuaraLia.Models;

/// <summary>
/// One block of a rich note; NoteBlockTemplateSelector picks its template by <see cref="Type"/>.
/// </summary>
public class NoteBlock
{
    public NoteBlockType Type { get; set; }
}
