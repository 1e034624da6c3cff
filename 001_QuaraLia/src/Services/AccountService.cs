namespace QuaraLia.Services;

/// <summary>
/// The Claude accounts service the chats may be handed (ChatSessionServices.Account). No caller
/// reads anything from it yet.
/// </summary>
public class AccountService
{
    public bool IsSwitching { get; set; }
}
