namespace QuaraLia.Core.Abstractions;

public enum TransportFaultOrigin
{
    AccountBackend,
    ThirdPartyProvider
}
