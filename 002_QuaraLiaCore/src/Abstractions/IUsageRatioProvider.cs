using QuaraLia.Core.Models;

namespace QuaraLia.Core.Abstractions;

/// <summary>
/// Exposes the learned limit→tokens calibration to the UI layer.
/// Defined in Core so MainWindow can display the calibration status
/// without depending on QuaraLia.App.Services.TokenUsagePerLimitStore directly.
/// </summary>
public interface IUsageRatioProvider
{
    /// <summary>
    /// Consumers should treat the per-1% values as unusable until the status reports Ready.
    /// </summary>
    CalibrationStatus Status { get; }
    /// <summary>
    /// Null means no calibration is known for this model, not zero tokens; callers must handle it
    /// rather than divide by it.
    /// </summary>
    double? GetSessionTokensPer1Pct(string? model);
    double? GetWeeklyTokensPer1Pct(string? model);
}
