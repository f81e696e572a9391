// Stand-in of the .NET Framework 4 workflow runtime (System.Activities): a small single-threaded
// scheduler that holds only what the libraries, the example and the tests call; not a port.
using System.Activities.Validation;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Activities
{
    public abstract class Activity
    {
        internal Collection<Variable> publicVariables;
        internal readonly List<Variable> implementationVariables = new List<Variable>();
        internal List<ValidationError> validationErrors;

        protected Activity()
        {
            this.DisplayName = this.GetType().Name;
        }

        public string DisplayName { get; set; }

        public string Id { get; internal set; }

        internal virtual void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
        }

        internal abstract void InternalExecute(ActivityInstance instance);

        internal virtual void InternalCancel(ActivityInstance instance)
        {
            new NativeActivityContext(instance).CancelDefault();
        }

        /// <summary>
        /// Runs CacheMetadata once for every activity of the definition, parent before child, and
        /// gives the ids ("1", "1.1", ...). The errors are kept, so a definition is prepared once.
        /// </summary>
        internal static List<ValidationError> Prepare(Activity root)
        {
            if (root.validationErrors == null)
            {
                var errors = new List<ValidationError>();
                Prepare(root, "1", errors, new HashSet<Activity>());
                root.validationErrors = errors;
            }
            return root.validationErrors;
        }

        private static void Prepare(Activity activity, string id, List<ValidationError> errors, HashSet<Activity> prepared)
        {
            if (activity == null || !prepared.Add(activity))
            {
                return;
            }
            activity.Id = id;
            var metadata = new NativeActivityMetadata(activity, errors);
            activity.InternalCacheMetadata(metadata);
            for (int index = 0; index < metadata.children.Count; index++)
            {
                Prepare(metadata.children[index], id + "." + (index + 1), errors, prepared);
            }
        }
    }

    public abstract class ActivityWithResult : Activity
    {
        public abstract Type ResultType { get; }

        /// <summary>
        /// Evaluates the expression on the reading instance, without scheduling it.
        /// </summary>
        internal virtual object EvaluateInPlace(ActivityInstance instance)
        {
            // Only CodeActivity<TResult> overrides this here, so an InArgument bound to any other
            // kind of expression activity throws when it is read. The real runtime schedules
            // expression activities and runs them before the activity that reads them.
            throw new NotSupportedException(this.DisplayName + " cannot be evaluated as an expression.");
        }
    }

    public abstract class Activity<TResult> : ActivityWithResult
    {
        protected Activity()
        {
            this.Result = new OutArgument<TResult> { isResult = true };
        }

        public OutArgument<TResult> Result { get; set; }

        public override Type ResultType
        {
            get { return typeof(TResult); }
        }
    }

    public abstract class NativeActivity : Activity
    {
        /// <summary>
        /// This is never read in this stub, so an activity may create bookmarks whatever it
        /// returns. In the real runtime, an activity that creates a bookmark must return true here.
        /// </summary>
        protected virtual bool CanInduceIdle
        {
            get { return false; }
        }

        /// <summary>
        /// This body is empty here. The real base class reflects over the public Argument,
        /// Variable, Activity and ActivityDelegate properties and registers them. So in this stub,
        /// an activity that doesn't override this prepares no children and puts no variables in
        /// scope.
        /// </summary>
        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        protected virtual void Cancel(NativeActivityContext context)
        {
            context.CancelDefault();
        }

        protected virtual void Abort(NativeActivityAbortContext context)
        {
        }

        internal override void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
            this.CacheMetadata(metadata);
        }

        internal override void InternalExecute(ActivityInstance instance)
        {
            this.Execute(new NativeActivityContext(instance));
        }

        internal override void InternalCancel(ActivityInstance instance)
        {
            this.Cancel(new NativeActivityContext(instance));
        }
    }

    public abstract class NativeActivity<TResult> : Activity<TResult>
    {
        protected virtual bool CanInduceIdle
        {
            get { return false; }
        }

        protected virtual void CacheMetadata(NativeActivityMetadata metadata)
        {
        }

        protected abstract void Execute(NativeActivityContext context);

        protected virtual void Cancel(NativeActivityContext context)
        {
            context.CancelDefault();
        }

        protected virtual void Abort(NativeActivityAbortContext context)
        {
        }

        internal override void InternalCacheMetadata(NativeActivityMetadata metadata)
        {
            this.CacheMetadata(metadata);
        }

        internal override void InternalExecute(ActivityInstance instance)
        {
            this.Execute(new NativeActivityContext(instance));
        }

        internal override void InternalCancel(ActivityInstance instance)
        {
            this.Cancel(new NativeActivityContext(instance));
        }
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal override void InternalExecute(ActivityInstance instance)
        {
            this.Execute(new CodeActivityContext(instance));
        }
    }

    public abstract class CodeActivity<TResult> : Activity<TResult>
    {
        protected abstract TResult Execute(CodeActivityContext context);

        internal override void InternalExecute(ActivityInstance instance)
        {
            instance.result = this.Execute(new CodeActivityContext(instance));
        }

        internal override object EvaluateInPlace(ActivityInstance instance)
        {
            return this.Execute(new CodeActivityContext(instance));
        }
    }

    public sealed class NativeActivityAbortContext
    {
    }

    public sealed class InvalidWorkflowException : Exception
    {
        public InvalidWorkflowException(string message)
            : base(message)
        {
        }
    }
}
