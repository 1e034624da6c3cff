namespace QuaraLia;

/// <summary>Whether a machine's dependency report could be read.</summary>
public enum NodeDependencyReadState
{
    Reported,
    Unsupported,
    Unavailable
}
