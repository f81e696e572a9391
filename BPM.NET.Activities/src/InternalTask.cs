/*
 * Runs a human task: after Entry it adds a HumanTask record holding the serialized TaskDataIn to
 * the BusinessProcessExtension's Tasks, then waits on a bookmark named by the record's Guid while
 * the inherited trigger events also run. Resuming with a Submit stores the deserialized result in
 * TaskDataOut and moves on to the transitions. The other outcomes edit the record and keep
 * waiting. Exit removes the record and every bookmark.
 */
using System;
using System.Activities;
using System.Xml;
using BPM.NET.Activities.Persistance;

namespace BPM.NET.Activities
{
    internal class InternalTask<TIn, TOut> : InternalTriggerActivityBase
    {
        /// <summary>
        /// A workflow variable, so each running instance keeps its own task Guid; it names the
        /// bookmark and keys every lookup in Tasks.
        /// </summary>
        private Variable<Guid> currentTaskId;
        public InternalTask(Task<TIn, TOut> task)
            : base(task)
        {
            this.currentTaskId = new Variable<Guid>();
        }

        public InternalTask(ActivityBase task)
            : base( task as Task<TIn, TOut> )
        {
            if (!(task is Task<TIn, TOut>))
            {
                throw new ArgumentException();
            }
            this.currentTaskId = new Variable<Guid>();
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            metadata.AddImplementationVariable(this.currentTaskId);

            Task<TIn, TOut> task = (Task<TIn, TOut>)this.ActivityBase;

            // Each Task property is bound to a RuntimeArgument of the same name and type;
            // TaskDataOut is bound as Out so the Submit branch can write it.
            RuntimeArgument taskNameArgument = new RuntimeArgument("TaskName", typeof(string), ArgumentDirection.In);
            metadata.Bind(task.TaskName, taskNameArgument);
            metadata.AddArgument(taskNameArgument);
            
            RuntimeArgument assignedUserArgument = new RuntimeArgument("AssignedUser", typeof(string), ArgumentDirection.In);
            metadata.Bind(task.AssignedUser, assignedUserArgument);
            metadata.AddArgument(assignedUserArgument);
            
            RuntimeArgument assignedGroupArgument = new RuntimeArgument("AssignedGroup", typeof(string), ArgumentDirection.In);
            metadata.Bind(task.AssignedGroup, assignedGroupArgument);
            metadata.AddArgument(assignedGroupArgument);
            
            RuntimeArgument dueDateArgument = new RuntimeArgument("DueDate", typeof(Nullable<DateTime>), ArgumentDirection.In);
            metadata.Bind(task.DueDate, dueDateArgument);
            metadata.AddArgument(dueDateArgument);

            RuntimeArgument taskDataInArgument = new RuntimeArgument("TaskDataIn", typeof(TIn), ArgumentDirection.In);
            metadata.Bind(task.TaskDataIn, taskDataInArgument);
            metadata.AddArgument(taskDataInArgument);

            // A missing input or output is reported as a validation error that names the display
            // name, so the workflow fails validation instead of failing at run time.
            if (task.TaskDataIn == null)
            {
                metadata.AddValidationError(string.Format(System.Globalization.CultureInfo.CurrentCulture, SR.TaskDataInCannotBeNull, this.DisplayName));
            }

            RuntimeArgument taskDataOutArgument = new RuntimeArgument("TaskDataOut", typeof(TOut), ArgumentDirection.Out);
            metadata.Bind(task.TaskDataOut, taskDataOutArgument);
            metadata.AddArgument(taskDataOutArgument);

            if (task.TaskDataOut == null)
            {
                metadata.AddValidationError(string.Format(System.Globalization.CultureInfo.CurrentCulture, SR.TaskDataOutCannotBeNull, this.DisplayName));
            }

            base.CacheMetadata(metadata);
        }

