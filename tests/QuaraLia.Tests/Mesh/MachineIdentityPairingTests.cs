using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Tests.Mesh;

public sealed class MachineIdentityPairingTests : TempDirTest
{
    [Fact]
    public void Identity_IsMintedOnceAndReloadedFromMachineJson()
    {
        var first = MachineIdentity.LoadOrCreate(Dir);
        var again = MachineIdentity.LoadOrCreate(Dir);

        Assert.Matches("^m-[0-9a-f]{12}$", first.MachineId);
        Assert.Equal(first.MachineId, again.MachineId);
        Assert.Equal(first.MachineId, MachineIdentity.TryLoad(Dir)!.MachineId);
    }

    [Fact]
    public void Identity_CorruptMachineJson_IsReminted()
    {
        File.WriteAllText(Path.Combine(Dir, "machine.json"), "{ not json");

        Assert.Null(MachineIdentity.TryLoad(Dir));
        var minted = MachineIdentity.LoadOrCreate(Dir);
        Assert.Equal(minted.MachineId, MachineIdentity.TryLoad(Dir)!.MachineId);
    }

    [Fact]
    public void PairingToken_SealedAtRest_SurvivesARestartAndOnlyItselfValidates()
    {
        var key = Path.Combine(Dir, "keys", "local-at-rest.key");
        var (token, created) = new PairingTokenStore(Dir, new AesGcmLocalSecretProtector(key)).GetOrCreate();

        var restarted = new PairingTokenStore(Dir, new AesGcmLocalSecretProtector(key));

        Assert.True(created);
        Assert.Equal((token, false), restarted.GetOrCreate());
        Assert.DoesNotContain(token, File.ReadAllText(restarted.FilePath));
        Assert.True(restarted.Validate(token));
        Assert.False(restarted.Validate(token[..^1] + (token[^1] == '0' ? '1' : '0')));
        Assert.False(restarted.Validate(""));
    }

    [Fact]
    public void PairingToken_UnderALostKey_IsRemintedAndTheOldEnvelopeKept()
    {
        var (old, _) = new PairingTokenStore(Dir, new AesGcmLocalSecretProtector(Path.Combine(Dir, "k1"))).GetOrCreate();

        var (fresh, created) = new PairingTokenStore(Dir, new AesGcmLocalSecretProtector(Path.Combine(Dir, "k2"))).GetOrCreate();

        Assert.True(created);
        Assert.NotEqual(old, fresh);
        Assert.True(File.Exists(Path.Combine(Dir, "pairing-token.bin.undecryptable")));
    }
}
