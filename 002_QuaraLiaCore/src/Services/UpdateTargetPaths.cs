using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Microsoft.Win32.SafeHandles;

namespace QuaraLia.Core.Services;

/// <summary>
/// Immutable data transfer object describing sanitized and verified deployment paths.
/// </summary>
public sealed record UpdateTargetPaths(
    bool IsBridge,
    bool HasRuntimes,
    bool HasHeadless,
    bool IsFolder,
    string VersionLabel,
    string RawSourceExe,
    string RawTargetExe,
    string SanitizedLogPath,
    string SanitizedUpdatesDir,
    string SourceExe,
    string TargetExe,
    string CurrentExe,
    string BackupExe,
    string MarkerPath,
    string RollbackPath,
    string SourceRuntimes,
    string TargetRuntimes,
    string SourceHeadless,
    string TargetHeadless,
    string CleanupPath,
    string PsTargetExe
);
