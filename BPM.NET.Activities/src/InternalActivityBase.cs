using System;
using System.Collections.Generic;
using System.Linq;
using System.Activities;
using System.Collections.ObjectModel;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Runtime counterpart of an ActivityBase; its string result is the InternalId of the target
    /// chosen on exit, or several joined for a split.
    /// </summary>
    internal abstract class InternalActivityBase : NativeActivity<string>
    {

        /// <summary>
        /// Counts condition evaluations still pending; it is per instance, so parallel runs of one
        /// definition do not share it.
        /// </summary>
        private Variable<int> currentRunningConditionalTransitions;
        /// <summary>
        /// Accumulates every transition taken during one execution; starts null and is created on
        /// first add.
        /// </summary>
        private Variable<Collection<InternalTransition>> takenConditionalTransitions;

        /// <summary>
        /// Keyed by the condition activity so a completed evaluation can be mapped back to its
        /// transition.
        /// </summary>
        private Dictionary<Activity, InternalTransition> conditionalInternalTransitions;
        private Collection<InternalTransition> internalTransitions;

        private CompletionCallback<bool> onTransitionComplete;
        private CompletionCallback onEntryComplete;
        private CompletionCallback onExitComplete;

        private ActivityBase activityBase;
        protected ActivityBase ActivityBase
        {
            get
            {
                return this.activityBase;
            }
        }
  
        public InternalActivityBase(ActivityBase activity)
        {
            this.activityBase = activity;
            this.DisplayName = activity.DisplayName;

            this.onEntryComplete = new CompletionCallback(this.OnEntryComplete);
            this.onTransitionComplete = new CompletionCallback<bool>(this.OnTransitionComplete);
            this.onExitComplete = new CompletionCallback(this.OnExitComplete);
            this.currentRunningConditionalTransitions = new Variable<int>();
            this.internalTransitions = new Collection<InternalTransition>();
            this.conditionalInternalTransitions = new Dictionary<Activity, InternalTransition>();
            this.takenConditionalTransitions = new Variable<Collection<InternalTransition>>();
        }

        /// <summary>
        /// Abort the current execution of a native activity due to an exception or system Abort.
        /// </summary>
        /// <param name="context">The context in which the activity is aborted.</param>
        protected override void Abort(NativeActivityAbortContext context)
        {
            base.Abort(context);
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // CacheMetadata can run more than once; clearing first avoids duplicate keys on the
            // dictionary Add below.
            internalTransitions.Clear();
            conditionalInternalTransitions.Clear();

            if (this.Entry != null)
            {
                metadata.AddChild(this.Entry);
            }

            if (this.Exit != null)
            {
                metadata.AddChild( this.Exit );
            }

            this.ProcessTransitions(metadata);

            // Add the implementation and public variables and arguments that we defined in the model
            metadata.SetVariablesCollection(this.Variables);
            // Registered as implementation variables so each activity instance gets its own copy.
            metadata.AddImplementationVariable(currentRunningConditionalTransitions);
            metadata.AddImplementationVariable(takenConditionalTransitions);
        }

        /// <summary>
        /// Cancel the execution of a native activity when another activity in the workflow has completed or an unhandled exception has occurred.
        /// </summary>
        /// <param name="context">The context in which the activity is canceled.</param>
        protected override void Cancel(NativeActivityContext context)
        {
            base.Cancel(context);
        }

        protected override void Execute(NativeActivityContext context)
        {
            this.ScheduleEntry(context);
        }


        protected virtual void OnTransitionComplete(NativeActivityContext context, ActivityInstance completedInstance, bool result)
        {
            
            // The counter is decremented before the checks, so zero means this was the last
            // pending condition.
            int currentlyRunning = this.currentRunningConditionalTransitions.Get(context);
            this.currentRunningConditionalTransitions.Set(context, --currentlyRunning);

            if (completedInstance.State == ActivityInstanceState.Closed)
            {
                // A true result takes that transition at once; the remaining evaluations are not
                // waited for.
                if (result)
                {
                    this.TakeTransition(context, completedInstance.Activity);
                }
                else
                {
                    // Only when every condition came back false do the unconditional transitions
                    // serve as the fallback; a split whose conditions held leaves by those now,
                    // any other activity already has.
                    if (currentlyRunning == 0 && (this is InternalSplit || this.takenConditionalTransitions.Get(context) == null))
                    {
                        this.TakeTransition(context, null);
                    }
                }
            }
            else
            {
                if (!context.IsCancellationRequested)
                {
                    // A faulted or cancelled evaluation leads straight to exit once none remain,
                    // without taking a transition.
                    if (currentlyRunning == 0)
                    {
                        this.ScheduleExit(context);
                    }
                }
            }
        }

        protected virtual void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
        {
            this.ScheduleTransitions(context);
        }

        protected virtual void OnExitComplete(NativeActivityContext context, ActivityInstance instance)
        {
        }

        // Exits an activity, canceling all of the children.  If there are no children, schedule the exit activity.

        protected virtual void PrepareForExit(NativeActivityContext context, string targetStateId)
        {
            ReadOnlyCollection<ActivityInstance> children = context.GetChildren();
            // The result is set before cancelling so it survives the children's cancellation.
            this.Result.Set(context, targetStateId);
            if (children.Count > 0)
            {
                // Cancelling children leads back through their completion callbacks, which
                // schedule exit once the count hits zero.
                context.CancelChildren();
            }
            else
            {
                this.ScheduleExit(context);
            }
        }

        private void ProcessTransitions(NativeActivityMetadata metadata)
        {
            // pass over all transitions collection
            for (int i = 0; i < this.activityBase.Transitions.Count; i++)
            {
                // take one transition
                Transition externalTransition = this.activityBase.Transitions[i];

                // create an internal transition to hold the processed transition
                InternalTransition internalTransition = new InternalTransition();
                // Keeps the position in the source list so the internal copy can be matched to its
                // definition.
                internalTransition.InternalTransitionIndex = i;

                // is it has a condition, make it a child of the activity and add it to a collection
                if (externalTransition.Condition != null)
                {
                    // Conditions must be declared children before they can be scheduled; the same
                    // condition instance on two transitions would throw on the dictionary Add.
                    metadata.AddChild(externalTransition.Condition);
                    conditionalInternalTransitions.Add(externalTransition.Condition, internalTransition);
                    internalTransition.Condition = externalTransition.Condition;
                }

                // copy the target
                if (externalTransition.Target != null)
                {
                    internalTransition.Target = externalTransition.Target;                    
                }

                // add the transition to the internal transitions collection
                internalTransitions.Add(internalTransition);
            }
        }

        private void ScheduleEntry(NativeActivityContext context)
        {
            if (this.Entry != null)
            {
                context.ScheduleActivity(this.Entry, this.onEntryComplete);
            }
            else
            {
                // With no entry activity the callback is invoked directly with a null instance, so
                // handlers must not dereference it.
                this.onEntryComplete.Invoke(context, null);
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
                // Also invoked inline with a null instance when there is no exit activity.
                this.onExitComplete.Invoke(context, null);
            }
        }

        protected void ScheduleTransitions(NativeActivityContext context)
        {
            // get all the conditional transitions and call them
            int conditionalTransitionCount = this.internalTransitions.Count(p => p.IsConditional);
            // Set before scheduling so early completions decrement the right total.
            currentRunningConditionalTransitions.Set(context, conditionalTransitionCount);
            if (conditionalTransitionCount == 0)
            {
                // With no conditions every unconditional transition is taken at once.
                this.TakeTransition(context, null);
            }
            else
            {
                foreach (InternalTransition transition in this.internalTransitions)
                {
                    if (transition.IsConditional)
                    {
                        context.ScheduleActivity<bool>(transition.Condition, this.onTransitionComplete);
                    }
                }
            }
        }

        private void TakeTransition(NativeActivityContext context, Activity passedActivity)
        {
            // If we didn't have any conditional transitions, make the nonconditional transition the special transition  
            //   for the purpose fo calling prepare for exit
            if (passedActivity == null)
            {
                // The unconditional transitions are the fallback, taken only when no condition held.
                if (takenConditionalTransitions.Get(context) == null)
                {
                    IEnumerable<InternalTransition> nonConditionalTransitions = this.internalTransitions.Where(p => p.IsConditional == false);
                    foreach (InternalTransition transition in nonConditionalTransitions)
                    {
                        this.AddTransitionToResult(context, transition);
                    }
                }
            }
            else
            {
                // Throws KeyNotFoundException if the activity was not registered as a condition in
                // CacheMetadata.
                InternalTransition passedTransition = this.conditionalInternalTransitions[passedActivity];
                this.AddTransitionToResult(context, passedTransition);
                int currentlyRunningCount = currentRunningConditionalTransitions.Get(context);
                // A split keeps waiting for other true branches so all of them are collected;
                // other activities exit on the first true one.
                if ((currentlyRunningCount > 0) && this is InternalSplit)
                {
                    return;
                }
            }

            // With none taken the result is empty, and the activity exits with nowhere to go.
            var takenTransitions = takenConditionalTransitions.Get(context) ?? new Collection<InternalTransition>();
        
            // Targets are joined in the order the transitions were taken, so the composite id
            // depends on completion order.
            string compositeTransitionName = ActivityIdHelper.JoinChildrenStates(takenTransitions.Select(p => p.Target.InternalId).ToArray());

            this.PrepareForExit(context, compositeTransitionName);
        }

        private void AddTransitionToResult(NativeActivityContext context, InternalTransition internalTransition)
        {
            var col = takenConditionalTransitions.Get(context);
            if (col == null)
            {
                col = new Collection<InternalTransition>();
            }
            col.Add(internalTransition);
            takenConditionalTransitions.Set(context, col);
        }

        public Activity Entry
        {
            get
            {
                return this.activityBase.Entry;
            }
        }

        public Activity Exit
        {
            get
            {
                return this.activityBase.Exit;
            }
        }

        public string InternalId
        {
            get
            {
                return this.activityBase.InternalId;
            }
        }

        public string ProcessName
        {
            get
            {
                return this.activityBase.ProcessName;
            }
        }
        internal InternalSplit PrecedingSplit { get; set; }
  
        public Collection<Transition> Transitions
        {
            get
            {
                return this.activityBase.Transitions;
            }
        }
        public Collection<Variable> Variables
        {
            get
            {
                return this.activityBase.Variables;
            }
        }

    }
}
