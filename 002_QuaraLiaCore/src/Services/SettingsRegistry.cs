using System.Reflection;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The settings accessor the session tool layer reads, built as an ALLOWLIST.
/// Only properties listed in <see cref="BuildAllow"/> are exposed; every other
/// AppSettings property gets a synthesized, non-exposed DENY descriptor.
///
/// Values that carry a secret or identity (credentials, tokens, e-mail,
/// activation data) are never readable through this registry.  Cloud-sync and
/// remote-access switches and options that start paid work are get-only.
/// </summary>
public static class SettingsRegistry
{
    /// <summary>
    /// Markers that identify a secret / identity value.  Words listed in
    /// <see cref="SecretMarkerExemptWords"/> are removed before matching.
    /// </summary>
    private static readonly string[] SecretMarkers =
    {
        "token", "secret", "credential", "password", "vault", "email", "activation"
    };

    /// <summary>
    /// Each exempt word is replaced with a space, not removed. The text on either side of it
    /// therefore cannot join up into a new marker.
    /// </summary>
    private static readonly string[] SecretMarkerExemptWords = { "secretary" };

    /// <summary>The explicit, reviewed expose allowlist.</summary>
    private static readonly Dictionary<string, SettingDescriptor> Allow = BuildAllow();

    /// <summary>
    /// C# runs the static field initializers, including Allow = BuildAllow(), before this
    /// constructor body. That is why Allow is already filled when the check below reads it. If
    /// Allow became a property built in this body, it would have to be built first.
    /// </summary>
    static SettingsRegistry()
    {
        var props = typeof(AppSettings).GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var propNames = props.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);

        // A stale Allow key that no longer exists on AppSettings is a wiring bug —
        // fail fast instead of silently dropping the entry.
        var unknown = Allow.Keys.Where(k => !propNames.Contains(k)).ToArray();
        if (unknown.Length > 0)
            throw new InvalidOperationException(
                "SettingsRegistry ALLOW table references properties that do not exist on AppSettings: "
                + string.Join(", ", unknown));

