using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>The result of resolving an automation job's target chat: a chat id (null when
/// none was resolved) plus a human-readable reason.</summary>
public readonly record struct TargetResolution(string? ChatId, string Reason);

/// <summary>Pure model for chat-tab folders: single-level folders as a view over the flat tab
/// list. The helpers take and return plain data and do no I/O.</summary>
public static class TabFolderModel
{
    /// <summary>A node of the folder-interleaved tab strip.</summary>
    public abstract record StripNode;

    /// <summary>A chat tab in the strip; <see cref="FolderId" /> is set when the tab is shown
    /// as a member of that folder.</summary>
    public sealed record ChatNode(string TabId, string? FolderId = null) : StripNode;

    /// <summary>A folder header in the strip.</summary>
    public sealed record FolderNode(ChatTabFolder Folder) : StripNode;

    /// <summary>Prune <paramref name="folders" /> against the live tab-id list. Pure.
    ///
    /// Member ids that are empty or not in <paramref name="liveChatTabIds" /> are dropped. A chat
    /// id listed in more than one folder goes to the leftmost folder (lowest
    /// <see cref="ChatTabFolder.StripOrder" />, then list position) and is removed from the rest.
    ///
    /// Returns new folder records in <paramref name="folders" />' given order, each keeping its
    /// surviving ids in their stored order. A null or empty folders list yields an empty list.</summary>
    public static List<ChatTabFolder> Reconcile(
        IReadOnlyList<string> liveChatTabIds, IReadOnlyList<ChatTabFolder> folders)
    {
        // A null or empty folders list returns before the live list is read. Otherwise a null live
        // list becomes an empty set, and every member is dropped.
        if (folders is null || folders.Count == 0) return new List<ChatTabFolder>();
        var liveSet = liveChatTabIds is null
            ? new HashSet<string>()
            : new HashSet<string>(liveChatTabIds);

        // Resolve leftmost-wins ownership across ALL folders first (order matters).
        var ordered = folders
            .Select((f, i) => (folder: f, index: i))
            .OrderBy(x => x.folder.StripOrder)
            .ThenBy(x => x.index)
            .ToList();
        // claimed spans all folders, so an id kept by an earlier-ordered folder is skipped here. A
        // duplicate inside one folder is also kept only once.
        var claimed = new HashSet<string>();
        var survivors = new Dictionary<int, List<string>>(); // keyed on the ORIGINAL folders index
        foreach (var (folder, index) in ordered)
        {
            var keep = new List<string>();
            foreach (var id in folder.ChatTabIds ?? new List<string>())
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (!liveSet.Contains(id)) continue;        // dead: dropped from the whole model
                if (!claimed.Add(id)) continue;              // already owned by a leftmost folder
                keep.Add(id);
            }
            // Survivors are keyed by original position, so the rebuild below can restore the
            // caller's order after the StripOrder-sorted pass. Every folder gets an entry, so
            // survivors[i] never misses.
            survivors[index] = keep;
        }

