using QuaraLia.ViewModels;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class AccountOperationSubChatNoticeTests
{
    [Fact]
    public void Every_account_operation_has_its_own_notice_and_an_unlisted_kind_throws()
    {
        var notices = Enum.GetValues<AccountOperationKind>().Select(AccountOperationSubChatNotice.Format).ToList();

        Assert.Equal(notices.Count, notices.Distinct().Count());
        Assert.All(notices, n => Assert.EndsWith("this sub-chat will not resume.", n));
        Assert.Equal("Stopped by an account switch - this sub-chat will not resume.",
            AccountOperationSubChatNotice.Format(AccountOperationKind.Switch));
        Assert.Throws<ArgumentOutOfRangeException>(() => AccountOperationSubChatNotice.Format((AccountOperationKind)99));
    }
}
