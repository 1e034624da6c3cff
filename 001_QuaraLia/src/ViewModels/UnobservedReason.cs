namespace QuaraLia.ViewModels;

/// <summary>Why a machine's token statistics could not be read.</summary>
public enum UnobservedReason
{
    Offline,
    Timeout,
    Error,
    UnknownVerb,
    MethodUnavailable
}