        // Rebuild in the caller's `folders` order.
        var result = new List<ChatTabFolder>(folders.Count);
        for (var i = 0; i < folders.Count; i++)
        {
            var src = folders[i];
            // New records are built instead of editing src, so the caller's folders and their id
            // lists are left untouched.
            result.Add(new ChatTabFolder
            {
                Id = src.Id,
                Name = src.Name,
                StripOrder = src.StripOrder,
                IsExpanded = src.IsExpanded,
                ChatTabIds = survivors[i],
            });
        }
        return result;
    }

    /// <summary>The folder snapshot to persist: null while <paramref name="foldersLoaded" /> is
    /// false, otherwise the <see cref="Reconcile" />d folders. Pure.</summary>
    public static List<ChatTabFolder>? PersistableSnapshot(
        IReadOnlyList<string> liveChatTabIds, IReadOnlyList<ChatTabFolder> folders, bool foldersLoaded)
    {
        // Null rather than an empty list lets a caller tell "not loaded yet" apart from "no
        // folders".
        if (!foldersLoaded) return null;
        return Reconcile(liveChatTabIds, folders);
    }

    /// <summary>Unique, non-empty name for a new folder: the trimmed desired name (or
    /// "New Folder"), then with " 2", " 3", … appended until no existing folder has it
    /// (compared case-insensitively). Pure.</summary>
    public static string UniqueFolderName(string desired, IReadOnlyList<ChatTabFolder> folders)
    {
        // A null or whitespace-only desired name falls back to "New Folder"; otherwise surrounding
        // whitespace is trimmed.
        var baseName = string.IsNullOrWhiteSpace(desired) ? "New Folder" : desired.Trim();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Existing names are trimmed too, so " Work" and "work" both block "Work". Example: with
        // "Work" and "work 2" taken, desired "Work" gives "Work 3".
        foreach (var f in folders ?? Array.Empty<ChatTabFolder>())
            if (!string.IsNullOrWhiteSpace(f?.Name)) taken.Add(f.Name.Trim());
        if (!taken.Contains(baseName)) return baseName;
        // Ends within taken.Count + 1 tries, since each candidate is distinct and only taken names
        // are rejected.
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} {n}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>Strip-order key for the next folder: max(stripNodeCount, highest existing
    /// StripOrder + 1), saturating at <see cref="int.MaxValue" /> instead of wrapping. Pure.</summary>
    public static int NextStripOrder(int stripNodeCount, IReadOnlyList<ChatTabFolder> folders)
    {
        // Starting at 0 means negative StripOrders never raise the result, and an empty folder
        // list yields stripNodeCount.
        var maxOrder = 0;
        // maxOrder stays one above the highest order seen, so input order does not matter.
        // Example: orders 7 then 2 with 4 strip nodes give max(4, 8) = 8.
        foreach (var f in folders ?? Array.Empty<ChatTabFolder>())
            if (f is not null && f.StripOrder >= maxOrder)
                maxOrder = f.StripOrder == int.MaxValue ? int.MaxValue : f.StripOrder + 1;
        return Math.Max(stripNodeCount, maxOrder);
    }

    /// <summary>Interleave the live tab strip (given in current full tab order) with folder
    /// header nodes. Pure.
    ///
    /// Tabs owned by no folder become plain <see cref="ChatNode" /> entries. At the first tab a
    /// folder owns, that folder's <see cref="FolderNode" /> is emitted, followed — only while
    /// <see cref="ChatTabFolder.IsExpanded" /> holds — by its live members in the folder's stored
    /// order, each tagged with the folder id. A collapsed folder is a single header node.
    ///
    /// Folders that own no live tab are inserted afterwards in StripOrder order, at their
    /// StripOrder clamped to the strip, never inside another folder's member run. Null safe.</summary>
    public static List<StripNode> BuildStrip(
        IReadOnlyList<string> chatTabIdsInOrder, IReadOnlyList<ChatTabFolder> folders)
    {
        // A null folders list behaves as no folders.
        var folderList = folders is null ? new List<ChatTabFolder>() : folders.ToList();
        var strip = new List<StripNode>();
        var placed = new HashSet<string>();

        // Member ids without an open tab are skipped below by checking this set.
        var liveIdSet = new HashSet<string>();
        foreach (var id in chatTabIdsInOrder ?? Array.Empty<string>())
            if (!string.IsNullOrEmpty(id)) liveIdSet.Add(id);

        // Walk the full-tab order: unowned tabs as they come, each folder's header once at its
        // first owned tab, then (expanded only) its members.
        var strippedChatIds = new HashSet<string>();
        foreach (var tabId in chatTabIdsInOrder ?? Array.Empty<string>())
        {
            // Skips empty ids and tabs already emitted as members of an earlier folder's run.
            if (string.IsNullOrEmpty(tabId) || strippedChatIds.Contains(tabId)) continue;
            var owningFolder = FolderOwning(tabId, folderList);
            if (owningFolder is null)
            {
                strip.Add(new ChatNode(tabId));
                continue;
            }
            // Also covers later members of a collapsed folder, which are never added to
            // strippedChatIds.
            if (!placed.Add(owningFolder.Id)) continue; // header already emitted on an earlier member
            strip.Add(new FolderNode(owningFolder));
            if (!owningFolder.IsExpanded) continue;      // collapsed: spine holds the header only
            // Members follow the folder's stored order, not the tab order, so the run can differ
            // from chatTabIdsInOrder.
            foreach (var memberId in owningFolder.ChatTabIds ?? new List<string>())
            {
                if (string.IsNullOrEmpty(memberId)) continue;
                if (!liveIdSet.Contains(memberId)) continue;
                // Owner check: a member listed in several folders is shown only under its owner.
                if (FolderOwning(memberId, folderList)?.Id != owningFolder.Id) continue;
                if (!strippedChatIds.Add(memberId)) continue; // already rendered under an earlier folder
                strip.Add(new ChatNode(memberId, owningFolder.Id));
            }
        }

        // Each folder not yet placed becomes one header node at its clamped StripOrder,
        // moved past any member run it would otherwise split.
        var unplaced = (folderList ?? new List<ChatTabFolder>())
            .Where(f => f is not null && !placed.Contains(f.Id))
            .OrderBy(f => f.StripOrder)
            .ToList();
        // Each header lands after the previous one, so unplaced headers stay in StripOrder order
        // even past the strip end. lastPlacement never exceeds strip.Count, which keeps
        // Math.Clamp's min no greater than its max.
        var lastPlacement = 0;
        foreach (var folder in unplaced)
        {
            // A folder id listed twice yields one header.
            if (!placed.Add(folder.Id)) continue;
            var at = Math.Clamp(folder.StripOrder, lastPlacement, strip.Count);
            while (at < strip.Count && strip[at] is ChatNode { FolderId: not null }) at++;
            // Example: strip [A, F1, m1, m2, B] and an unplaced folder with StripOrder 2: at
            // starts on m1 and slides to 4, giving [A, F1, m1, m2, F2, B].
            strip.Insert(at, new FolderNode(folder));
            lastPlacement = at + 1;
        }
        return strip;
    }

    /// <summary>Drop <paramref name="tabId" /> from whichever folders list it. Empty folders
    /// survive. Mutates in place and returns whether any membership changed. No store I/O.</summary>
    public static bool DropMembership(IReadOnlyList<ChatTabFolder> folders, string tabId)
    {
        if (string.IsNullOrEmpty(tabId) || folders is null) return false;
        var changed = false;
        // Every folder is visited, so a tab listed in several folders leaves all of them.
        foreach (var folder in folders)
            if (folder?.ChatTabIds is { } ids && ids.Remove(tabId))
                changed = true;
        return changed;
    }

    /// <summary>Release <paramref name="memberId" /> from its folder and place it as an unowned
    /// tab right after the end of that folder's run in the strip (after the header when no
    /// member node follows it, at the end when the header is absent). Returns the resulting
    /// chat order via <see cref="StripNodeChatOrder" />. The folder records are mutated through
    /// <see cref="DropMembership" />. A tab that is no folder's member returns the order unchanged.</summary>
    public static List<string> RemoveMemberLandingAfterRun(
        IReadOnlyList<string> chatTabIdsInOrder, IReadOnlyList<ChatTabFolder> folders, string memberId)
    {
        var before = chatTabIdsInOrder is null
            ? new List<string>()
            : chatTabIdsInOrder.ToList();
        // Only the list is copied; the folder records are shared, so DropMembership below edits
        // the caller's folders.
        var liveFolders = folders is null
            ? new List<ChatTabFolder>()
            : folders.ToList();

        var owner = FolderOwning(memberId, liveFolders);
        if (owner is null) return before;                     // not a member — unchanged

        // The strip is built before membership is dropped so the owner's header stays where it was
        // shown. Built afterwards, a folder losing its first or only live member could be placed
        // elsewhere.
        var strip = BuildStrip(before, liveFolders);
        DropMembership(liveFolders, memberId);

        // A collapsed folder has no member node here, so its run is the header alone and the tab
        // lands right after it.
        strip.RemoveAll(n => n is ChatNode ch && ch.TabId == memberId);

        // Find the end of the owner's run: its header, then the contiguous member nodes after it.
        var runEnd = -1;
        for (var i = 0; i < strip.Count; i++)
        {
            if (strip[i] is not FolderNode fn || fn.Folder.Id != owner.Id) continue;
            runEnd = i;
            for (var k = i + 1; k < strip.Count; k++)
            {
                if (strip[k] is not ChatNode cn || cn.FolderId != owner.Id) break;
                runEnd = k;
            }
            break;
        }
        // Example: order [A, m1, m2, B] with expanded F {m1, m2}; releasing m1 gives strip [A, F,
        // m2, B]. m1 is inserted at 3, and the result is [A, m2, m1, B].
        var insertAt = runEnd < 0 ? strip.Count : runEnd + 1;

        strip.Insert(insertAt, new ChatNode(memberId));

        // The post-drop folders make memberId unowned, so it is emitted from its own node while
        // the remaining members come through the header.
        return StripNodeChatOrder(strip, liveFolders);
    }

    /// <summary>The folder that lists <paramref name="tabId" />, else null. When several folders
    /// list it, the one with the lowest <see cref="ChatTabFolder.StripOrder" /> wins (the first
    /// listed on ties), matching <see cref="Reconcile" />. Pure.</summary>
    public static ChatTabFolder? FolderOwning(string tabId, IReadOnlyList<ChatTabFolder> folders)
    {
        if (string.IsNullOrEmpty(tabId) || folders is null) return null;
        ChatTabFolder? best = null;
        foreach (var f in folders)
        {
            if (f?.ChatTabIds is not { } ids || !ids.Contains(tabId)) continue;
            // Strict < keeps the first listed folder when StripOrders are equal.
            if (best is null || f.StripOrder < best.StripOrder) best = f;
        }
        return best;
    }

    /// <summary>Flatten a strip into chat-tab order: each unowned <see cref="ChatNode" /> in strip
    /// order, and for each <see cref="FolderNode" /> its folder's stored member ids. Chat nodes
    /// whose tab is owned by a folder are skipped. Pure.</summary>
    public static List<string> StripNodeChatOrder(
        IReadOnlyList<StripNode> nodes, IReadOnlyList<ChatTabFolder> folders)
    {
        var chatOrder = new List<string>();
        foreach (var node in nodes ?? Array.Empty<StripNode>())
        {
            if (node is ChatNode { } ch)
            {
                // Folder members come in through their folder's header node.
                if (FolderOwning(ch.TabId, folders) is not null) continue;
                chatOrder.Add(ch.TabId);
            }
            else if (node is FolderNode { } fn)
                chatOrder.AddRange(fn.Folder.ChatTabIds ?? new List<string>());
        }
        return chatOrder;
    }

    /// <summary>Move <paramref name="chatTabId" /> within the live subset of
    /// <paramref name="chatTabIds" />. <paramref name="insertionIndex" /> is given in live-tab
    /// space and clamped; non-live entries keep their absolute positions. A tab that is not live
    /// or not present, or a move onto its own slot, returns the order unchanged. Pure.</summary>
    public static List<string> ReorderMemberInLiveSpace(
        IReadOnlyList<string> chatTabIds, IReadOnlyCollection<string> liveIds,
        string chatTabId, int insertionIndex)
    {
        var chatTabIdsInOrder = chatTabIds is null
            ? new List<string>()
            : chatTabIds.ToList();
        var liveIdSet = liveIds is null
            ? new HashSet<string>()
            : new HashSet<string>(liveIds);
        // Duplicates stay in this subsequence, so its length matches the live slots refilled
        // below.
        var liveChatTabIds = chatTabIdsInOrder.Where(liveIdSet.Contains).ToList();

        var dragIndex = liveChatTabIds.IndexOf(chatTabId);
        if (dragIndex < 0) return chatTabIdsInOrder;
        // insertionIndex is a gap counted before removal; a gap after the dragged tab shifts left
        // by one once it is removed. Example: with live [a, b, c, d], dragging b to gap 3 gives 2
        // and [a, c, b, d]. Gaps 1 and 2 both give 1, a no-op.
        var segInsertionIndex = insertionIndex > dragIndex ? insertionIndex - 1 : insertionIndex;
        if (segInsertionIndex < 0) segInsertionIndex = 0;
        // After removal the list holds Count - 1 items, so Count - 1 is the append position.
        if (segInsertionIndex > liveChatTabIds.Count - 1) segInsertionIndex = liveChatTabIds.Count - 1;
        if (segInsertionIndex == dragIndex) return chatTabIdsInOrder;

        liveChatTabIds.RemoveAt(dragIndex);
        liveChatTabIds.Insert(segInsertionIndex, chatTabId);

        // Live slots are refilled in the new live order; non-live ids keep their absolute
        // positions.
        var movedChatTabIds = new List<string>(chatTabIdsInOrder.Count);
        var rankIndex = 0;
        foreach (var value in chatTabIdsInOrder)
        {
            if (liveIdSet.Contains(value))
            {
                movedChatTabIds.Add(liveChatTabIds[rankIndex]);
                rankIndex++;
            }
            else
            {
                movedChatTabIds.Add(value);
            }
        }
        return movedChatTabIds;
    }

    /// <summary>Remove every occurrence of <paramref name="chatTabId" /> from
    /// <paramref name="chatTabIds" /> and insert it just before the live tab at live position
    /// <paramref name="insertionIndex" /> (negative counts as 0); past the last live tab it is
    /// appended. An empty id returns the order unchanged. Pure.</summary>
    public static List<string> InsertMemberInLiveSpace(
        IReadOnlyList<string> chatTabIds, IReadOnlyCollection<string> liveIds,
        string chatTabId, int insertionIndex)
    {
        var chatTabIdsInOrder = chatTabIds is null
            ? new List<string>()
            : chatTabIds.ToList();
        if (string.IsNullOrEmpty(chatTabId))
            return chatTabIdsInOrder;

        // A null liveIds gives an empty set, so the id is always appended.
        var liveIdSet = liveIds is null
            ? new HashSet<string>()
            : new HashSet<string>(liveIds);

        // Remove any existing entry for this id before re-inserting it.
        chatTabIdsInOrder.RemoveAll(id => id == chatTabId);

        var localIndex = insertionIndex < 0 ? 0 : insertionIndex;

        var result = new List<string>(chatTabIdsInOrder.Count + 1);
        var liveRank = 0;
        var inserted = false;
        foreach (var id in chatTabIdsInOrder)
        {
            // Insert before the live element currently at the target live position.
            if (!inserted && liveIdSet.Contains(id) && liveRank == localIndex)
            {
                result.Add(chatTabId);
                inserted = true;
            }
            if (liveIdSet.Contains(id)) liveRank++;
            result.Add(id);
        }
        // At or past the segment end (or empty segment) — append.
        if (!inserted) result.Add(chatTabId);
        return result;
    }
}
