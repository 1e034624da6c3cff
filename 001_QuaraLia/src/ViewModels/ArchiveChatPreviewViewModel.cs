using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Read-only preview of a saved (archived) chat. Lazy-loads and projects the full
    /// <see cref="ChatHistoryEntry"/> JSON into <see cref="MessageViewModel"/>s.
    /// The file read + JSON deserialize + projection run on a background task; the
    /// loaded entry is not retained after projection so abandoned previews don't pin it.
    /// </summary>
    public class ArchiveChatPreviewViewModel : ViewModelBase, IDisposable
    {
        private const string LoadFailureMessage = "This archived chat could not be opened (file missing or corrupted).";
        private readonly ChatHistoryService _chatHistory;
        private volatile bool _disposed;
        private bool _isLoading;
        private bool _hasError;
        private string _errorMessage = string.Empty;
        private string _title = string.Empty;
        private string _chatId = string.Empty;
        private string _projectPath = string.Empty;

        /// <summary>
        /// Seam: schedules the blocking read+deserialize+project work off the UI thread.
        /// Defaults to Task.Run; tests replace it to make completion deterministic.
        /// </summary>
        internal Func<Func<List<MessageViewModel>>, CancellationToken, Task<List<MessageViewModel>>> OffThreadReadScheduler { get; set; }
            = (work, ct) => Task.Run(work, ct);

        public ObservableCollection<MessageViewModel> Messages { get; } = new ObservableCollection<MessageViewModel>();

        public ArchiveChatPreviewViewModel(ChatHistoryService chatHistory)
        {
            _chatHistory = chatHistory;
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public bool HasError
        {
            get => _hasError;
            private set => SetProperty(ref _hasError, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public string Title
        {
            get => _title;
            private set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// Marks every projected row from this view as archived chronology.
        /// </summary>
        public bool IsArchivedMarker => true;

        public string ChatId
        {
            get => _chatId;
            private set => SetProperty(ref _chatId, value);
        }

        public string ProjectPath
        {
            get => _projectPath;
            private set => SetProperty(ref _projectPath, value);
        }

        /// <summary>
        /// Load the archive contents. The read + deserialize + projection runs on a
        /// background task; only host-thread assignment of <see cref="HasError"/>,
        /// <see cref="ErrorMessage"/>, and the <see cref="Messages"/> append happen on
        /// the caller's (UI) thread. Cancellation observed before start, after each
        /// projected row, and after scheduler return.
        /// </summary>
        public async Task LoadAsync(string chatId, string title, string projectPath, CancellationToken ct)
        {
            ChatId = chatId;
            Title = title;
            ProjectPath = projectPath;
            HasError = false;
            ErrorMessage = string.Empty;

            // Previous rows are disposed before loading starts, so a failed or cancelled load
            // leaves Messages empty rather than showing the old chat.
            DisposeAndClearMessages();

            IsLoading = true;
            try
            {
                var projected = await OffThreadReadScheduler(() =>
                {
                    // Checked before the file read so an already-cancelled token skips the I/O
                    // entirely.
                    ct.ThrowIfCancellationRequested();
                    var entry = _chatHistory.Load(chatId);
                    // A null entry is not treated as an error here; it is turned into the error
                    // state after returning to the caller's thread.
                    if (entry is null) return null;

                    var result = new List<MessageViewModel>(entry.Messages.Count);
                    foreach (var message in entry.Messages)
                    {
                        ct.ThrowIfCancellationRequested();
                        result.Add(MessageVmFactory.FromStored(message));
                    }
                    return result;
                }, ct).ConfigureAwait(true);

                // Rows built for a preview that was cancelled or disposed during the read are
                // disposed instead of added.
                if (ct.IsCancellationRequested || _disposed)
                {
                    if (projected is not null)
                        foreach (var vm in projected) vm.Dispose();
                    return;
                }

                // Null means the load failed; an empty list is a chat with no messages and shows
                // no error.
                if (projected is null)
                {
                    HasError = true;
                    ErrorMessage = LoadFailureMessage;
                    return;
                }

                foreach (var vm in projected) Messages.Add(vm);
            }
            catch (OperationCanceledException)
            {
                // Caller's CTS fired before / during the off-thread read. Keep Messages
                // empty and leave the preview in a neutral not-loading state.
            }
            catch (Exception)
            {
                HasError = true;
                ErrorMessage = LoadFailureMessage;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void DisposeAndClearMessages()
        {
            // Copied before Clear so every row has left the collection before it is disposed.
            var old = Messages.ToList();
            Messages.Clear();
            foreach (var vm in old)
                vm.Dispose();
        }

        public void Dispose()
        {
            // Set first so a LoadAsync still in flight sees it after its await and disposes its
            // results instead of adding them.
            _disposed = true;
            DisposeAndClearMessages();
        }
    }
}
