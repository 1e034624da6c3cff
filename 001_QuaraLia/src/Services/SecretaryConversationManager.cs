using System.Linq;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// Per-chat registry of live <see cref="SecretarySession"/> instances.
///
/// <b>Creation is lazy</b>: nothing in this class touches a backend, a
/// provider, or a cognit assignment until the first <see cref="GetOrCreate"/>
/// call for a given chat id — this class only memoises whatever callers asked
/// for so far.
///
/// <b>Teardown</b>: <see cref="Teardown"/> stops and forgets one chat's
/// session; <see cref="DisposeAll"/> stops and forgets every session. Both
/// snapshot the transcript before stopping.
/// </summary>
public sealed class SecretaryConversationManager : IDisposable
{
    private readonly SecretaryBackendBuilder _builder;
    private readonly ISecretaryConversationStore _store;
    private readonly Func<string> _claudeExePathProvider;
    private readonly object _lock = new();
    private readonly Dictionary<string, SecretarySession> _sessions = new(StringComparer.Ordinal);

    /// <param name="store">
    /// Optional — defaults to <see cref="SecretaryConversationStore"/> (the
    /// durable per-chat snapshot every session is saved to on completion and
    /// reloaded from on creation).
    /// </param>
    /// <param name="backendFactory">
    /// Optional seam passed straight through to
    /// <see cref="SecretaryBackendBuilder"/> — production callers omit it,
    /// tests pass a stub.
    /// </param>
    public SecretaryConversationManager(
        CognitRegistry cognits,
        OpenAiProviderRegistry providers,
        OpenAiCompatibleService llm,
        Func<string> claudeExePathProvider,
        ISecretaryConversationStore? store = null,
        Func<SecretaryBackendSpec, ICliChatBackend>? backendFactory = null)
    {
        _builder = new SecretaryBackendBuilder(cognits, providers, llm, backendFactory);
        _store = store ?? new SecretaryConversationStore();
        _claudeExePathProvider = claudeExePathProvider
            ?? throw new ArgumentNullException(nameof(claudeExePathProvider));
    }

    /// <summary>
    /// Returns the live session for <paramref name="chatId"/>, creating it
    /// (resolving the chat's <c>secretary</c> assignment through
    /// <see cref="SecretaryBackendBuilder"/>) on first request and memoising
    /// it for every request after that until <see cref="Teardown"/> or
    /// <see cref="DisposeAll"/>. If two first-callers race, the one that
    /// inserts first wins and the other's session is stopped.
    ///
    /// A freshly created session is pre-loaded with whatever
    /// <see cref="SecretaryConversationStore"/> has saved for this chat id —
    /// <see cref="SecretarySession.RehydrateTurns"/> — and subscribes
    /// <see cref="SecretarySession.OnCompleted"/> to snapshot the durable
    /// store again after every completed turn.
    /// </summary>
    public SecretarySession GetOrCreate(string chatId, string project, string? workingDir)
    {
        if (string.IsNullOrEmpty(chatId))
            throw new ArgumentException("chatId is required", nameof(chatId));

        lock (_lock)
        {
            if (_sessions.TryGetValue(chatId, out var existing))
                return existing;
        }

        // Keep backend construction out of the session map lock, then
        // re-check before inserting the session.
        var claudeExePath = _claudeExePathProvider() ?? "claude";
        // Build and the store read run outside the lock, so a slow build for one chat does not
        // block lookups for others. Two first callers for the same chat may therefore both build a
        // session.
        var result = _builder.Build(chatId, project, workingDir, claudeExePath);
        var session = new SecretarySession(result.Backend, result.Kind, result.ActingName);
        var saved = _store.Load(chatId);
        if (saved.Count > 0) session.RehydrateTurns(saved);
        // The handler captures this chatId and session, so each completed turn saves that
        // session's transcript under that id.
        session.OnCompleted += () => Snapshot(chatId, session);

        lock (_lock)
        {
            // Second check: whoever inserted first wins. The later session is stopped and never
            // enters the map, so callers only ever see one session per chat.
            if (_sessions.TryGetValue(chatId, out var raced))
            {
                session.Stop();
                return raced;
            }
            _sessions[chatId] = session;
            return session;
        }
    }

    /// <summary>
    /// Stops and forgets whatever session is live for
    /// <paramref name="chatId"/> — no-op if none is (e.g. the chat's
    /// Secretary was never actually started).
    /// </summary>
    public void Teardown(string chatId)
    {
        if (string.IsNullOrEmpty(chatId)) return;
        SecretarySession? session;
        lock (_lock)
        {
            // Removal happens under the lock, with the save and stop outside it. A concurrent
            // GetOrCreate for this chat then builds a new session rather than returning the one
            // being stopped.
            if (!_sessions.Remove(chatId, out session)) return;
        }
        Snapshot(chatId, session);
        session.Stop();
    }

    /// <summary>Stops and forgets every live session.</summary>
    public void DisposeAll()
    {
        List<KeyValuePair<string, SecretarySession>> snapshot;
        lock (_lock)
        {
            // Copy and clear under the lock; saving and stopping run outside it so slow sessions
            // do not hold other threads.
            snapshot = _sessions.ToList();
            _sessions.Clear();
        }
        // Snapshot first, then Stop.
        foreach (var (chatId, session) in snapshot)
        {
            Snapshot(chatId, session);
            session.Stop();
        }
    }

    public void Dispose() => DisposeAll();

    private void Snapshot(string chatId, SecretarySession session)
    {
        // Failures are logged and swallowed. A failed save therefore never keeps Teardown or
        // DisposeAll from stopping the session, or keeps DisposeAll from reaching the remaining
        // sessions.
        try
        {
            _store.Save(chatId, session.SnapshotTranscript());
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_SNAPSHOT", $"Snapshot for {chatId} failed: {ex.Message}");
        }
    }
}
