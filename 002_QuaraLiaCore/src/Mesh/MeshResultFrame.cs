namespace QuaraLia.Core.Mesh;

/// <summary>
/// A <c>result</c> frame answering the command with the same <see cref="Id"/>: <see cref="Ok"/>
/// with <see cref="Data"/>, or not ok with <see cref="Error"/>.
/// </summary>
public sealed class MeshResultFrame
{
    public int V { get; set; } = 1;
    public string Kind { get; set; } = MeshFrameKind.Result;
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public object? Data { get; set; }
    public MeshResultError? Error { get; set; }
    public string? From { get; set; }
    public string? ProfileId { get; set; }

    public static MeshResultFrame Success(string id, object? data) =>
        new() { Id = id, Ok = true, Data = data };

    public static MeshResultFrame Failure(string id, string code, string message, bool retryable = false, object? details = null) =>
        new()
        {
            Id = id,
            Ok = false,
            Error = new MeshResultError { Code = code, Message = message, Retryable = retryable, Details = details },
        };
}
