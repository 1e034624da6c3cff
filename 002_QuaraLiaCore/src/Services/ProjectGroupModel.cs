namespace QuaraLia.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;

using QuaraLia.Core.Models;

/// <summary>
/// The pure, UI-free grouping and ordering rules for chat tabs by project, held apart from
/// application state so they can be asserted directly: chats of one project form one group,
/// a move carries a project's whole block, and a chat is reordered within its own project's
/// block only
/// </summary>
public static class ProjectGroupModel
{
	public const string NoProjectDisplayName = "No project";

	/// <summary>
	/// The project groups of the chat tabs, in strip order: tabs sharing a project key join
	/// one group, placed where the first of them appears, and all tabs without a project join
	/// one projectless group.
	///
	/// A group's display name is the supplied project title, or the key itself when the title
	/// is blank
	/// </summary>
	public static List<ProjectGroup> Project(IReadOnlyList<(string id, string? projectKey, string? projectTitle)> chatsInOrder)
	{
		List<ProjectGroup> result = [];
		// Keys group case-insensitively. A group keeps the key spelling and the title of its first
		// chat, and later titles are ignored.
		Dictionary<string, int> byKey = new(StringComparer.OrdinalIgnoreCase);
		int noProjectIndex = -1;

		foreach ((string id, string? projectKey, string? projectTitle) in chatsInOrder ?? [])
		{
			// Chats with an empty id are left out of every group.
			if (string.IsNullOrEmpty(id))
			{
				continue;
			}

			string? key = string.IsNullOrEmpty(projectKey)
				? null
				: projectKey;
			int index;

			if (key is null)
			{
				if (noProjectIndex < 0)
				{
					noProjectIndex = result.Count;
					result.Add(new()
					{
						ProjectKey = null,
						DisplayName = ProjectGroupModel.NoProjectDisplayName,
					});
				}

				index = noProjectIndex;
			}
			else if (!byKey.TryGetValue(key, out index))
			{
				index = result.Count;
				byKey[key] = index;
				result.Add(new()
				{
					ProjectKey = key,
					DisplayName = string.IsNullOrWhiteSpace(projectTitle)
						? key
						: projectTitle!,
				});
			}

			// A repeated id is added again, not merged.
			result![index].ChatTabIds.Add(id);
		}

		return result;
	}

	/// <summary>
	/// The full chat-id order that results from moving the whole block of
	/// <paramref name="projectKeyToMove"/>'s chats so the block becomes group
	/// <paramref name="targetGroupIndex"/>. Returns an empty list for an empty
	/// <paramref name="chatsInOrder"/> and the unchanged order for an unmatched
	/// <paramref name="projectKeyToMove"/>.
	///
	/// A <c>null</c> or empty <paramref name="projectKeyToMove"/> addresses the projectless group
	/// </summary>
	public static List<string> ProjectOrderMovingBlock(IReadOnlyList<(string id, string? projectKey, string? projectTitle)> chatsInOrder, string? projectKeyToMove, int targetGroupIndex)
	{
		List<ProjectGroup> groups = Project(chatsInOrder!);
		List<string> result = [];

		if (groups.Count == 0)
		{
			return result;
		}

		string? moveKey = string.IsNullOrEmpty(projectKeyToMove)
			? null
			: projectKeyToMove;
		int fromIndex = groups.FindIndex(g => moveKey is null
			? g.ProjectKey is null
			: string.Equals(g.ProjectKey, moveKey, StringComparison.OrdinalIgnoreCase));

		// Both branches rebuild the order group by group, so chats of one project that were
		// scattered come back together. Example: [a(P), b(Q), c(P)] gives [a, c, b].
		if (fromIndex < 0)
		{
			foreach (ProjectGroup group in groups)
			{
				result.AddRange(group.ChatTabIds);
			}

			return result;
		}

		ProjectGroup movedBlock = groups![fromIndex];

		groups.RemoveAt(fromIndex);

		// targetGroupIndex counts groups after the block is taken out, with no shift. Example: for
		// groups [P,Q,R], moving P to 2 or beyond gives [Q,R,P].
		int insertAt = Math.Clamp(targetGroupIndex, 0, groups.Count);

		groups.Insert(insertAt, movedBlock);

		foreach (ProjectGroup group in groups)
		{
			result.AddRange(group.ChatTabIds);
		}

		return result;
	}

	/// <summary>
	/// One project group's member chats, in strip order, and its display name
	/// </summary>
	public sealed class ProjectGroup
	{
		/// <summary>
		/// The project's key, or <c>null</c> for the projectless group
		/// </summary>
		public string? ProjectKey { get; init; }

		/// <summary>
		/// This group's member chat-tab ids, in strip order
		/// </summary>
		public List<string> ChatTabIds { get; init; } = [];

		/// <summary>
		/// The group's display name: the project's title, or
		/// <see cref="ProjectGroupModel.NoProjectDisplayName"/> for the projectless group
		/// </summary>
		public string DisplayName { get; init; } = ProjectGroupModel.NoProjectDisplayName;

		/// <summary>
		/// Whether this group has more than one member chat
		/// </summary>
		public bool HasMultipleChats => ChatTabIds.Count > 1;
	}

	/// <summary>
	/// The full chat-id order after moving <paramref name="chatTabId"/> within its own project
	/// block only, never across a project boundary.
	///
	/// Every slot of <paramref name="fullChatOrder"/> that no member of
	/// <paramref name="projectChatOrder"/> occupies keeps its chat; only the relative order of
	/// the block's members changes.
	///
	/// Returns a copy of <paramref name="fullChatOrder"/> unchanged for a <c>null</c>/empty
	/// <paramref name="projectChatOrder"/> or a <c>null</c>/empty/unknown
	/// <paramref name="chatTabId"/>
	/// </summary>
	public static List<string> ReorderChatWithinProjectBlock(IReadOnlyList<string> fullChatOrder, IReadOnlyList<string> projectChatOrder, string chatTabId, int insertionIndex)
	{
		List<string> full = fullChatOrder?.ToList() ?? [];

		// never mutate the caller's own order in place; even a no-op hands back a fresh
		// copy of the same order.
		List<string> block = projectChatOrder?.Where(id => !string.IsNullOrEmpty(id)).ToList() ?? [];
		// Ids match by exact, case-sensitive comparison here.
		int oldLocalIndex = string.IsNullOrEmpty(chatTabId)
			? -1
			: block.IndexOf(chatTabId);

		if (oldLocalIndex < 0)
		{
			return full;
		}

		block.RemoveAt(oldLocalIndex);

		// insertionIndex counts slots before the chat is taken out. Example: in block [a,b,c],
		// moving a to 3 gives [b,c,a], and moving it to 1 leaves the block as it was.
		int localInsertionIndex = insertionIndex > oldLocalIndex
			? insertionIndex - 1
			: insertionIndex;
		int clampedLocalIndex = Math.Clamp(localInsertionIndex, 0, block.Count);

		block.Insert(clampedLocalIndex, chatTabId);

		/*
		Only the project block's own members are relocated; foreign and projectless
		tabs keep the same full-order slot.
		*/
		HashSet<string> blockMembers = new(projectChatOrder?.Where(id => !string.IsNullOrEmpty(id)) ?? [], StringComparer.Ordinal);
		List<string> result = new(full.Count);
		int nextBlockMember = 0;

		foreach (string tabId in full)
		{
			// Each slot holding a block member takes the next chat in the new order. Once the
			// block is used up, any further member slots keep their own chat.
			result.Add(blockMembers.Contains(tabId) && nextBlockMember < block.Count
				? block![nextBlockMember++]
				: tabId);
		}

		return result;
	}
}
