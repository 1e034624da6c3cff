using System.Security.Cryptography;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcPipeSsh;

/// <summary>
/// The secret protector, the vault file and the SSH store files are process-wide, so these share
/// the serialized secrets collection.
/// </summary>
[Collection("SvcOpsSecrets")]
public sealed class SshClientServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-ssh-").FullName;
    private readonly AesGcmLocalSecretProtector _protector;
    private readonly string _oldVault = SecretVaultService.VaultPath;
    private readonly string _oldConnections = SshClientService.ConnectionsPath;
    private readonly string _oldKeys = SshClientService.KeysPath;

    public SshClientServiceTests()
    {
        _protector = new AesGcmLocalSecretProtector(Path.Combine(_dir, "at-rest.key"));
        SettingsService.SetProtectorForTests(_protector);
        SecretVaultService.VaultPath = Path.Combine(_dir, "vault.json");
        SshClientService.ConnectionsPath = Path.Combine(_dir, "ssh-connections.json");
        SshClientService.KeysPath = Path.Combine(_dir, "ssh-keys.json");
    }

    public void Dispose()
    {
        SettingsService.ResetProtectorForTests();
        SecretVaultService.VaultPath = _oldVault;
        SshClientService.ConnectionsPath = _oldConnections;
        SshClientService.KeysPath = _oldKeys;
        _protector.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private SshClientService NewService()
    {
        var vault = new SecretVaultService(new SettingsService(_dir), new AppSettings());
        vault.Load();
        var ssh = new SshClientService(vault);
        ssh.Load();
        return ssh;
    }

    [Fact]
    public async Task Key_IsStoredInTheVaultAndSurvivesARestart()
    {
        using var rsa = RSA.Create(2048);
        var pem = rsa.ExportRSAPrivateKeyPem();

        var created = await NewService().CreateKeyAsync("deploy", pem);

        Assert.Equal("ssh-rsa", created.KeyType);
        Assert.Null(created.PrivateKeySecretName);
        Assert.DoesNotContain("PRIVATE KEY", File.ReadAllText(SshClientService.KeysPath));
        var reloaded = NewService();
        Assert.Equal("deploy", Assert.Single(await reloaded.GetKeysAsync()).Name);
        Assert.Equal(pem, await reloaded.ExportPrivateKeyAsync(created.Id));
    }

    [Fact]
    public async Task Connection_KeepsItsPasswordInTheVaultOnly()
    {
        var ssh = NewService();
        var request = new SshConnection { Name = "box", Host = "127.0.0.1", Port = 22, Username = "deploy", AuthMethod = SshAuthMethod.Password };

        await Assert.ThrowsAsync<ArgumentException>(() => ssh.CreateConnectionAsync(request));
        var conn = await ssh.CreateConnectionAsync(request, "s3cret-pw");

        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(SshClientService.ConnectionsPath));
        Assert.Equal("box", Assert.Single(await NewService().GetConnectionsAsync()).Name);
        Assert.Equal(conn.Id, (await ssh.GetConnectionsAsync())[0].Id);
    }

    [Fact]
    public async Task Connections_AnUnreadableFileIsKeptAsideBeforeTheNextSave()
    {
        File.WriteAllText(SshClientService.ConnectionsPath, "[{\"name\":\"box\",");
        var ssh = NewService();

        await ssh.CreateConnectionAsync(new SshConnection { Name = "new", Host = "127.0.0.1", Port = 22, Username = "deploy", AuthMethod = SshAuthMethod.Password }, "pw");

        var kept = Assert.Single(Directory.GetFiles(_dir, "ssh-connections.json.unreadable-*"));
        Assert.Equal("[{\"name\":\"box\",", File.ReadAllText(kept));
    }
}
