/*
 * Result records for validating and saving S3 connection settings; a save result can also carry
 * the config.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed record S3ConfigValidationResult(bool Ok, string Reason);

public sealed record S3ConfigSaveResult(
    bool Ok,
    string Reason,
    S3ConnectionConfig? Config);
