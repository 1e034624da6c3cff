namespace QuaraLia.Core.Abstractions;

/// <summary>
/// A session-terminating CLI transport fault, carried as a kind and a message, with an optional
/// code and the side that tripped it (<see cref="Origin"/>, defaulted).
/// </summary>
public sealed record CliTransportFault(TransportFaultKind Kind, string Message, string? Code = null, TransportFaultOrigin Origin = TransportFaultOrigin.AccountBackend);
