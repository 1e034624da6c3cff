namespace QuaraLia.Core.Models;

/// <summary>
/// SFTP favorite/bookmark. Lets the user save a frequently-visited remote path
/// with an optional display label.
/// </summary>
public class SftpFavorite
{
    /// <summary>
    /// Path starts empty rather than null; Label stays null until set.
    /// </summary>
    public string Path { get; set; } = "";
    public string? Label { get; set; }
}
