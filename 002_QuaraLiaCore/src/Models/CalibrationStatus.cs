namespace QuaraLia.Core.Models;

/// <summary>
/// Learned limit→tokens calibration lifecycle. Defined in Core (not App) so the
/// limit-model abstraction (IUsageRatioProvider) and future Core consumers can
/// reference it without depending on the host's TokenUsagePerLimitStore.
/// Values preserved from the original App-side enum — ordinal/serialization unchanged.
/// </summary>
public enum CalibrationStatus
{
    /// <summary>
    /// Ordinal and name must stay as they are, since stored values and the status display depend on
    /// them.
    /// </summary>
    NotCalibrated,
    Calibrating,
    Ready
}
