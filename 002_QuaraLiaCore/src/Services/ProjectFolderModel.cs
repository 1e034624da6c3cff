namespace QuaraLia.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;

using QuaraLia.Core.Models;

/// <summary>
/// The pure reconciliation and grouping model behind project folders, held apart from
/// application state so that every rule can be asserted directly: stale ids are dropped,
/// a removed folder expels its members but never deletes them, and a member that
/// disappears closes its slot in the folder.
///
/// Which members belong to a folder lives in the folder's own
/// <see cref="ProjectFolder.ProjectKeys"/>.  Everything here is a pure function of
/// already-known values.
/// </summary>
public static class ProjectFolderModel
{
	/// <summary>One element of the single ordered strip that holds projects and
	/// folders together</summary>
	public abstract record StripNode;

	/// <summary>A project at this strip position.  <paramref name="FolderId"/> is the id
	/// of the expanded folder it is shown inside, or <c>null</c> when it sits in no
	/// folder</summary>
	public sealed record ProjectNode(string ProjectKey, string? FolderId = null) : StripNode;

	/// <summary>A folder at this strip position.  <paramref name="Folder"/> carries the
	/// identity, the name, the expanded state and the member list</summary>
	public sealed record ProjectFolderNode(ProjectFolder Folder) : StripNode;

	/// <summary>Copies of <paramref name="folders"/> whose member lists keep only keys in
	/// <paramref name="liveProjectKeys"/>.  Folders are visited by
	/// <see cref="ProjectFolder.StripOrder"/>, and a key already claimed by an earlier
	/// folder is dropped from every later one</summary>
	public static List<ProjectFolder> Reconcile(IReadOnlyList<string> liveProjectKeys, IReadOnlyList<ProjectFolder> folders)
	{
		List<ProjectFolder> result;
		HashSet<string> live;
		List<(ProjectFolder Folder, int resultIndex)> ranked;
		HashSet<string> claimedKeys;
		Dictionary<int, List<string>> reconciledByRank;

		if (folders is null || folders.Count == 0)
		{
			return new();
		}

		// A null live list makes every key stale, so each folder comes back with no members.
		live = liveProjectKeys is null
			? new(KeyComparer)
			: new(liveProjectKeys, KeyComparer);
		// Ranking by StripOrder, then by input position, decides which folder keeps a key that
		// several folders name. The index in each pair remembers where that folder sat in the
		// input.
		ranked = [.. folders.Select((f, i) => (folder: f, i)).OrderBy(x => x.folder.StripOrder).ThenBy(x => x.i)];
		claimedKeys = new(KeyComparer);
		reconciledByRank = [];

		foreach ((ProjectFolder folder, int resultIndex) in ranked)
		{
			List<string> reconciled = new();

			foreach (string? key in folder.ProjectKeys ?? [])
			{
				// Add fails for a key already kept, so a key named by an earlier-ranked folder, or
				// repeated within one folder, is kept once. Keys compare case-insensitively, so
				// the first spelling met wins.
				if (!string.IsNullOrEmpty(key) && live.Contains(key) && claimedKeys.Add(key))
				{
					reconciled.Add(key);
				}
			}

			// Keyed by input position, so the result below comes back in input order rather than
			// ranked order.
			reconciledByRank[resultIndex] = reconciled;
		}

		result = new(folders.Count);

		for (int i = 0; i < folders.Count; i++)
		{
			ProjectFolder folder = folders[i];

			result.Add(
				new()
				{
					Id = folder.Id,
					Name = folder.Name,
					StripOrder = folder.StripOrder,
					IsExpanded = folder.IsExpanded,
					ProjectKeys = reconciledByRank![i],
				});
		}

		return result;
	}

