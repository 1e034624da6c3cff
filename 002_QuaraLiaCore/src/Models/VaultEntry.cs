/*
 * Represents a stored secret with a protected value, category, notes, tags, timestamps, optional
 * expiry with a warning window, a deletion time and lists limiting allowed actions, origins and
 * hosts. Clone gives a copy with its own lists, and GetExpiryStatus reports days left and expiry
 * state by calendar day.
 */
using System.Linq;

namespace QuaraLia.Core.Models;

public class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public VaultCategory Category { get; set; } = VaultCategory.Other;
    public string? ValueProtected { get; set; }
    public string? Notes { get; set; }
    public List<string> Tags { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Default warning window is 14 days; zero or less turns off the approaching flag in
    /// GetExpiryStatus.
    /// </summary>
    public int WarningDays { get; set; } = 14;

    public DateTime? DeletedAt { get; set; }

    // Restriction fields
    public List<string> AllowedActions { get; set; } = new();
    public List<string> AllowedOrigins { get; set; } = new();
    public List<string> AllowedHosts { get; set; } = new();

    /// <summary>
    /// Tag and restriction lists are copied into new lists, so changing the clone's lists leaves
    /// the original's untouched.
    /// </summary>
    public VaultEntry Clone() => new()
    {
        Id = Id,
        Name = Name,
        Category = Category,
        ValueProtected = ValueProtected,
        Notes = Notes,
        Tags = Tags.ToList(),
        CreatedAt = CreatedAt,
        UpdatedAt = UpdatedAt,
        ExpiresAt = ExpiresAt,
        WarningDays = WarningDays,
        DeletedAt = DeletedAt,
        AllowedActions = AllowedActions.ToList(),
        AllowedOrigins = AllowedOrigins.ToList(),
        AllowedHosts = AllowedHosts.ToList()
    };

    public (int DaysUntilExpiry, bool IsExpired, bool IsApproachingExpiry) GetExpiryStatus()
    {
        // No expiry gives (0, false, false), so 0 days here does not mean it expires today.
        if (ExpiresAt == null)
            return (0, false, false);

        // Both sides are cut to dates, so time of day is ignored; ExpiresAt is compared as stored,
        // without conversion to UTC.
        var today = DateTime.UtcNow.Date;
        var expiryDate = ExpiresAt.Value.Date;
        var daysUntilExpiry = (expiryDate - today).Days;

        var isExpired = daysUntilExpiry < 0;
        // With WarningDays 14: expiry in 10 days gives (10, false, true); expiry today gives (0,
        // false, true); yesterday gives (-1, true, false).
        var isApproaching = !isExpired && WarningDays > 0 && daysUntilExpiry <= WarningDays;

        return (daysUntilExpiry, isExpired, isApproaching);
    }
}
