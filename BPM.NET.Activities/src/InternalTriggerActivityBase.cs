/*
 * Lets an activity wait on its triggers' events. Metadata registers each trigger that has both a
 * TriggerType and an Event, mapping the event activity back to its trigger. After Entry, those
 * events are all scheduled together and counted. The first event to close records its trigger in
 * ExecutedTrigger and exits toward that trigger's target through PrepareForExit, which cancels the
 * remaining children. Events that end without closing only lower the count, and at zero the
 * regular transitions are scheduled unless this activity is being cancelled.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;

namespace BPM.NET.Activities
{
    internal abstract class InternalTriggerActivityBase : InternalActivityBase
    {
        private CompletionCallback onTriggerComplete;
        private Variable<int> currentRunningTriggers;
        private Variable<Trigger> executedTrigger;
        /// <summary>
        /// This map is rebuilt on every CacheMetadata and keyed by event activity, so a completed
        /// child leads back to its trigger; one Event shared by two triggers makes Add throw.
        /// </summary>
        private Dictionary<Activity, Trigger> dictionaryTriggerEventTrigger;

        /// <summary>
        /// This accessor and the next let InternalState check whether trigger events are still
        /// running and which trigger fired.
        /// </summary>
        protected Variable<int> CurrentRunningTriggers
        {
            get
            {
                return this.currentRunningTriggers;
            }
        }

        protected Variable<Trigger> ExecutedTrigger
        {
            get
            {
                return this.executedTrigger;
            }
        }



        public InternalTriggerActivityBase(TriggerActivityBase triggerActivityBase)
            : base(triggerActivityBase)
        {
            this.onTriggerComplete = new CompletionCallback(this.OnTriggerComplete);
            this.currentRunningTriggers = new Variable<int>();
            this.executedTrigger = new Variable<Trigger>();
            this.dictionaryTriggerEventTrigger = new Dictionary<Activity, Trigger>();
        }

        public InternalTriggerActivityBase(ActivityBase activityBase)
            : base( activityBase as TriggerActivityBase )
        {
            if (!(activityBase is TriggerActivityBase))
            {
                throw new ArgumentException();
            }
            this.onTriggerComplete = new CompletionCallback(this.OnTriggerComplete);
            this.currentRunningTriggers = new Variable<int>();
            this.executedTrigger = new Variable<Trigger>();
            this.dictionaryTriggerEventTrigger = new Dictionary<Activity, Trigger>();
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            this.dictionaryTriggerEventTrigger.Clear();
            TriggerActivityBase triggerActivityBase = (TriggerActivityBase)this.ActivityBase;
            foreach (Trigger trigger in triggerActivityBase.Triggers)
            {
                if (trigger.TriggerType.HasValue && (trigger.Event != null))
                {
                    metadata.AddChild(trigger.Event);
                    this.dictionaryTriggerEventTrigger.Add(trigger.Event, trigger);
                }
            }

            metadata.AddImplementationVariable(this.currentRunningTriggers);
            metadata.AddImplementationVariable(this.executedTrigger);
        
            base.CacheMetadata(metadata);
        }

        protected override void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
        {
            TriggerActivityBase triggerActivityBase = (TriggerActivityBase)this.ActivityBase;
            // The same filter as CacheMetadata, so only the registered trigger events are
            // scheduled.
            var childTriggers = triggerActivityBase.Triggers.Where(p => p.TriggerType.HasValue && (p.Event != null)).ToList();
       
            foreach (Trigger trigger in childTriggers)
            {
                context.ScheduleActivity(trigger.Event, this.onTriggerComplete);
            }

            // Setting the count after the loop works because the completion callbacks run only
            // after this method returns; with no qualifying triggers the count is 0 and nothing is
            // scheduled.
            this.currentRunningTriggers.Set(context, childTriggers.Count);

        }
        private void OnTriggerComplete(NativeActivityContext context, ActivityInstance completedInstance)
        {
            int currentlyRunning = this.currentRunningTriggers.Get(context);
            // The count drops on every completion, closed or not, so it tracks how many events are
            // still outstanding.
            this.currentRunningTriggers.Set(context, --currentlyRunning);

            if (completedInstance.State == ActivityInstanceState.Closed)
            {
                this.executedTrigger.Set(context, dictionaryTriggerEventTrigger[completedInstance.Activity]);
                Trigger trigg = this.executedTrigger.Get(context);
                this.PrepareForExit(context, trigg.Transition.Target.InternalId);
            }
            else
            {
                if (!context.IsCancellationRequested)
                {
                    if (currentlyRunning == 0)
                    {
                        this.ScheduleTransitions(context);
                    }
                }
            }
        }
      
        /// <summary>
        /// Returning true is required for creating bookmarks, which InternalTask does, and allows
        /// the workflow to go idle while events are pending.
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
