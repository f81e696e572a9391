// Stand-in of the .NET Framework 4 workflow runtime (System.Activities): the contexts handed to
// running activities and the metadata handed to CacheMetadata.
using System.Activities.Tracking;
using System.Activities.Validation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Activities
{
    public class ActivityContext
    {
        internal readonly ActivityInstance instance;

        internal ActivityContext(ActivityInstance instance)
        {
            this.instance = instance;
        }

        public Guid WorkflowInstanceId
        {
            get { return this.instance.executor.host.Id; }
        }

        public T GetExtension<T>() where T : class
        {
            return this.instance.executor.host.Extensions.items.OfType<T>().FirstOrDefault();
        }

        public T GetValue<T>(InArgument<T> argument)
        {
            return argument.Get(this);
        }

        public T GetValue<T>(Variable<T> variable)
        {
            return variable.Get(this);
        }

        public void SetValue<T>(OutArgument<T> argument, T value)
        {
            argument.Set(this, value);
        }

        public void SetValue<T>(Variable<T> variable, T value)
        {
            variable.Set(this, value);
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(ActivityInstance instance)
            : base(instance)
        {
        }
    }

    public sealed class NativeActivityContext : ActivityContext
    {
        internal NativeActivityContext(ActivityInstance instance)
            : base(instance)
        {
        }

        public bool IsCancellationRequested
        {
            get { return this.instance.cancellationRequested; }
        }

        public ExecutionProperties Properties
        {
            get { return new ExecutionProperties(this.instance); }
        }

        public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted = null)
        {
            // Nothing checks here that the activity was declared as a child in CacheMetadata. The
            // real runtime requires that declaration before it schedules the activity.
            return this.instance.executor.Schedule(activity, this.instance, onCompleted == null ? null : new Action<NativeActivityContext, ActivityInstance>(onCompleted));
        }

        public ActivityInstance ScheduleActivity<TResult>(Activity<TResult> activity, CompletionCallback<TResult> onCompleted)
        {
            return this.instance.executor.Schedule(activity, this.instance, (context, completed) =>
                onCompleted(context, completed, completed.result is TResult ? (TResult)completed.result : default(TResult)));
        }

        /// <summary>
        /// Fault handling is not part of the stand-in: onFaulted is accepted only as null.
        /// </summary>
        public ActivityInstance ScheduleAction<T>(ActivityAction<T> activityAction, T argument, CompletionCallback onCompleted, Delegate onFaulted)
        {
            ActivityInstance handler = this.ScheduleActivity(activityAction.Handler, onCompleted);
            if (activityAction.Argument != null)
            {
                handler.locals[activityAction.Argument] = argument;
            }
            return handler;
        }

        public Bookmark CreateBookmark(BookmarkCallback callback, BookmarkOptions options)
        {
            return this.CreateBookmark(null, callback, options);
        }

        public Bookmark CreateBookmark(string name, BookmarkCallback callback, BookmarkOptions options = BookmarkOptions.None)
        {
            var bookmark = new Bookmark(name) { owner = this.instance, callback = callback, options = options };
            this.instance.bookmarks.Add(bookmark);
            return bookmark;
        }

        public void ResumeBookmark(Bookmark bookmark, object value)
        {
            // This returns nothing, where the real method returns a BookmarkResumptionResult. A
            // bookmark that was already removed, or whose owner has completed, is dropped without
            // notice.
            this.instance.executor.Resume(bookmark, value);
        }

        public void RemoveAllBookmarks()
        {
            this.instance.bookmarks.Clear();
        }

        public ReadOnlyCollection<ActivityInstance> GetChildren()
        {
            return new ReadOnlyCollection<ActivityInstance>(this.instance.children.ToList());
        }

        public void CancelChildren()
        {
            foreach (ActivityInstance child in this.instance.children.ToList())
            {
                this.instance.executor.Cancel(child);
            }
        }

        public void Track(CustomTrackingRecord record)
        {
            this.instance.executor.Track(record);
        }

        /// <summary>
        /// What an activity's Cancel does unless it is overridden.
        /// </summary>
        internal void CancelDefault()
        {
            this.RemoveAllBookmarks();
            this.CancelChildren();
            this.instance.markedCanceled = true;
        }
    }

    /// <summary>
    /// Execution properties: added on the current instance, found from it up its parents.
    /// </summary>
    public sealed class ExecutionProperties
    {
        private readonly ActivityInstance instance;

        internal ExecutionProperties(ActivityInstance instance)
        {
            this.instance = instance;
        }

        public void Add(string name, object property)
        {
            this.instance.properties.Add(name, property);
        }

        public object Find(string name)
        {
            ActivityInstance holder = this.instance.FindHolder(name);
            return holder == null ? null : holder.properties[name];
        }
    }

    public sealed class NativeActivityMetadata
    {
        private readonly Activity activity;
        private readonly List<ValidationError> errors;
        internal readonly List<Activity> children = new List<Activity>();

        internal NativeActivityMetadata(Activity activity, List<ValidationError> errors)
        {
            this.activity = activity;
            this.errors = errors;
        }

        public void AddChild(Activity child)
        {
            this.children.Add(child);
        }

        public void AddDelegate(ActivityDelegate activityDelegate)
        {
            this.children.Add(activityDelegate.Handler);
        }

        /// <summary>
        /// This and Bind have empty bodies here, so the RuntimeArgument and its binding are dropped
        /// and arguments work without them. The real metadata records both for the runtime.
        /// </summary>
        public void AddArgument(RuntimeArgument argument)
        {
        }

        public void Bind(Argument binding, RuntimeArgument argument)
        {
        }

        public void AddImplementationVariable(Variable variable)
        {
            this.activity.implementationVariables.Add(variable);
        }

        public void SetVariablesCollection(Collection<Variable> variables)
        {
            this.activity.publicVariables = variables;
        }

        public void AddValidationError(string message)
        {
            this.AddValidationError(new ValidationError(message));
        }

        public void AddValidationError(ValidationError error)
        {
            this.errors.Add(error);
        }
    }
}
