using System.IO;
using QuaraLia.Infrastructure;

namespace QuaraLia.Tests.Desktop;

public class SafeIoTests
{
    [Fact]
    public void TryRun_RunsTheSave()
    {
        var ran = false;
        Assert.True(SafeIo.TryRun(() => ran = true, "test"));
        Assert.True(ran);
    }

    [Theory]
    [InlineData(typeof(IOException))]
    [InlineData(typeof(UnauthorizedAccessException))]
    public void TryRun_TransientIoFailure_SkipsTheSave(Type exceptionType)
    {
        Assert.False(SafeIo.TryRun(() => throw (Exception)Activator.CreateInstance(exceptionType)!, "test"));
    }

    [Fact]
    public void TryRun_OtherFailure_Propagates()
    {
        Assert.Throws<InvalidOperationException>(() => SafeIo.TryRun(() => throw new InvalidOperationException(), "test"));
    }
}
