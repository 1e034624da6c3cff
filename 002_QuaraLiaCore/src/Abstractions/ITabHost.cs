/*
 * Gives access to all sub-chat items and to the active chat session, which may be null.
 */
namespace QuaraLia.Core.Abstractions
{
    public interface ITabHost
    {
        System.Collections.Generic.IReadOnlyList<ISubChatItem> GlobalSubChatItems { get; }
        IChatSession? ActiveChatSession { get; }
    }
}