        protected override void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
        {
            Task<TIn, TOut> task = (Task<TIn, TOut>)this.ActivityBase;
            BusinessProcessExtension businessProcessExtension = context.GetExtension<BusinessProcessExtension>();
            TIn taskDataIn = context.GetValue(task.TaskDataIn);
            // An unset TaskName falls back to the display name, and an unset user or group becomes
            // an empty string.
            string taskName = (task.TaskName == null) ? task.DisplayName : context.GetValue(task.TaskName);
            string assignedUser = (task.AssignedUser == null) ? string.Empty : context.GetValue(task.AssignedUser);
            string assignedGroup = (task.AssignedGroup == null) ? string.Empty : context.GetValue(task.AssignedGroup);

            DateTime? dueDate = task.DueDate == null ? null : context.GetValue(task.DueDate);

            // The due date is clamped to 1753-01-01 through 9999-12-31, so 1700-05-01 becomes
            // 1753-01-01 and 9999-12-31 15:00 drops to midnight, because the upper bound has no
            // time part.
            if (dueDate.HasValue)
            {
                if (dueDate.Value < new DateTime(1753, 1, 1))
                {
                    dueDate = new DateTime(1753, 1, 1);
                }

                if (dueDate.Value > new DateTime(9999, 12, 31))
                {
                    dueDate = new DateTime(9999, 12, 31);
                }

            }


            HumanTask humanTask = new HumanTask()
                                      {
                                          Id = Guid.NewGuid(),
                                          ActivityId = this.Id,
                                          TaskName = taskName,
                                          CreatedDate = DateTime.Now,
                                          AssignedUser = assignedUser,
                                          AssignedGroup = assignedGroup,
                                          DueDate = dueDate

                                      };
            // The serialized TaskDataIn is wrapped in a CDATA section made by a new XmlDocument.
            humanTask.Content = new XmlDocument().CreateCDataSection(PersistanceHelper.Serialize<TIn>(taskDataIn));
            businessProcessExtension.Tasks.Add(humanTask);
            context.SetValue(this.currentTaskId, humanTask.Id);
            // MultipleResume keeps the bookmark after each resume, so reassignments and due-date
            // changes can arrive any number of times; only RemoveAllBookmarks in OnExitComplete
            // closes it.
            context.CreateBookmark(humanTask.Id.ToString(), new BookmarkCallback(OnBookmarkCallback), BookmarkOptions.MultipleResume);

            // This starts the inherited trigger events; transitions wait for a Submit or a trigger
            // event.
            base.OnEntryComplete(context, instance);

        }
        private void OnBookmarkCallback(NativeActivityContext context, Bookmark bookmark, object state)
        {
            TaskOutcome outcome = (TaskOutcome)state;
            BusinessProcessExtension bpe = context.GetExtension<BusinessProcessExtension>();
            var taskId = context.GetValue(this.currentTaskId);
            if (outcome.Action == TaskAction.Submit)
            {
                Task<TIn, TOut> task = (Task<TIn, TOut>)this.ActivityBase;
                // Submit expects Content as a serialized string of TOut; other actions cast
                // Content to string or DateTime.
                TOut taskDataOut = PersistanceHelper.Deserialize<TOut>((string)outcome.Content);
                context.SetValue(task.TaskDataOut, taskDataOut);
                this.RemoveTask(taskId, bpe);
                // Running trigger events are cancelled first, and OnTriggerComplete schedules the
                // transitions once the last reports back; with no children they start here at
                // once.
                if (context.GetChildren().Count > 0)
                {
                    context.CancelChildren();
                }
                else
                {
                    this.ScheduleTransitions(context);
                }
            }
            else if (outcome.Action == TaskAction.AssignToGroup)
            {
                // Only the first record with this task's Guid is changed, stamped with the editor
                // and local time; with no match nothing changes, and the bookmark stays open
                // either way.
                foreach (HumanTask humanTask in bpe.Tasks)
                {
                    if (humanTask.Id == taskId)
                    {
                        humanTask.AssignedGroup = (string)outcome.Content;
                        humanTask.ModifiedBy = outcome.User;
                        humanTask.ModifiedDate = DateTime.Now;
                        break;
                    }
                }
            }
            else if (outcome.Action == TaskAction.AssignToUser)
            {
                foreach (HumanTask humanTask in bpe.Tasks)
                {
                    if (humanTask.Id == taskId)
                    {
                        humanTask.AssignedUser = (string)outcome.Content;
                        humanTask.ModifiedBy = outcome.User;
                        humanTask.ModifiedDate = DateTime.Now;
                        break;
                    }
                }
            }
            else if (outcome.Action == TaskAction.ChangeDueDate)
            {
                foreach (HumanTask humanTask in bpe.Tasks)
                {
                    if (humanTask.Id == taskId)
                    {
                        // Content must be a boxed DateTime, and it is stored as given, without the
                        // clamping applied at creation.
                        humanTask.DueDate = (DateTime)outcome.Content;
                        humanTask.ModifiedBy = outcome.User;
                        humanTask.ModifiedDate = DateTime.Now;
                        break;
                    }
                }
            }


        }
        protected override void OnExitComplete(NativeActivityContext context, ActivityInstance instance)
        {
            BusinessProcessExtension ext = context.GetExtension<BusinessProcessExtension>();
            var taskId = context.GetValue(this.currentTaskId);
            // After a Submit the record is already gone, so this removal finds nothing;
            // RemoveAllBookmarks closes the bookmark that MultipleResume kept open.
            this.RemoveTask(taskId, ext);

            context.RemoveAllBookmarks();
            base.OnExitComplete(context, instance);
        }

        /// <summary>
        /// The loop stops right after Remove, so it never advances over Tasks once the collection
        /// has changed; only the first record with the Guid is removed.
        /// </summary>
        private void RemoveTask(Guid id, BusinessProcessExtension extension)
        {
            foreach (HumanTask humanTask in extension.Tasks)
            {
                if (humanTask.Id == id)
                {
                    extension.Tasks.Remove(humanTask);
                    break;
                }
            }
        }
    }
}
