namespace QuaraLia.Core.Abstractions;

public enum TransportFaultKind
{
    HostTimeout,
    ConnectionLost,
    BackendDisposed,
    HostError
}
