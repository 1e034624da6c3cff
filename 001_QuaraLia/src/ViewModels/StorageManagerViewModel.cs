using System.Collections.ObjectModel;
using System.Windows.Input;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// State of the cloud storage manager (StorageManagerControl): the listed objects, the sort
/// order, uploads and deletions through <see cref="StorageCloudClient"/>.
/// </summary>
public sealed class StorageManagerViewModel : ViewModelBase
{
    private readonly StorageCloudClient _storage;
    private readonly CloudAuthService _auth;
    private string? _sort;
    private string _statusText = "";

    public StorageManagerViewModel(StorageCloudClient storage, CloudAuthService auth)
    {
        _storage = storage;
        _auth = auth;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public ObservableCollection<StorageObjectViewModel> Objects { get; } = new();

    /// <summary>Storage is reachable only with a cloud sign-in.</summary>
    public bool IsConfigured => _auth.HasToken;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }

    public async Task RefreshAsync()
    {
        OnPropertyChanged(nameof(IsConfigured));
        if (!IsConfigured)
        {
            StatusText = "Sign in to the cloud to use storage.";
            return;
        }

        var result = await _storage.ListAsync(new StorageListFilter(Sort: _sort));
        if (!result.Ok)
        {
            StatusText = result.Reason ?? "Could not list storage.";
            return;
        }

        Objects.Clear();
        foreach (var item in result.Items)
            Objects.Add(new StorageObjectViewModel(item));
        StatusText = $"{Objects.Count} object(s)";
    }

    public async Task UploadPathsAsync(IReadOnlyList<string> paths)
    {
        int failed = 0;
        string? reason = null;
        foreach (var path in paths)
        {
            var result = await _storage.PutAsync(path);
            if (!result.Ok)
            {
                failed++;
                reason = result.Reason;
            }
        }

        await RefreshAsync();
        if (failed > 0)
            StatusText = $"{failed} of {paths.Count} upload(s) failed: {reason}";
    }

    public void ReportDropHadNoFiles() => StatusText = "Only files can be uploaded; folders were skipped.";

    /// <summary>
    /// Sorts the list by the column's field; the same column again reverses the order.
    /// </summary>
    public Task SortByAsync(string field)
    {
        _sort = _sort == field ? field + "_desc" : field;
        return RefreshAsync();
    }

    public async Task DeleteAsync(StorageObjectViewModel item)
    {
        var result = await _storage.RemoveAsync(item.Id);
        if (!result.Ok)
        {
            StatusText = result.Reason ?? "Could not delete the object.";
            return;
        }

        Objects.Remove(item);
        StatusText = $"Deleted {item.Name}.";
    }
}
