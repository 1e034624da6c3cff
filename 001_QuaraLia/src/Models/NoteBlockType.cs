namespace QuaraLia.Models;

/// <summary>
/// Kind of one block of a rich note: text, or an image.
/// </summary>
public enum NoteBlockType
{
    Text,
    Image
}
