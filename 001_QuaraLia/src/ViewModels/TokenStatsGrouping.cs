namespace QuaraLia.ViewModels;

/// <summary>How the token statistics are grouped.</summary>
public enum TokenStatsGrouping
{
    ByRecordType,
    ByMachine,
    ByAccount
}
