/*
 * Runs a State, whose optional Body runs alongside the trigger events started by
 * InternalTriggerActivityBase. The state leaves either through its transitions or toward the
 * target of a trigger that fired. Body is registered as a child before the base metadata adds the
 * trigger events, Entry, Exit and transition conditions. After Entry, a state with neither Body
 * nor typed triggers goes straight to its transitions.
 */
using System;
using System.Activities;
using System.Linq;

namespace BPM.NET.Activities
{
    internal class InternalState : InternalTriggerActivityBase
    {
        private CompletionCallback onBodyComplete;
        public InternalState(State state)
            : base( state )
        {            
            this.onBodyComplete = new CompletionCallback(this.OnBodyComplete);
        }

        public InternalState(ActivityBase state)
            : base( state as State )
        {
            if (!(state is State))
            {
                throw new ArgumentException();
            }
            this.onBodyComplete = new CompletionCallback(this.OnBodyComplete);
        }

        protected override void CacheMetadata(System.Activities.NativeActivityMetadata metadata)
        {
            State state = (State)this.ActivityBase;
            if (state.Body != null)
            {
                metadata.AddChild(state.Body);
            }

            base.CacheMetadata(metadata);
        }

        protected override void OnEntryComplete(System.Activities.NativeActivityContext context, System.Activities.ActivityInstance instance)
        {
            State state = (State)this.ActivityBase;
            var childTriggers = state.Triggers.Where(p => p.TriggerType.HasValue).ToList();
            if (state.Body == null && childTriggers.Count == 0)
            {
                this.ScheduleTransitions(context);
            }
            else
            {
                if (state.Body != null)
                {
                    context.ScheduleActivity(state.Body, this.onBodyComplete);
                }
                // This base is InternalTriggerActivityBase's, which only schedules the trigger
                // events and never schedules transitions, so the state keeps waiting on Body and
                // its events.
                base.OnEntryComplete(context, instance);
            }
        }

        private void OnBodyComplete(NativeActivityContext context, ActivityInstance completedInstance)
        {
            if (completedInstance.State == ActivityInstanceState.Closed)
            {
                // Body closed while trigger events still run, so they are cancelled, and
                // OnTriggerComplete schedules the transitions once the last one reports back; with
                // no other children the transitions start here.
                if (context.GetChildren().Count > 0)
                {
                    context.CancelChildren();
                }
                else 
                {
                    this.ScheduleTransitions(context);
                }
            }
            else
            {
                // Body did not close, as when PrepareForExit cancels it after a trigger fired;
                // unless this state is itself being cancelled, it exits toward the recorded
                // trigger's target once no trigger event runs.
                if (!context.IsCancellationRequested)
                {
                    if (this.CurrentRunningTriggers.Get(context) == 0)
                    {
                        Trigger trigger = this.ExecutedTrigger.Get(context);
                        PrepareForExit(context, trigger.Transition.Target.InternalId);
                    }
                }
            }
        }
    }
}
