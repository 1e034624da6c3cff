using System.IO;
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The single-writer chat claim over a folder that every machine of the user sees (the share
/// sync folder): one file per claimed chat holds its <see cref="ChatClaimHolder"/>. A claim lives
/// for <see cref="ClaimLifetime"/> unless renewed. Any read or write failure answers a degraded
/// status, which the coordinator shows and the chat keeps working.
/// </summary>
public sealed class ChatClaimClient
{
    public static readonly TimeSpan ClaimLifetime = TimeSpan.FromMinutes(5);

    private readonly string _claimsDir;
    private readonly string _machineId;
    private readonly string? _displayName;
    private readonly Func<DateTime> _utcNow;

    public ChatClaimClient(string shareDir, string machineId, string? displayName = null, Func<DateTime>? utcNow = null)
    {
        _claimsDir = Path.Combine(shareDir, "claims");
        _machineId = machineId;
        _displayName = displayName;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Claims the chat unless another machine holds a live claim on it.</summary>
    public Task<ChatClaimStatus> AcquireAsync(string chatId, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var holder = Read(chatId, out bool ok);
            if (!ok) return Degraded();
            if (holder != null && IsLive(holder) && holder.MachineId != _machineId) return StatusOf(holder);
            var mine = holder is { } h && h.MachineId == _machineId && IsLive(h) ? h : NewHolder();
            mine.ExpiresAtUtc = _utcNow() + ClaimLifetime;
            return Write(chatId, mine) ? StatusOf(mine) : Degraded();
        }, ct);

    /// <summary>Extends this machine's live claim; true when it was renewed.</summary>
    public Task<bool> RenewAsync(string chatId, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var holder = Read(chatId, out bool ok);
            if (!ok || holder == null || holder.MachineId != _machineId || !IsLive(holder)) return false;
            holder.ExpiresAtUtc = _utcNow() + ClaimLifetime;
            return Write(chatId, holder);
        }, ct);

    /// <summary>Takes the claim even from another machine's live claim.</summary>
    public Task<bool> TakeoverAsync(string chatId, CancellationToken ct = default)
        => Task.Run(() => Write(chatId, NewHolder()), ct);

    public Task<ChatClaimStatus> GetStatusAsync(string chatId, CancellationToken ct = default)
        => Task.Run(() =>
        {
            var holder = Read(chatId, out bool ok);
            if (!ok) return Degraded();
            return holder != null && IsLive(holder) ? StatusOf(holder) : new ChatClaimStatus();
        }, ct);

    /// <summary>Drops this machine's claim (another machine's claim is left alone).</summary>
    public Task ReleaseAsync(string chatId)
        => Task.Run(() =>
        {
            var holder = Read(chatId, out bool ok);
            if (!ok || holder == null || holder.MachineId != _machineId) return;
            try { File.Delete(PathFor(chatId)); }
            catch (Exception ex) { CoreDiagnostics.Log("CHAT_CLAIM", $"Release of {chatId} failed: {ex.Message}"); }
        });

    private ChatClaimHolder NewHolder()
    {
        var now = _utcNow();
        return new ChatClaimHolder { MachineId = _machineId, DisplayName = _displayName, AcquiredAtUtc = now, ExpiresAtUtc = now + ClaimLifetime };
    }

    private bool IsLive(ChatClaimHolder holder) => holder.ExpiresAtUtc > _utcNow();

    private ChatClaimStatus StatusOf(ChatClaimHolder holder)
    {
        holder.AgeSeconds = (long)Math.Max(0, (_utcNow() - holder.AcquiredAtUtc).TotalSeconds);
        return new ChatClaimStatus { Holder = holder, HeldByMe = holder.MachineId == _machineId };
    }

    private static ChatClaimStatus Degraded() => new() { Degraded = true };

    private string PathFor(string chatId)
        => Path.Combine(_claimsDir, string.Concat(chatId.Split(Path.GetInvalidFileNameChars())) + ".json");

    private ChatClaimHolder? Read(string chatId, out bool ok)
    {
        ok = true;
        try
        {
            var path = PathFor(chatId);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ChatClaimHolder>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHAT_CLAIM", $"Reading claim of {chatId} failed: {ex.Message}");
            ok = false;
            return null;
        }
    }

    private bool Write(string chatId, ChatClaimHolder holder)
    {
        try
        {
            Directory.CreateDirectory(_claimsDir);
            var path = PathFor(chatId);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(holder));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHAT_CLAIM", $"Writing claim of {chatId} failed: {ex.Message}");
            return false;
        }
    }
}