	/// <summary>The value to persist for the folders list, or <c>null</c> when none
	/// should be written because the folders have not yet been loaded.  Reconciling a
	/// list that was never read would overwrite the stored folders with an empty
	/// list</summary>
	public static List<ProjectFolder>? PersistableSnapshot(IReadOnlyList<string> liveProjectKeys, IReadOnlyList<ProjectFolder> folders, bool foldersLoaded)
	{
		if (!foldersLoaded)
		{
			return null;
		}

		return Reconcile(liveProjectKeys, folders);
	}

	/// <summary>The name a new folder is given: <paramref name="desired"/> when no
	/// existing name claims it (compared case-insensitively), and otherwise
	/// <paramref name="desired"/> followed by 2, 3, and so on until one does not
	/// collide.  A blank request falls back to the default name first</summary>
	public static string UniqueFolderName(string desired, IReadOnlyList<ProjectFolder> folders)
	{
		// The request is trimmed, and a blank one becomes the default name, before any comparison.
		string baseName = string.IsNullOrWhiteSpace(desired) ? "New Folder" : desired.Trim();
		HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase);

		foreach (ProjectFolder folder in folders ?? [])
		{
			if (!string.IsNullOrWhiteSpace(folder?.Name))
			{
				// Existing names are trimmed too, so " work " blocks a request for "Work".
				taken.Add(folder!.Name.Trim());
			}
		}

		if (!taken.Contains(baseName))
		{
			return baseName;
		}

