namespace QuaraLia.Core.Mesh;

/// <summary>The <c>error</c> object of a failed <see cref="MeshResultFrame"/>.</summary>
public sealed class MeshResultError
{
    /// <summary>One of the <see cref="MeshErrorCodes"/> strings.</summary>
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Retryable { get; set; }
    public object? Details { get; set; }
}
