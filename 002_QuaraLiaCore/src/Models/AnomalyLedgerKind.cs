namespace QuaraLia.Core.Models;

public enum AnomalyLedgerKind
{
    AbortedStream,
    StalledExecutor
}
