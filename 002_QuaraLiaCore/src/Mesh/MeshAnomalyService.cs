using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// <c>anomaly.report</c>: the WORKER-side report channel.
/// The provider's detectors (WorkerUnavailable / ExecutionFailed / MissingCapability,
/// see AnomalyDetector.EvaluateWorker) need failure data only the worker can see, so
/// the front asks the worker for what it recorded. Read-only handler (non-mutating +
/// Group-only by registration — the always-allow read family).
///
/// The payload is <see cref="AnomalyReportCommand"/>'s provider-neutral envelope
/// (owner OR other machine of the group): the worker resolves the bare
/// user@domain identity itself against its own user anchors.
/// </summary>
public sealed class MeshAnomalyService : IDisposable
{
    /// <summary>
    /// Must match the name registered below.
    /// </summary>
    public static IReadOnlyList<string> CommandNames { get; } = new[] { "anomaly.report" };

    public void Register(MeshRouter router)
    {
        router.Register("anomaly.report", new MeshCommandHandler(HandleAnomalyReport), false);
    }

    private Task<object?> HandleAnomalyReport(MeshCommandFrame command, MeshConnectionContext _)
    {
        try
        {
            // Absent params become a default JsonElement, and ParseAndMerge decides whether that
            // input is acceptable.
            var merged = AnomalyReportCommand.ParseAndMerge(command.Params.GetValueOrDefault());
            return Task.FromResult<object?>(new { ok = true, merged });
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is mapped to a non-retryable INVALID_PARAMS, since the same
            // input would fail again. Any other exception propagates unchanged.
            throw new MeshErrorException(
                "INVALID_PARAMS",
                ex.Message,
                retryable: false,
                details: null);
        }
    }

    public void Dispose()
    {
        // No owned resources.
    }
}
