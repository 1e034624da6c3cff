namespace QuaraLia.ViewModels;

/// <summary>Whether the Secretary's loop runs.</summary>
public enum SecretaryLoopState
{
    Off,
    Running,
    Paused
}
