/*
 * One titled block of body text within a chat brief.
 */
namespace QuaraLia.Core.Models;

public class ChatBriefSection
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}