		// Example: with "Work" and "work 2" taken, a request for "Work" yields "Work 3". The loop
		// ends because only finitely many names are taken.
		for (int n = 2; ; n++)
		{
			string candidate = $"{baseName} {n}";

			if (!taken.Contains(candidate))
			{
				return candidate;
			}
		}
	}

	/// <summary>The <see cref="ProjectFolder.StripOrder"/> a new folder gets: one past
	/// every existing folder's own, and at least <paramref name="stripNodeCount"/>, so a
	/// new folder lands after everything already in the strip</summary>
	public static int NextStripOrder(int stripNodeCount, IReadOnlyList<ProjectFolder> folders)
	{
		int maxExisting = 0;

		foreach (ProjectFolder? folder in folders ?? [])
		{
			// The running value is one past the largest StripOrder seen, so only a larger
			// StripOrder raises it. Negative orders never lift it above 0.
			if (folder is not null && folder.StripOrder >= maxExisting)
			{
				// Saturates at int.MaxValue instead of overflowing to a negative order.
				maxExisting = folder.StripOrder == int.MaxValue
					? int.MaxValue
					: folder.StripOrder + 1;
			}
		}

		// Example: folders at 3 and 7 with 5 strip nodes give 8, and no folders with 5 nodes give
		// 5.
		return Math.Max(stripNodeCount, maxExisting);
	}

	/// <summary>The strip for the ordered projects: a project in no folder is a node of
	/// its own, a folder appears where its first member would sit, followed by its
	/// members when expanded, and folders with no live member are inserted near their
	/// own <see cref="ProjectFolder.StripOrder"/></summary>
	public static List<StripNode> BuildStrip(IReadOnlyList<string> projectKeysInOrder, IReadOnlyList<ProjectFolder> folders)
	{
		List<ProjectFolder> folderList;
		List<StripNode> result;
		HashSet<string> placed;
		HashSet<string> liveKeys;
		HashSet<string> folderedKeys;
		int unplacedRank;

		folderList = folders is null
			? new()
			: folders.ToList();
		result = new();
		placed = new(StringComparer.Ordinal);
		liveKeys = new(KeyComparer);

		foreach (string? key in projectKeysInOrder ?? [])
		{
			if (!string.IsNullOrEmpty(key))
			{
				liveKeys.Add(key);
			}
		}

		folderedKeys = new(KeyComparer);

		// Keys already emitted inside an expanded folder are skipped. The input order decides only
		// where a folder appears, not the order of its members.
		foreach (string? key in projectKeysInOrder ?? [])
		{
			if (string.IsNullOrEmpty(key) || folderedKeys.Contains(key))
			{
				continue;
			}

			ProjectFolder? owning = FolderOwning(key, folderList);

			if (owning is null)
			{
				result.Add(new ProjectNode(key));

				continue;
			}

			// A folder that is already placed adds nothing for its later members, which is how a
			// collapsed folder keeps them hidden.
			if (!placed.Add(owning.Id))
			{
				continue;
			}

			result.Add(new ProjectFolderNode(owning));

			if (!owning.IsExpanded)
			{
				continue;
			}

			// Members follow the folder's own ProjectKeys order. Stale keys and keys that a
			// lower-StripOrder folder also names are left out.
			foreach (string? memberKey in owning.ProjectKeys ?? [])
			{
				if (string.IsNullOrEmpty(memberKey) || !liveKeys.Contains(memberKey))
				{
					continue;
				}

				ProjectFolder? memberOwning = FolderOwning(memberKey, folderList);

				if (memberOwning?.Id != owning.Id)
				{
					continue;
				}

				if (folderedKeys.Add(memberKey))
				{
					result.Add(new ProjectNode(memberKey, owning.Id));
				}
			}
		}

		// These are folders that no live project placed, such as empty or all-stale ones.
		List<ProjectFolder> unplaced = [.. folderList.Where(f => f is not null && !placed.Contains(f.Id))
			.OrderBy(f => f.StripOrder)];

		unplacedRank = 0;

		foreach (ProjectFolder folder in unplaced)
		{
			if (!placed.Add(folder.Id))
			{
				continue;
			}

			int insertAt;

			// StripOrder is read as a target index, kept after the previously inserted folder and
			// within the strip. Example: StripOrder 10 in a strip of 4 nodes lands at 4. The lower
			// bound never exceeds the upper, since each insert grows the strip by one.
			insertAt = Math.Clamp(folder.StripOrder, unplacedRank, result.Count);

			// never inside another folder's own member span.
			while (insertAt < result.Count && result[insertAt] is ProjectNode { FolderId: not null })
			{
				insertAt++;
			}

			result.Insert(insertAt, new ProjectFolderNode(folder));
			unplacedRank = insertAt + 1;
		}

		return result;
	}

	/// <summary>Removes <paramref name="projectKey"/> from every folder's
	/// <see cref="ProjectFolder.ProjectKeys"/>, in place.
	///
	/// Returns whether anything actually changed, so the caller can skip the save and the
	/// rebuild when the project was in no folder at all</summary>
	public static bool DropMembership(IReadOnlyList<ProjectFolder> folders, string projectKey)
	{
		bool changed;

		if (string.IsNullOrEmpty(projectKey) || folders is null)
		{
			return false;
		}

		changed = false;

		foreach (ProjectFolder folder in folders)
		{
			if (folder?.ProjectKeys is null)
			{
				continue;
			}

			// Removes every case-insensitive match, duplicates included.
			if (folder.ProjectKeys.RemoveAll(k => KeyComparer.Equals(k, projectKey)) > 0)
			{
				changed = true;
			}
		}

		return changed;
	}

	/// <summary>Takes <paramref name="memberKey"/> out of its folder (its
	/// <see cref="ProjectFolder.ProjectKeys"/> entries are dropped) and places it as a
	/// project of its own immediately after the folder and the folder's remaining
	/// members, so the folder stays contiguous.  Returns the resulting strip-ordered
	/// project-key list; the order is returned unchanged when the member is in no
	/// folder</summary>
	public static List<string> RemoveMemberLandingAfterRun(IReadOnlyList<string> projectKeysInOrder, IReadOnlyList<ProjectFolder> folders, string memberKey)
	{
		List<string> keys;
		List<ProjectFolder> foldersCopy;
		List<StripNode> nodes;
		ProjectFolder? foldered;
		int runStart;
		int insertAt;

		keys = projectKeysInOrder is null
			? new()
			: projectKeysInOrder.ToList();
		// Only the list is copied. The folder objects are the caller's, so the membership drop
		// below also shows in the caller's folders.
		foldersCopy = folders is null
			? new()
			: folders.ToList();

		foldered = FolderOwning(memberKey, foldersCopy);

		if (foldered is null)
		{
			return keys;
		}

		// The strip is built before the drop, so the member's folder still lists it and its tagged
		// member nodes still mark where the folder's run ends.
		nodes = BuildStrip(keys, foldersCopy);

		DropMembership(foldersCopy, memberKey);

		// remove the member from the strip, then re-insert it after the folder and
		// every member node that follows it.
		nodes.RemoveAll(n => n is ProjectNode pn && KeyComparer.Equals(pn.ProjectKey, memberKey));

		// the last index of the folder's own node and its following member nodes; a
		// collapsed folder has no member nodes, so the member lands right after it.
		runStart = -1;

		for (int index = 0; index < nodes.Count; index++)
		{
			if (nodes[index] is not ProjectFolderNode f || f.Folder.Id != foldered.Id)
			{
				continue;
			}

			runStart = index;

			for (int j = index + 1; j < nodes.Count; j++)
			{
				if (nodes[j] is not ProjectNode pn || pn.FolderId != foldered.Id)
				{
					break;
				}

				runStart = j;
			}

			break;
		}

		// When no node for the folder is found, the member goes to the end.
		insertAt = runStart < 0
			? nodes.Count
			: runStart + 1;
		nodes.Insert(insertAt, new ProjectNode(memberKey));

		// The freed member is emitted from its own node, because no folder claims it now. The
		// remaining members come out through their folder's node.
		return StripNodeProjectOrder(nodes, foldersCopy);
	}

	/// <summary>The strip-ordered project keys a strip's nodes describe: a project in no
	/// folder contributes <see cref="ProjectNode.ProjectKey"/>, a folder contributes its
	/// own member order</summary>
	public static List<string> StripNodeProjectOrder(IReadOnlyList<StripNode> nodes, IReadOnlyList<ProjectFolder> folders)
	{
		List<string> keys = new();

		foreach (StripNode node in nodes ?? [])
		{
			switch (node)
			{
				case ProjectNode pn:
				{
					// A key a folder still claims is emitted through that folder instead.
					if (FolderOwning(pn.ProjectKey, folders) is not null)
					{
						continue;
					}

					keys.Add(pn.ProjectKey);

					break;
				}

				case ProjectFolderNode f:
				{
					// A folder emits all its keys in its own order, expanded or not, which is why
					// member nodes are skipped above.
					keys.AddRange(f.Folder.ProjectKeys ?? []);

					break;
				}
			}
		}

		return keys;
	}

	/// <summary>Moves <paramref name="projectKey"/> among the live keys only, leaving
	/// every slot a non-live key holds where it was.  Returns
	/// <paramref name="projectKeys"/> unchanged when the key is not among the live
	/// keys</summary>
	public static List<string> ReorderMemberInLiveSpace(IReadOnlyList<string> projectKeys, IReadOnlyCollection<string> liveKeys, string projectKey, int insertionIndex)
	{
		List<string> result;
		HashSet<string> live;
		List<string> localProjectLiveKeys;
		int foundIndex;
		int adjusted;

		result = projectKeys is null
			? new()
			: projectKeys.ToList();
		live = liveKeys is null
			? new(KeyComparer)
			: new(liveKeys, KeyComparer);
		localProjectLiveKeys = result.Where(live.Contains).ToList();

		foundIndex = localProjectLiveKeys.FindIndex(k => KeyComparer.Equals(k, projectKey));

		if (foundIndex < 0)
		{
			return result;
		}

		// insertionIndex is a slot in the order before the key is taken out, so a target past the
		// key's own slot shifts down by one. Example: with live [A,B,C,D], moving A to 3 gives
		// [B,C,A,D] and moving it to 4 gives [B,C,D,A].
		adjusted = insertionIndex > foundIndex
			? insertionIndex - 1
			: insertionIndex;

		if (adjusted < 0)
		{
			adjusted = 0;
		}

		if (adjusted > localProjectLiveKeys.Count - 1)
		{
			adjusted = localProjectLiveKeys.Count - 1;
		}

		if (adjusted == foundIndex)
		{
			return result;
		}

		string moved = localProjectLiveKeys[foundIndex];

		localProjectLiveKeys.RemoveAt(foundIndex);
		localProjectLiveKeys.Insert(adjusted, moved);

		List<string> projectOrder = new(result.Count);
		int localIndex = 0;

		// Live slots are refilled in the new order and non-live slots keep their key. Example:
		// [A,x,B,C] with C moved to 0 gives [C,x,A,B].
		foreach (string key in result)
		{
			if (live.Contains(key))
			{
				projectOrder.Add(localProjectLiveKeys[localIndex]);
				localIndex++;
			}
			else
			{
				projectOrder.Add(key);
			}
		}

		return projectOrder;
	}

	/// <summary>Inserts <paramref name="projectKey"/> before the live key at
	/// <paramref name="insertionIndex"/> among the live keys, or at the end when there
	/// is none, removing any earlier entry of it first</summary>
	public static List<string> InsertMemberInLiveSpace(IReadOnlyList<string> projectKeys, IReadOnlyCollection<string> liveKeys, string projectKey, int insertionIndex)
	{
		List<string> result;
		HashSet<string> live;
		int index;
		bool inserted;
		List<string> projectOrder;

		result = projectKeys is null
			? new()
			: projectKeys.ToList();

		if (string.IsNullOrEmpty(projectKey))
		{
			return result;
		}

		live = liveKeys is null
			? new(KeyComparer)
			: new(liveKeys, KeyComparer);

		// Any earlier copy is removed first, so the key appears once and does not count among the
		// live keys below.
		result.RemoveAll(k => KeyComparer.Equals(k, projectKey));

		index = insertionIndex < 0
			? 0
			: insertionIndex;
		projectOrder = new(result.Count + 1);
		int foreignIndex = 0;
		inserted = false;

		foreach (string key in result)
		{
			// The key goes just before the live key whose rank among live keys equals the index,
			// stepping over non-live keys. Example: [x,A,B] with index 1 gives [x,A,K,B], and
			// index 0 gives [x,K,A,B].
			if (!inserted && live.Contains(key) && foreignIndex == index)
			{
				projectOrder.Add(projectKey);
				inserted = true;
			}

			if (live.Contains(key))
			{
				foreignIndex++;
			}

			projectOrder.Add(key);
		}

		// An index at or past the number of live keys appends at the very end, after any trailing
		// non-live keys.
		if (!inserted)
		{
			projectOrder.Add(projectKey);
		}

		return projectOrder;
	}

	/// <summary>The folder whose own <see cref="ProjectFolder.ProjectKeys"/> names
	/// <paramref name="projectKey"/>, or <c>null</c> when no folder claims it.  When
	/// several folders name it, the one with the lowest
	/// <see cref="ProjectFolder.StripOrder"/> wins, the earlier one on a tie</summary>
	public static ProjectFolder? FolderOwning(string projectKey, IReadOnlyList<ProjectFolder> folders)
	{
		ProjectFolder? result;

		result = null;

		if (string.IsNullOrEmpty(projectKey) || folders is null)
		{
			return null;
		}

		foreach (ProjectFolder folder in folders)
		{
			if (folder?.ProjectKeys?.Any(k => KeyComparer.Equals(k, projectKey)) != true)
			{
				continue;
			}

			// Only a strictly lower StripOrder replaces the current pick, so on a tie the earlier
			// folder in the list stays.
			if (result is null || folder.StripOrder < result.StripOrder)
			{
				result = folder;
			}
		}

		return result;
	}

	/// <summary>Project-key comparison, case-insensitive</summary>
	private static readonly StringComparer KeyComparer = StringComparer.OrdinalIgnoreCase;
}
