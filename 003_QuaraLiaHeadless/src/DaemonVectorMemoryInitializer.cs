using QuaraLia.Core;
using QuaraLia.Services;

namespace QuaraLia.Headless;

/// <summary>
/// Makes the daemon's vector memory usable on demand — idempotent and
/// never-throwing. The headless host registers <c>VectorMemoryService</c> but does
/// not initialize it at boot; callers invoke this instead, which downloads the
/// embedding model if absent and runs <c>InitializeAsync</c>.
/// </summary>
internal sealed class DaemonVectorMemoryInitializer
{
    private readonly VectorMemoryService _vectorMemory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _done;

    public DaemonVectorMemoryInitializer(VectorMemoryService vectorMemory)
    {
        _vectorMemory = vectorMemory;
    }

    /// <summary>
    /// Ensures the daemon's vector memory is initialized. Safe for concurrent
    /// callers (single-flight via the gate), a no-op once done or while the
    /// service already reports available, and never throws: a failure is logged
    /// and the next call tries again.
    /// </summary>
    public async Task EnsureInitializedAsync(CancellationToken ct = default)
    {
        // This fast path skips the gate once initialization has succeeded or the service is
        // already up.
        if (Volatile.Read(ref _done) != 0 || _vectorMemory.IsAvailable)
        {
            return;
        }

        try
        {
            // Cancellation while waiting returns before the try/finally, so a gate that was never
            // acquired is never released.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Checked again under the gate, because another caller may have finished initializing
            // while this one waited.
            if (Volatile.Read(ref _done) != 0 || _vectorMemory.IsAvailable)
            {
                return;
            }

            if (!EmbeddingModelManager.IsModelDownloaded())
            {
                var downloaded = await EmbeddingModelManager.DownloadAsync(null, ct).ConfigureAwait(false);
                // _done stays 0 when the download fails, so the next call tries again.
                if (!downloaded)
                {
                    CoreDiagnostics.Log("DAEMON_VECTOR_INIT", "Embedding model download did not complete — vector.search stays unavailable");
                    return;
                }
            }

            // InitializeAsync takes no token, so cancellation is checked here for the last time
            // before it starts.
            ct.ThrowIfCancellationRequested();
            await _vectorMemory.InitializeAsync().ConfigureAwait(false);

            if (_vectorMemory.IsAvailable)
            {
                // _done is set only when the service reports available. A run that completes but
                // leaves it unavailable is retried on the next call.
                Volatile.Write(ref _done, 1);
                CoreDiagnostics.Log("DAEMON_VECTOR_INIT", "Vector memory initialized — vector.search available on the daemon");
            }
            else
            {
                CoreDiagnostics.Log("DAEMON_VECTOR_INIT", "InitializeAsync completed but the ONNX runtime is unavailable — vector.search stays unavailable");
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Never throws: a vector-init failure must never take the headless host down.
            QuaraLia.Core.CoreDiagnostics.Log("DAEMON_VECTOR_INIT", $"Vector memory initialization failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }
}
