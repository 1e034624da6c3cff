using System.Windows;
using QuaraLia.Core.Services;
using QuaraLia.Models;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// One row in the per-record-type stats DataGrid. Plain DTO — avg/p95 as
/// raw numbers so they can be formatted per column.
/// </summary>
public record TokenStatsRow(
    string RecordType,
    int Count,
    long AvgTokens,
    long P95Tokens,
    decimal? AvgEur,
    decimal? P95Eur,
    double? AvgSessionPct,
    double? P95SessionPct,
    double? AvgWeeklyPct,
    double? P95WeeklyPct);
