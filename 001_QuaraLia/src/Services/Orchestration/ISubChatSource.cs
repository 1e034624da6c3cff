/*
 * Lists active sub-chats, signals changes to them, and stops one by id.
 */
namespace QuaraLia.Services.Orchestration;
public interface ISubChatSource
{
    IReadOnlyList<SubChatDescriptor> ActiveSubChats { get; }
    event Action? OnChanged;
    void Stop(string id);
}
