namespace QuaraLia.Core.Models;

/// <summary>Why a span of chat was left for cold catch-up.</summary>
public enum SecretaryColdSpanReason
{
    Incomplete,
    ReadError,
    ClassifierFaultedSlice,
    ContextWindowExceeded,
    PreFixSkipAdvanced,
}
