namespace QuaraLia.Core.Abstractions;

public interface IContextMessage
{
    MessageRole Role { get; }

    string Text { get; }

    bool IsArchived { get; }
}
