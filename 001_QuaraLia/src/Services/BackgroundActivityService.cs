using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using QuaraLia.Core.Abstractions;
using QuaraLia.Models;

namespace QuaraLia.Services;

/// <summary>
/// Tracks generic background work (summaries, batch operations) at the application
/// level so it is not tied to per-chat-window lifetime. Background activities outlive
/// individual chat windows and gate application close for operations that would lose
/// work if the user quit.
/// </summary>
public class BackgroundActivityService
{
    private readonly IUiDispatcher _ui;
    private readonly object _lock = new();
    /// <summary>
    /// _store is the authoritative list under _lock; Activities is its UI-thread mirror and may
    /// briefly lag behind it.
    /// </summary>
    private readonly List<BackgroundActivity> _store = new();

    public ObservableCollection<BackgroundActivity> Activities { get; } = new();

    public BackgroundActivityService(IUiDispatcher ui)
    {
        _ui = ui;
    }

    /// <summary>
    /// Begins tracking a background activity. Returns the activity ID so the
    /// caller can <see cref="Update"/> progress or <see cref="Complete"/> it later.
    /// </summary>
    public Guid Begin(string category, string? chatId, SafetyLevel safetyLevel, TimeSpan? estimated,
        string description)
    {
        var activity = new BackgroundActivity
        {
            Id = Guid.NewGuid(),
            Category = category,
            ChatId = chatId,
            SafetyLevel = safetyLevel,
            EstimatedDuration = estimated,
            StartedAtUtc = DateTime.UtcNow,
            Description = description,
        };
        lock (_lock) { _store.Add(activity); }
        // The UI collection is changed only on the dispatcher thread, since WPF bindings require
        // it.
        OnUI(() =>
        {
            // Skip the add if the activity was already completed before this ran.
            lock (_lock) { if (!_store.Contains(activity)) return; }
            Activities.Add(activity);
        });
        return activity.Id;
    }

    /// <summary>
    /// Updates the description/progress of an in-flight activity.
    /// </summary>
    public void Update(Guid id, string description)
    {
        BackgroundActivity? target;
        // The description is assigned on the UI thread so bound views see the change on their own
        // thread.
        lock (_lock) { target = _store.Find(a => a.Id == id); }
        if (target != null)
            OnUI(() => target.Description = description);
    }

    /// <summary>
    /// Marks an activity as finished and removes it from the tracked list.
    /// </summary>
    public void Complete(Guid id)
    {
        BackgroundActivity? target;
        lock (_lock)
        {
            target = _store.Find(a => a.Id == id);
            // An unknown or already-completed id is ignored, so Complete is idempotent.
            if (target == null) return;
            _store.Remove(target);
        }
        OnUI(() => Activities.Remove(target));
    }

    /// <summary>
    /// Returns the worst safety level across all tracked activities:
    /// <see cref="SafetyLevel.BlocksClose"/> if any are present, otherwise
    /// <see cref="SafetyLevel.LossOnClose"/> if any, otherwise
    /// <see cref="SafetyLevel.SafeToClose"/>.
    /// </summary>
    public static SafetyLevel WorstSafetyLevel(IEnumerable<BackgroundActivity> activities)
    {
        var worst = SafetyLevel.SafeToClose;
        foreach (var a in activities)
        {
            // BlocksClose outranks LossOnClose, which outranks SafeToClose; an empty sequence
            // yields SafeToClose.
            if (a.SafetyLevel == SafetyLevel.BlocksClose)
                return SafetyLevel.BlocksClose; // Can't get worse
            if (a.SafetyLevel == SafetyLevel.LossOnClose)
                worst = SafetyLevel.LossOnClose;
        }
        return worst;
    }

    /// <summary>
    /// Returns activities tracked for a specific chat window (a null chatId matches
    /// activities not bound to any chat).
    /// </summary>
    public IEnumerable<BackgroundActivity> ForChat(string? chatId)
    {
        lock (_lock)
            return _store.Where(a => a.ChatId == chatId).ToList();
    }

    private void OnUI(Action action)
    {
        // When no UI is available the action is dropped; _store is still updated, so queries and
        // ForChat stay correct.
        if (!_ui.IsAvailable) return;
        if (_ui.CheckAccess())
        {
            action();
            return;
        }
        _ui.Post(action);
    }
}
