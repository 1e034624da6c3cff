using System.Security.Cryptography;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcOps;

/// <summary>The protector and the vault path are process-wide, so these tests run one at a time.</summary>
[CollectionDefinition("SvcOpsSecrets", DisableParallelization = true)]
public sealed class SvcOpsSecretsCollection { }

[Collection("SvcOpsSecrets")]
public sealed class SettingsVaultTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ql-settings-" + Guid.NewGuid().ToString("N"));
    private readonly AesGcmLocalSecretProtector _protector;
    private readonly string _oldVaultPath = SecretVaultService.VaultPath;

    public SettingsVaultTests()
    {
        Directory.CreateDirectory(_dir);
        _protector = new AesGcmLocalSecretProtector(Path.Combine(_dir, "keys", "local-at-rest.key"));
        SettingsService.SetProtectorForTests(_protector);
        SecretVaultService.VaultPath = Path.Combine(_dir, "vault.json");
    }

    public void Dispose()
    {
        SettingsService.ResetProtectorForTests();
        SecretVaultService.VaultPath = _oldVaultPath;
        _protector.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void SettingsSaveAndLoadRoundTrip()
    {
        var service = new SettingsService(_dir);
        var fresh = service.Load();
        Assert.Equal(SettingsService.CurrentSettingsVersion, fresh.SettingsVersion);
        Assert.False(File.Exists(service.SettingsFilePath));

        fresh.UpdateChannel = "beta";
        fresh.MaxParallelTeamProjects = 3;
        fresh.NewProjectsRoot = "/work/projects";
        service.Save(fresh);

        var back = new SettingsService(_dir).Load();
        Assert.Equal(("beta", 3, "/work/projects"), (back.UpdateChannel, back.MaxParallelTeamProjects, back.NewProjectsRoot));
        Assert.False(service.LastLoadFailed);
    }

    [Fact]
    public void OldSettingsMigrateOnceAndPlainSshPasswordIsProtected()
    {
        var service = new SettingsService(_dir);
        File.WriteAllText(service.SettingsFilePath,
            """{"settingsVersion":0,"reviewAutoRetries":3,"reservedSessionPct":10,"reservedWeeklyPct":5,"maxParallelTeamProjects":2,"sshMasterPassword":"hunter2"}""");

        var migrated = service.Load();
        Assert.Equal((9, 22, 8, 2, 0), (migrated.SettingsVersion, migrated.ReviewAutoRetries, migrated.ReservedSessionPct, migrated.ReservedWeeklyPct, migrated.MaxParallelTeamProjects));
        Assert.Equal("hunter2", SettingsService.Unprotect(migrated.SshMasterPasswordProtected));
        Assert.DoesNotContain("hunter2", migrated.SshMasterPasswordProtected);

        var persisted = new SettingsService(_dir).Load(persistMigrations: false);
        Assert.Equal(SettingsService.CurrentSettingsVersion, persisted.SettingsVersion);
    }

    [Fact]
    public void UnreadableSettingsAreKeptAsACorruptBackup()
    {
        var service = new SettingsService(_dir);
        File.WriteAllText(service.SettingsFilePath, "{ not json");

        var loaded = service.Load();
        Assert.True(service.LastLoadFailed);
        Assert.Equal(SettingsService.CurrentSettingsVersion, loaded.SettingsVersion);
        Assert.Equal("{ not json", File.ReadAllText(service.SettingsFilePath + ".corrupt"));
    }

    [Fact]
    public void OrchestratorListsStartWhenAbsentAndAnUnreadableFileKeepsTheCallersSettings()
    {
        var service = new SettingsService(_dir);
        var settings = service.Load();
        settings.UpdateChannel = "beta";
        service.Save(settings);
        service.UpdateOrchestratorProjects(settings, list => { list.Add("/p"); return true; });
        Assert.Equal(new[] { "/p" }, new SettingsService(_dir).Load().OrchestratorActiveProjects);

        File.WriteAllText(service.SettingsFilePath, "{ not json");
        service.UpdateOrchestratorLimitPauses(settings, list => { list.Add(new OrchestratorLimitPause { ProjectPath = "/p" }); return true; });
        var back = new SettingsService(_dir).Load();
        Assert.Equal(("beta", "/p"), (back.UpdateChannel, back.OrchestratorLimitPauses!.Single().ProjectPath));
    }

    [Fact]
    public void ProtectedValuesRoundTripAndForeignBlobsFail()
    {
        var blob = SettingsService.Protect("token-123");
        Assert.Equal("token-123", SettingsService.Unprotect(blob));
        Assert.Equal("", SettingsService.Protect(""));

        var tampered = Convert.FromBase64String(blob);
        tampered[^1] ^= 0xFF;
        Assert.Throws<CryptographicException>(() => SettingsService.Unprotect(Convert.ToBase64String(tampered)));
        Assert.False(SettingsService.TryUnprotect(Convert.ToBase64String(new byte[40]), out var plain));
        Assert.Equal("", plain);
    }

    [Fact]
    public void VaultStoresOnlyCipherTextAndTombstonesRemovals()
    {
        var settingsService = new SettingsService(_dir);
        var vault = new SecretVaultService(settingsService, new AppSettings());
        vault.Load();
        var entry = new VaultEntry { Name = "Deploy Key", Category = VaultCategory.ApiKey, ValueProtected = SettingsService.Protect("s3cret-value") };
        vault.AddOrUpdate(entry);
        Assert.DoesNotContain("s3cret-value", File.ReadAllText(SecretVaultService.VaultPath));

        var reloaded = new SecretVaultService(settingsService, new AppSettings());
        reloaded.Load();
        var stored = reloaded.GetByName("deploy key");
        Assert.NotNull(stored);
        Assert.Equal("s3cret-value", reloaded.GetDecryptedValue(stored!.Id));
        Assert.Contains("**Deploy Key**", reloaded.BuildPreambleSection());
        Assert.DoesNotContain("s3cret-value", reloaded.BuildPreambleSection());

        Assert.True(reloaded.Remove(stored.Id));
        Assert.Empty(reloaded.GetAll());
        Assert.Equal("", reloaded.GetDecryptedValue(stored.Id));
        var tombstone = reloaded.GetVaultDataCopy().Entries.Single();
        Assert.NotNull(tombstone.DeletedAt);
        Assert.Null(tombstone.ValueProtected);
    }

    [Fact]
    public void CloudMergeTakesTheNewerCopyAndKeepsAGoodLocalValue()
    {
        var vault = new SecretVaultService(new SettingsService(_dir), new AppSettings());
        vault.Load();
        var local = new VaultEntry { Name = "A", ValueProtected = SettingsService.Protect("local") };
        vault.AddOrUpdate(local);
        var localUpdated = vault.GetById(local.Id)!.UpdatedAt;

        vault.ApplyCloudData(new VaultData
        {
            Entries =
            {
                new VaultEntry { Id = local.Id, Name = "A renamed", ValueProtected = "", UpdatedAt = localUpdated.AddMinutes(1) },
                new VaultEntry { Name = "B", ValueProtected = SettingsService.Protect("cloud") },
                new VaultEntry { Name = "Broken", ValueProtected = "" },
            },
        });

        var merged = vault.GetById(local.Id)!;
        Assert.Equal("A renamed", merged.Name);
        Assert.Equal("local", vault.GetDecryptedValue(local.Id));
        Assert.Equal(new[] { "A renamed", "B" }, vault.GetAll().Select(e => e.Name).OrderBy(n => n));

        Assert.Equal(localUpdated.AddMinutes(1), merged.UpdatedAt);
        vault.ApplyCloudData(new VaultData { Entries = { new VaultEntry { Id = local.Id, Name = "tie", UpdatedAt = merged.UpdatedAt } } });
        Assert.Equal("tie", vault.GetById(local.Id)!.Name);
        vault.ApplyCloudData(new VaultData { Entries = { new VaultEntry { Id = local.Id, Name = "older", UpdatedAt = localUpdated } } });
        Assert.Equal("tie", vault.GetById(local.Id)!.Name);
    }

    [Fact]
    public async Task TokenRenewalStoresTheNewTokenBacksOffOnFailureAndLatchesOnRejection()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var replies = new Queue<(System.Net.HttpStatusCode Code, string Body)>();
        var sent = 0;
        Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken _)
        {
            sent++;
            Assert.EndsWith("/auth/session/renew", request.RequestUri!.AbsolutePath);
            var (code, body) = replies.Dequeue();
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(body) });
        }
        var statePath = Path.Combine(_dir, "cloud-auth.json");
        var auth = new CloudAuthService(statePath, Send, () => now);
        Assert.Equal(RenewOutcome.NoToken, await auth.RenewAsync());
        auth.SimulateLoginForTests("token-1");

        replies.Enqueue((System.Net.HttpStatusCode.OK, """{"token":"token-2","expiresInSeconds":3600}"""));
        Assert.Equal(RenewOutcome.Renewed, await auth.RenewAsync());
        Assert.Equal("token-2", new CloudAuthService(statePath, Send, () => now).GetBearerToken());
        Assert.DoesNotContain("token-2", File.ReadAllText(statePath));

        now = now.AddMinutes(2);
        replies.Enqueue((System.Net.HttpStatusCode.Unauthorized, "{}"));
        Assert.Equal(RenewOutcome.TransientError, await auth.RenewAsync());
        Assert.Equal(RenewOutcome.TransientError, await auth.RenewAsync());
        Assert.Equal(2, sent);
        Assert.False(auth.NeedsRelogin);

        now = now.AddSeconds(31);
        replies.Enqueue((System.Net.HttpStatusCode.Unauthorized, """{"error":"invalid_token"}"""));
        Assert.Equal(RenewOutcome.Unauthorized, await auth.RenewAsync());
        Assert.True(auth.NeedsRelogin);
        Assert.Equal(RenewOutcome.Unauthorized, await auth.RenewAsync());
        Assert.Equal(3, sent);
    }
}
