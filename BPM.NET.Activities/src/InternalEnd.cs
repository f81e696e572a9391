/*
 * Runtime form of an End activity: as soon as its entry step completes, it schedules its exit.
 */
using System;
using System.Activities;

namespace BPM.NET.Activities
{
	internal class InternalEnd : InternalActivityBase
	{
		public InternalEnd(End end)
			: base(end)
		{
		}

		/// <summary>
		/// The base constructor receives null for a non-End argument before this check throws
		/// ArgumentException.
		/// </summary>
		public InternalEnd(ActivityBase end)
			: base(end as End)
		{
			if (!(end is End))
			{
				throw new ArgumentException();
			}
		}

		protected override void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
		{
			ScheduleExit(context);
		}
	}
}
