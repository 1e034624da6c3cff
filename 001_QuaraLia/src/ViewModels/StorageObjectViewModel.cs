using QuaraLia.Core.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One row of the storage manager's object list.
/// </summary>
public sealed class StorageObjectViewModel
{
    public StorageObjectViewModel(StorageObject item) => Item = item;

    public StorageObject Item { get; }
    public string Id => Item.Id;
    public string Name => Item.Name;
    public string ContentType => Item.ContentType;
    public long SizeBytes => Item.SizeBytes;
    public DateTime CreatedAt => Item.CreatedAt.ToLocalTime();
    public string Origin => Item.Origin;
    public bool IsShared => Item.IsShared;
}
