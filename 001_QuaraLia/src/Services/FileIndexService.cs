namespace QuaraLia.Services;

/// <summary>
/// The per-process project file index that the tab host hands to every tab. No caller reads
/// anything from it yet.
/// </summary>
public class FileIndexService
{
}
