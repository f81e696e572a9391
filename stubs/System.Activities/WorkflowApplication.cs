// Stand-in of the .NET Framework 4 workflow runtime (System.Activities): the host of one workflow
// instance.
using System.Activities.Hosting;
using System.Activities.Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.DurableInstancing;
using System.Xml.Linq;

namespace System.Activities
{
    public sealed class WorkflowApplicationCompletedEventArgs
    {
        internal WorkflowApplicationCompletedEventArgs(ActivityInstanceState completionState, Exception terminationException)
        {
            this.CompletionState = completionState;
            this.TerminationException = terminationException;
        }

        public ActivityInstanceState CompletionState { get; private set; }

        public Exception TerminationException { get; private set; }
    }

    public sealed class WorkflowApplication
    {
        private readonly Activity definition;
        private WorkflowExecutor executor;

        public WorkflowApplication(Activity workflowDefinition)
        {
            this.definition = workflowDefinition;
            this.Id = Guid.NewGuid();
            this.Extensions = new WorkflowInstanceExtensionManager();
        }

        public Guid Id { get; private set; }

        public WorkflowInstanceExtensionManager Extensions { get; private set; }

        public InstanceStore InstanceStore { get; set; }

        public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }

        /// <summary>
        /// Prepares the definition on its first run, throwing InvalidWorkflowException with every
        /// validation error, then runs until the workflow completes or goes idle.
        /// </summary>
        public void Run()
        {
            if (this.executor == null)
            {
                List<string> errors = Activity.Prepare(this.definition).Where(e => !e.IsWarning).Select(e => e.Message).ToList();
                if (errors.Count > 0)
                {
                    throw new InvalidWorkflowException("The following errors were encountered while processing the workflow tree:"
                        + Environment.NewLine + string.Join(Environment.NewLine, errors));
                }
                this.executor = new WorkflowExecutor(this, this.definition);
            }
            // Runs synchronously on the caller's thread under the executor lock, whereas the .NET
            // WorkflowApplication.Run schedules the work and returns at once.
            lock (this.executor)
            {
                this.executor.Run();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no such bookmark waits; the .NET method instead
        /// returns a BookmarkResumptionResult such as NotFound, and runs asynchronously.
        /// </summary>
        public void ResumeBookmark(string bookmarkName, object value)
        {
            lock (this.executor)
            {
                Bookmark bookmark = this.executor.FindBookmark(this.executor.root, bookmarkName);
                if (bookmark == null || !this.executor.Resume(bookmark, value))
                {
                    throw new InvalidOperationException("No bookmark named " + bookmarkName + " is waiting.");
                }
                this.executor.Run();
            }
        }

        /// <summary>
        /// Keeps the instance and the values of each PersistenceParticipant in the InstanceStore.
        /// </summary>
        public void Unload()
        {
            lock (this.executor)
            {
                var values = new Dictionary<XName, object>();
                foreach (PersistenceParticipant participant in this.Extensions.items.OfType<PersistenceParticipant>())
                {
                    IDictionary<XName, object> collected = participant.InternalCollectValues();
                    if (collected != null)
                    {
                        foreach (var value in collected)
                        {
                            values[value.Key] = value.Value;
                        }
                    }
                }
                // With no InstanceStore set this throws NullReferenceException, where the .NET
                // class throws InvalidOperationException.
                this.InstanceStore.instances[this.Id] = new KeyValuePair<WorkflowExecutor, IDictionary<XName, object>>(this.executor, values);
                this.executor.host = null;
                this.executor = null;
            }
        }

        /// <summary>
        /// Takes an unloaded instance back from the InstanceStore; it goes on where it was.
        /// </summary>
        public void Load(Guid instanceId)
        {
            var saved = this.InstanceStore.instances[instanceId];
            this.InstanceStore.instances.Remove(instanceId);
            this.Id = instanceId;
            this.executor = saved.Key;
            lock (this.executor)
            {
                this.executor.host = this;
                foreach (PersistenceParticipant participant in this.Extensions.items.OfType<PersistenceParticipant>())
                {
                    participant.InternalPublishValues(saved.Value);
                }
            }
        }

        internal void OnCompleted(ActivityInstanceState state, Exception exception)
        {
            if (this.Completed != null)
            {
                this.Completed(new WorkflowApplicationCompletedEventArgs(state, exception));
            }
        }
    }
}

namespace System.Activities.Hosting
{
    public sealed class WorkflowInstanceExtensionManager
    {
        internal readonly List<object> items = new List<object>();

        public void Add(object singletonExtension)
        {
            this.items.Add(singletonExtension);
        }
    }
}

namespace System.Runtime.DurableInstancing
{
    /// <summary>
    /// Keeps unloaded instances in memory.
    /// </summary>
    public class InstanceStore
    {
        internal readonly Dictionary<Guid, KeyValuePair<System.Activities.WorkflowExecutor, IDictionary<System.Xml.Linq.XName, object>>> instances =
            new Dictionary<Guid, KeyValuePair<System.Activities.WorkflowExecutor, IDictionary<System.Xml.Linq.XName, object>>>();
    }
}