        var all = new List<SettingDescriptor>(props.Length);
        foreach (var p in props)
        {
            all.Add(Allow.TryGetValue(p.Name, out var allowed) ? allowed : BuildDeny(p));
        }
        All = all;
        ByKey = all.ToDictionary(d => d.Key, StringComparer.Ordinal);
    }

    /// <summary>A descriptor for every public AppSettings property, exposed or denied.</summary>
    public static IReadOnlyList<SettingDescriptor> All { get; }

    /// <summary>Lookup by AppSettings property name (returns even denied rows).</summary>
    public static IReadOnlyDictionary<string, SettingDescriptor> ByKey { get; }

    /// <summary>Is the key exposed for GET?</summary>
    public static bool IsGetExposed(string key) => Allow.ContainsKey(key);

    // -----------------------------------------------------------------
    // Allowlist (explicit; every entry deliberate)
    // -----------------------------------------------------------------

    private static Dictionary<string, SettingDescriptor> BuildAllow()
    {
        // Keys are case-sensitive, and a repeated key in the calls below overwrites the earlier
        // entry without an error.
        var d = new Dictionary<string, SettingDescriptor>(StringComparer.Ordinal);

        // ---- SAFE: get + set ----
        void sb(string key, string type, Func<AppSettings, object?> get, Action<AppSettings, object?> set,
                Func<object?, string?>? validator = null)
            => d[key] = new SettingDescriptor(key, type, get, set, true, false, null, validator);

        // Setters without a validator rely on the cast alone. A value of the wrong type, or a null
        // unboxed to bool or int, throws instead of being stored.
        sb("ShowEnhancedThinking", "bool", s => s.ShowEnhancedThinking, (s, v) => s.ShowEnhancedThinking = (bool)v!);
        sb("HrDelegationEnabled", "bool", s => s.HrDelegationEnabled, (s, v) => s.HrDelegationEnabled = (bool)v!);
        sb("VoiceInputEnabled", "bool", s => s.VoiceInputEnabled, (s, v) => s.VoiceInputEnabled = (bool)v!);
        sb("GroupTabsByProject", "bool", s => s.GroupTabsByProject, (s, v) => s.GroupTabsByProject = (bool)v!);
        sb("UpdateChannel", "string", s => s.UpdateChannel, (s, v) => s.UpdateChannel = (string)v!,
            v => v is string ch && (ch.Equals("stable", StringComparison.OrdinalIgnoreCase) ||
                                    ch.Equals("beta", StringComparison.OrdinalIgnoreCase))
                ? null : "UpdateChannel must be 'stable' or 'beta'");
        // This setter stores the canonical path and ignores the ok flag. The validator below must
        // therefore run, and pass, before it is called.
        sb("NewProjectsRoot", "string", s => s.NewProjectsRoot, (s, v) =>
        {
            // Route through PathHelper and store its canonical path.
            var (_, canonical, _) = PathHelper.ValidateNewProjectsRoot(v as string);
            s.NewProjectsRoot = canonical;
        },
            v =>
            {
                var (ok, _, reason) = PathHelper.ValidateNewProjectsRoot(v as string);
                // If PathHelper rejects the path without a reason, a generic message is returned
                // so the caller always gets a non-null error.
                return ok ? null : (reason ?? "Invalid NewProjectsRoot path.");
            });
        sb("ReviewAutoRetries", "int", s => s.ReviewAutoRetries, (s, v) => s.ReviewAutoRetries = (int)v!,
            v => v is int n && n >= 0 && n <= 50 ? null
                : "ReviewAutoRetries must be between 0 and 50");
        sb("ReviewSingleProcess", "bool", s => s.ReviewSingleProcess, (s, v) => s.ReviewSingleProcess = (bool)v!);

        // ---- Timing ----
        // DevNudgeSeconds allows 0 (= disabled).
        sb("ReviewTimeoutSeconds", "int", s => s.ReviewTimeoutSeconds, (s, v) => s.ReviewTimeoutSeconds = (int)v!,
            v => v is int n && n >= 30 && n <= 3600 ? null
                : "ReviewTimeoutSeconds must be between 30 and 3600");
        // The lower bound is 0, not 30 as for the timeouts, because 0 turns the nudge off.
        sb("DevNudgeSeconds", "int", s => s.DevNudgeSeconds, (s, v) => s.DevNudgeSeconds = (int)v!,
            v => v is int n && n >= 0 && n <= 3600 ? null
                : "DevNudgeSeconds must be between 0 and 3600");
        sb("DevTimeoutSeconds", "int", s => s.DevTimeoutSeconds, (s, v) => s.DevTimeoutSeconds = (int)v!,
            v => v is int n && n >= 30 && n <= 3600 ? null
                : "DevTimeoutSeconds must be between 30 and 3600");
        sb("AutoConfirmPlanMode", "bool", s => s.AutoConfirmPlanMode, (s, v) => s.AutoConfirmPlanMode = (bool)v!);
        sb("HoldAnswerDuringLimitEnabled", "bool",
            s => s.HoldAnswerDuringLimitEnabled, (s, v) => s.HoldAnswerDuringLimitEnabled = (bool)v!);
        sb("ContextSnapshotEnabled", "bool",
            s => s.ContextSnapshotEnabled, (s, v) => s.ContextSnapshotEnabled = (bool)v!);

        // ---- Failover, archive and usage-limit settings ----
        sb("ModelFailoverEnabled", "bool",
            s => s.ModelFailoverEnabled, (s, v) => s.ModelFailoverEnabled = (bool)v!);
        sb("HotSwapThreshold", "int",
            s => s.HotSwapThreshold, (s, v) => s.HotSwapThreshold = (int)v!,
            v => v is int n && n >= 0 && n <= 50 ? null
                : "HotSwapThreshold must be between 0 and 50");
        // The range is 1 day to about 10 years; 0 is rejected.
        sb("ArchiveRetentionDays", "int",
            s => s.ArchiveRetentionDays, (s, v) => s.ArchiveRetentionDays = (int)v!,
            v => v is int n && n >= 1 && n <= 3650 ? null
                : "ArchiveRetentionDays must be between 1 and 3650");
        // Enum.IsDefined also rejects numeric values that have no name, such as a cast 99, which
        // the type test alone would accept.
        sb("LimitControlMode", "enum",
            s => s.LimitControlMode, (s, v) => s.LimitControlMode = (LimitControlMode)v!,
            v => v is LimitControlMode m && Enum.IsDefined(m) ? null
                : $"LimitControlMode must be one of: {string.Join(", ", Enum.GetNames(typeof(LimitControlMode)))}");
        sb("ReservedSessionPct", "int",
            s => s.ReservedSessionPct, (s, v) => s.ReservedSessionPct = (int)v!,
            v => v is int n && n >= 0 && n <= 100 ? null
                : "ReservedSessionPct must be between 0 and 100");
        sb("ReservedWeeklyPct", "int",
            s => s.ReservedWeeklyPct, (s, v) => s.ReservedWeeklyPct = (int)v!,
            v => v is int n && n >= 0 && n <= 100 ? null
                : "ReservedWeeklyPct must be between 0 and 100");
        sb("UsageRefreshMode", "enum",
            s => s.UsageRefreshMode, (s, v) => s.UsageRefreshMode = (UsageRefreshMode)v!,
            v => v is UsageRefreshMode m && Enum.IsDefined(m) ? null
                : $"UsageRefreshMode must be one of: {string.Join(", ", Enum.GetNames(typeof(UsageRefreshMode)))}");
        // This range is 5 to 30 minutes.
        sb("UsageFixedIntervalSeconds", "int",
            s => s.UsageFixedIntervalSeconds, (s, v) => s.UsageFixedIntervalSeconds = (int)v!,
            v => v is int n && n >= 300 && n <= 1800 ? null
                : "UsageFixedIntervalSeconds must be between 300 and 1800");

        // ---- SAFE: get only ----
        d["ReviewerEnabled"] = new SettingDescriptor(
            "ReviewerEnabled", "bool", s => s.ReviewerEnabled, null, true, false);
        d["TesterEnabled"] = new SettingDescriptor(
            "TesterEnabled", "bool", s => s.TesterEnabled, null, true, false);
        // WorkingDirectory is the startup-only seed — read-only exposure.
        d["WorkingDirectory"] = new SettingDescriptor(
            "WorkingDirectory", "string", s => s.WorkingDirectory, null, false, false,
            "read-only (startup default only)");

        // ---- Not exposed, but readable GET-ONLY ----
        d["CloudSyncEnabled"] = new SettingDescriptor(
            "CloudSyncEnabled", "bool", s => s.CloudSyncEnabled, null, false, false,
            "security-sensitive — change via Settings UI");
        // This entry is in the allowlist only so the value can be read. The missing setter and the
        // Reason text refuse any change.
        d["RemoteAccessEnabled"] = new SettingDescriptor(
            "RemoteAccessEnabled", "bool", s => s.RemoteAccessEnabled, null, false, false,
            "security-sensitive — change via Settings UI");
        d["AutoStartTeamTasks"] = new SettingDescriptor(
            "AutoStartTeamTasks", "bool", s => s.AutoStartTeamTasks, null, false, false,
            "starts work and spends tokens — change via Settings UI");
        d["MaxParallelTeamProjects"] = new SettingDescriptor(
            "MaxParallelTeamProjects", "int", s => s.MaxParallelTeamProjects, null, false, false,
            "starts work and spends tokens — change via Settings UI");
        d["AutoApprovePlans"] = new SettingDescriptor(
            "AutoApprovePlans", "bool", s => s.AutoApprovePlans, null, false, false,
            "starts work and spends tokens — change via Settings UI");
        d["UnattendedPushMaxDirtyFiles"] = new SettingDescriptor(
            "UnattendedPushMaxDirtyFiles", "int", s => s.UnattendedPushMaxDirtyFiles, null, false, false,
            "safety threshold for unattended commit+push — change via Settings UI");

        return d;
    }

    // -----------------------------------------------------------------
    // Deny synthesis (every AppSettings property NOT allowlisted)
    // -----------------------------------------------------------------

    /// <summary>
    /// Builds the non-exposed DENY descriptor for a property outside the
    /// allowlist.  Names matching a secret marker are secret and unreadable;
    /// Window*/RecentFolders/geometry are UI state; collections and complex
    /// types are reported as such; anything else is denied by default.
    /// </summary>
    private static SettingDescriptor BuildDeny(PropertyInfo p)
    {
        var name = p.Name;
        var clr = p.PropertyType;

        // Match the identity/credential markers; "secretary" is a human
        // title, not a secret, and is removed before matching.
        var lower = name.ToLowerInvariant();
        // Only the marker test uses probe; the "geometry" test below still reads the full
        // lowercased name.
        var probe = lower;
        foreach (var word in SecretMarkerExemptWords)
            probe = probe.Replace(word, " ", StringComparison.Ordinal);
        // Markers match as plain substrings of the lowercased name. "SmtpPasswordLength" or
        // "EmailNotifications" therefore count as secret and become unreadable, even if the value
        // itself holds no secret.
        var secretMark = SecretMarkers.Any(m => probe.Contains(m, StringComparison.Ordinal));

        string reason;
        if (secretMark) reason = "carries a secret or identity value";
        else if (name.StartsWith("Window", StringComparison.Ordinal) || name == "RecentFolders"
                 || lower.Contains("geometry", StringComparison.Ordinal)) reason = "UI/view state";
        else if (name == "WorkingDirectory") reason = "read-only (startup default only)";
        else if (name == "ExtremeCodeEnabled") reason = "legacy alias of ReviewerEnabled — read/set ReviewerEnabled instead";
        else if (IsCollectionOrComplex(clr)) reason = "collection/complex property";
        else reason = "not exposed to sessions (ambiguous — denied by default)";

        // A secret's getter throws instead of returning null or a placeholder, so no value can
        // leak through this descriptor. Callers must check Secret before calling Get.
        Func<AppSettings, object?> get = secretMark
            ? _ => throw new InvalidOperationException(
                $"Setting '{name}' carries a secret and cannot be read")
            : s => p.GetValue(s);

        return new SettingDescriptor(
            name, MapClrType(clr), get, null,
            Settable: false,
            IsSecret: secretMark,
            DenyReason: reason);
    }

    /// <summary>True when the declared type is a collection/complex object.</summary>
    private static bool IsCollectionOrComplex(Type t)
    {
        // Nullable types are judged by their underlying type, so int? is treated like int.
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u == typeof(string) || u.IsPrimitive || u.IsEnum || u == typeof(decimal) ||
            u == typeof(DateTime) || u == typeof(DateTimeOffset))
            return false;
        // string is handled above because it implements IEnumerable and would otherwise count as a
        // collection. Value types that are not primitive, such as TimeSpan or Guid, count as
        // complex.
        return typeof(System.Collections.IEnumerable).IsAssignableFrom(u) ||
               u.IsClass || (u.IsValueType && !u.IsPrimitive);
    }

    private static string MapClrType(Type t)
    {
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u == typeof(bool)) return "bool";
        // long, short and byte are all reported as "int". 246: decimal is reported as "double".
        if (u == typeof(int) || u == typeof(long) || u == typeof(short) || u == typeof(byte)) return "int";
        if (u == typeof(double) || u == typeof(float) || u == typeof(decimal)) return "double";
        if (u == typeof(string)) return "string";
        if (u.IsEnum) return "enum";
        // Every other type, such as TimeSpan or a list, is reported as "object".
        return "object";
    }
}
