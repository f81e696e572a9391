/*
 * Runs one swimlane as a native activity. Execute runs the swimlane's Entry, and Entry's
 * completion schedules the child whose InternalId equals the InternalActivityId argument. Every
 * finished child resumes the process bookmark with its string result. The lane then waits on a
 * reusable bookmark stored in the shared ProcessState under InternalId. Resuming that bookmark
 * with an id runs that child; resuming it with null runs Exit, and Exit's completion drops the
 * stored bookmark and resumes the process with a null result.
 */
using System.Activities;
using System.Activities.Validation;
using System.Activities.Hosting;

namespace BPM.NET.Activities
{
	internal class InternalSwimlane : NativeActivity
	{
		Swimlane swimlane;

		CompletionCallback onEntryComplete;
		CompletionCallback onExitComplete;

		InArgument<string> internalActivityId;

		[RequiredArgument]
		public InArgument<string> InternalActivityId
		{
			get
			{
				return internalActivityId;
			}
			set
			{
				internalActivityId = value;
			}
		}

		string internalId;

		public string InternalId
		{
			get
			{
				return internalId;
			}
			set
			{
				internalId = value;
			}
		}

		public InternalSwimlane(Swimlane swimlane)
		{
			this.swimlane = swimlane;

			onEntryComplete = OnEntryComplete;
			onExitComplete = OnExitComplete;
		}

		/// <summary>
		/// Entry, Exit and each child's internal activity must be declared here, because the
		/// runtime lets a native activity schedule only children declared in its metadata. The
		/// swimlane's variables are attached to this activity.
		/// </summary>
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			if (Entry != null)
			{
				metadata.AddChild(Entry);
			}

			if (Exit != null)
			{
				metadata.AddChild(Exit);
			}

			metadata.SetVariablesCollection(swimlane.Variables);

			RuntimeArgument internalActivityIdArgument = new RuntimeArgument("InternalActivityId", InternalActivityId.ArgumentType, ArgumentDirection.In);
			metadata.Bind(InternalActivityId, internalActivityIdArgument);
			metadata.AddArgument(internalActivityIdArgument);


			foreach (ActivityBase ai in swimlane.Activities)
			{
				metadata.AddChild(ai.InternalActivity);
			}
		}

		protected override void Execute(NativeActivityContext context)
		{
			ScheduleEntry(context);
		}

		/// <summary>
		/// The resume value names the InternalId of the next child to run; null ends the lane
		/// through Exit.
		/// </summary>
		void OnExecuteActivity(NativeActivityContext context, Bookmark bookmark, object id)
		{
			if (id == null)
			{
				ScheduleExit(context);
			}
			else
			{
				ScheduleInternalActivity(context, id.ToString());
			}
		}

		/// <summary>
		/// The ProcessState is found as an execution property by its fixed name. Its dictionary
		/// holds one bookmark for each active swimlane, keyed by InternalId.
		/// </summary>
		void OnInternalActivityCompleted(NativeActivityContext context, ActivityInstance completedInstance, string result)
		{
			// care to swimlanes bookmarks
			ProcessState ps = (ProcessState)context.Properties.Find("BPM.NET.Activities.Process.ProcessState");

			// OnInternalActivityCompleted may be raised twice, so care not to add an element twice
			if (!ps.SwimlanesBookmark.ContainsKey(InternalId))
			{
				// MultipleResume keeps the bookmark alive, so the same bookmark can be resumed for
				// every later child in this lane.
				Bookmark b = context.CreateBookmark(this.OnExecuteActivity, BookmarkOptions.MultipleResume);
				ps.SwimlanesBookmark[InternalId] = b;
			}

			context.ResumeBookmark(ps.ProcessBookmark, new Swimlane.ExecutionResult { Result = result, CompletedInstance = completedInstance });
		}

		protected virtual void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
		{
			ScheduleInternalActivity(context);
		}

		protected void OnExitComplete(NativeActivityContext context, ActivityInstance instance)
		{
			// care to swimlanes bookmarks
			ProcessState ps = (ProcessState)context.Properties.Find("BPM.NET.Activities.Process.ProcessState");
			ps.SwimlanesBookmark.Remove(InternalId);

			// Clears this lane's bookmarks, including the MultipleResume one, before control
			// returns to the process.
			context.RemoveAllBookmarks();

			context.ResumeBookmark(ps.ProcessBookmark, new Swimlane.ExecutionResult { Result = null, CompletedInstance = null });
		}

		void ScheduleEntry(NativeActivityContext context)
		{
			if (this.Entry != null)
			{
				context.ScheduleActivity(this.Entry, this.onEntryComplete);
			}
			else
			{
			  // Raise the completion event.
			  this.onEntryComplete(context, null);
			}
		}

		protected void ScheduleExit(NativeActivityContext context)
		{
			if (this.Exit != null)
			{
				context.ScheduleActivity(this.Exit, this.onExitComplete);
			}
			else
			{
			  // Raise the completion event.
			  this.OnExitComplete(context, null);
			}
		}

		protected void ScheduleInternalActivity(NativeActivityContext context)
		{
			string internalActivityId = context.GetValue<string>(InternalActivityId);

			ScheduleInternalActivity(context, internalActivityId);
		}

		/// <summary>
		/// Linear search by InternalId; with no match nothing is scheduled and no completion
		/// callback follows.
		/// </summary>
		void ScheduleInternalActivity(NativeActivityContext context, string id)
		{
			foreach (ActivityBase ai in swimlane.Activities)
			{
				if (ai.InternalId == id)
				{
					context.ScheduleActivity(ai.InternalActivity, new CompletionCallback<string>(OnInternalActivityCompleted));

					break;
				}
			}
		}

		public Activity Entry
		{
			get
			{
				return this.swimlane.Entry;
			}
		}

		public Activity Exit
		{
			get
			{
				return this.swimlane.Exit;
			}
		}

		/// <summary>
		/// Must be true because the activity creates bookmarks and waits on them, which idles the
		/// workflow.
		/// </summary>
		protected override bool CanInduceIdle
		{
			get
			{
				return true;
			}
		}

	}
}
