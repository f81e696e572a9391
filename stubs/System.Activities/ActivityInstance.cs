// Stand-in of the .NET Framework 4 workflow runtime (System.Activities): activity instances and
// the scheduler that runs them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Activities.Tracking;

namespace System.Activities
{
    public enum ActivityInstanceState
    {
        Executing,
        Closed,
        Canceled,
        Faulted
    }

    public sealed class ActivityInstance
    {
        internal readonly WorkflowExecutor executor;
        internal readonly ActivityInstance parent;
        internal readonly List<ActivityInstance> children = new List<ActivityInstance>();
        internal readonly List<Bookmark> bookmarks = new List<Bookmark>();
        internal readonly Dictionary<object, object> locals = new Dictionary<object, object>();
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        internal Action<NativeActivityContext, ActivityInstance> onCompleted;
        internal object result;
        internal int pendingWork;
        internal bool started;
        internal bool cancellationRequested;
        internal bool markedCanceled;
        internal bool completed;

        internal ActivityInstance(WorkflowExecutor executor, Activity activity, ActivityInstance parent)
        {
            this.executor = executor;
            this.Activity = activity;
            this.parent = parent;
            if (activity.publicVariables != null)
            {
                foreach (Variable variable in activity.publicVariables)
                {
                    this.locals[variable] = variable.DefaultValue;
                }
            }
            foreach (Variable variable in activity.implementationVariables)
            {
                this.locals[variable] = variable.DefaultValue;
            }
        }

        public Activity Activity { get; private set; }

        public ActivityInstanceState State { get; internal set; }

        /// <summary>
        /// The nearest instance, from this one up its parents, that holds the variable, delegate
        /// argument or execution property.
        /// </summary>
        internal ActivityInstance FindHolder(object key)
        {
            // Every variable of every ancestor instance is in reach here, implementation variables
            // included. The real runtime lets only the activity's implementation children see
            // those.
            for (ActivityInstance instance = this; instance != null; instance = instance.parent)
            {
                if (instance.locals.ContainsKey(key) || (key is string && instance.properties.ContainsKey((string)key)))
                {
                    return instance;
                }
            }
            return null;
        }

        internal object GetLocal(object key)
        {
            return this.FindLocalHolder(key).locals[key];
        }

        internal void SetLocal(object key, object value)
        {
            this.FindLocalHolder(key).locals[key] = value;
        }

        private ActivityInstance FindLocalHolder(object key)
        {
            ActivityInstance holder = this.FindHolder(key);
            if (holder == null)
            {
                throw new InvalidOperationException("The variable or argument is not in scope of " + this.Activity.DisplayName + ".");
            }
            return holder;
        }
    }

    /// <summary>
    /// One list of work items, run on the caller's thread until it is empty. The newest item runs
    /// first, as in the runtime's scheduler, so a child's completion callback runs before the
    /// siblings its parent scheduled earlier have started.
    /// </summary>
    internal sealed class WorkflowExecutor
    {
        private readonly Stack<KeyValuePair<ActivityInstance, Action<ActivityInstance>>> work = new Stack<KeyValuePair<ActivityInstance, Action<ActivityInstance>>>();
        internal WorkflowApplication host;
        internal readonly ActivityInstance root;

        internal WorkflowExecutor(WorkflowApplication host, Activity definition)
        {
            this.host = host;
            this.root = this.Schedule(definition, null, null);
        }

        internal ActivityInstance Schedule(Activity activity, ActivityInstance parent, Action<NativeActivityContext, ActivityInstance> onCompleted)
        {
            var instance = new ActivityInstance(this, activity, parent) { onCompleted = onCompleted };
            if (parent != null)
            {
                parent.children.Add(instance);
            }
            this.Enqueue(instance, i =>
            {
                i.started = true;
                // The activity's Execute runs at once. In the real runtime, its InArguments and
                // the defaults of its variables are evaluated first, as scheduled expressions.
                i.Activity.InternalExecute(i);
            });
            return instance;
        }

        internal void Enqueue(ActivityInstance instance, Action<ActivityInstance> work)
        {
            instance.pendingWork++;
            this.work.Push(new KeyValuePair<ActivityInstance, Action<ActivityInstance>>(instance, work));
        }

        internal void Run()
        {
            try
            {
                while (this.work.Count > 0)
                {
                    var item = this.work.Pop();
                    ActivityInstance instance = item.Key;
                    instance.pendingWork--;
                    if (instance.completed)
                    {
                        continue;
                    }
                    item.Value(instance);
                    if (instance.started && instance.pendingWork == 0 && instance.children.Count == 0 && instance.bookmarks.Count == 0)
                    {
                        this.Complete(instance, instance.markedCanceled ? ActivityInstanceState.Canceled : ActivityInstanceState.Closed);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception from any work item ends the whole instance as Faulted at once. The
                // real runtime first hands the fault to the parents' fault callbacks and then to
                // the host's OnUnhandledException.
                this.work.Clear();
                this.root.completed = true;
                this.host.OnCompleted(ActivityInstanceState.Faulted, exception);
            }
        }

        internal void Complete(ActivityInstance instance, ActivityInstanceState state)
        {
            instance.completed = true;
            instance.State = state;
            if (instance.parent == null)
            {
                this.work.Clear();
                this.host.OnCompleted(state, null);
                return;
            }
            instance.parent.children.Remove(instance);
            this.Enqueue(instance.parent, parent =>
            {
                if (instance.onCompleted != null)
                {
                    instance.onCompleted(new NativeActivityContext(parent), instance);
                }
            });
        }

        internal void Cancel(ActivityInstance instance)
        {
            instance.cancellationRequested = true;
            if (!instance.started)
            {
                this.Complete(instance, ActivityInstanceState.Canceled);
            }
            else
            {
                this.Enqueue(instance, i => i.Activity.InternalCancel(i));
            }
        }

        /// <summary>
        /// Queues the bookmark's callback on its owner; false when the bookmark is gone.
        /// </summary>
        internal bool Resume(Bookmark bookmark, object value)
        {
            ActivityInstance owner = bookmark.owner;
            if (owner.completed || !owner.bookmarks.Contains(bookmark))
            {
                return false;
            }
            if ((bookmark.options & BookmarkOptions.MultipleResume) == 0)
            {
                owner.bookmarks.Remove(bookmark);
            }
            this.Enqueue(owner, o => bookmark.callback(new NativeActivityContext(o), bookmark, value));
            return true;
        }

        internal void ResumeFromTimer(Bookmark bookmark)
        {
            lock (this)
            {
                if (this.host != null && this.Resume(bookmark, null))
                {
                    this.Run();
                }
            }
        }

        internal Bookmark FindBookmark(ActivityInstance instance, string name)
        {
            foreach (Bookmark bookmark in instance.bookmarks)
            {
                if (bookmark.Name == name)
                {
                    return bookmark;
                }
            }
            foreach (ActivityInstance child in instance.children)
            {
                Bookmark bookmark = this.FindBookmark(child, name);
                if (bookmark != null)
                {
                    return bookmark;
                }
            }
            return null;
        }

        internal void Track(CustomTrackingRecord record)
        {
            foreach (object extension in this.host.Extensions.items)
            {
                var participant = extension as TrackingParticipant;
                if (participant != null && participant.Selects(record))
                {
                    TrackingRecord copy = record.Clone();
                    copy.InstanceId = this.host.Id;
                    participant.Track(copy, TimeSpan.FromSeconds(30));
                }
            }
        }
    }
}
