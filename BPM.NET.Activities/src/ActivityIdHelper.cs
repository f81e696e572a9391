/*
 * Builds and reads hierarchical activity ids as plain strings. Each nesting level appends ':' and
 * an index, and several ids running at once are packed into one string with ';'. Indexes are
 * written and parsed with the invariant culture, so an id reads back the same way under any thread
 * culture.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BPM.NET.Activities
{
	static class ActivityIdHelper
	{
		// hierarchy separator is :
		//	ie 	0:0:0
		//		0:0:1:0
		//		0:0:1:1
		//		0:0:1:2
		//		0:0:1:3
		//		0:0:1:4
		//		etc
		internal const char ProcessActivityIdSeparator = ':';

		// swimlanes separator is ;
		//	ie: entries of process running swimlanes 0 1 2
		//		0
		//		0;1
		//		0;1;2
		internal const char ProcessMultiActivitiesSeparator = ';';

		public static string GenerateStateId(string parentId, int index)
		{
			return parentId + ActivityIdHelper.ProcessActivityIdSeparator + index.ToString(CultureInfo.InvariantCulture);
		}

		public static string GenerateTransitionId(string stateid, int transitionIndex)
		{
			return
				stateid
				+ ActivityIdHelper.ProcessActivityIdSeparator
				+ transitionIndex.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Both ids are split on ':' and the descendant part just past the state's depth is read.
		/// For example, "0:0" and "0:0:1:3" split into 2 and 4 parts, and part 2 gives 1. If the
		/// descendant is not deeper than the state, the array index throws.
		/// </summary>
		public static int GetChildStateIndex(string stateId, string descendantId)
		{
			string[] descendantComponents = descendantId.Split(ActivityIdHelper.ProcessActivityIdSeparator);
			string[] stateComponents = stateId.Split(ActivityIdHelper.ProcessActivityIdSeparator);

			return int.Parse(
				descendantComponents[stateComponents.Length],
				CultureInfo.InvariantCulture);
		}

		public static string[] GetChildrenStates(string stateIds)
		{
			return stateIds.Split(ProcessMultiActivitiesSeparator);
		}

		public static string JoinChildrenStates(string[] stateIds)
		{
			return string.Join(ProcessMultiActivitiesSeparator.ToString(), stateIds);
		}

		/// <summary>
		/// The separator is appended before the prefix test so that "0:1" does not match "0:10:2".
		/// An id is never its own ancestor, and an empty or null candidate gives false.
		/// </summary>
		public static bool IsAncestor(string state1Id, string state2Id)
		{
			if (string.IsNullOrEmpty(state2Id))
			{
				return false;
			}

			return state2Id.StartsWith(state1Id + ActivityIdHelper.ProcessActivityIdSeparator, StringComparison.Ordinal);
		}
	}
}
