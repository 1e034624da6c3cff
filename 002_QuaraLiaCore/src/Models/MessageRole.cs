/*
 * Author roles for messages; SystemTrigger is a separate member from System.
 */
namespace QuaraLia.Core.Models;

public enum MessageRole
{
    User,
    Assistant,
    System,
    SystemTrigger,
    Tool,
}
