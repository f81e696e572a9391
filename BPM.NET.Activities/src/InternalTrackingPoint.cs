/*
 * Runtime form of a TrackingPoint. While metadata is cached, each entry of its TrackingData
 * dictionary is bound as an In argument named by its key. When the entry step completes, those
 * values are read and emitted as one BusinessProcessRecord. The record also carries the workflow
 * instance id, process name, display name and local time, and then the base completion logic runs.
 */
using System;
using System.Activities;
using System.Activities.Persistence;
using BPM.NET.Activities.Tracking;
using System.ComponentModel;
using System.Activities.Validation;

namespace BPM.NET.Activities
{
    internal class InternalTrackingPoint : InternalActivityBase
    {
        #region Public Constructors

        public InternalTrackingPoint(TrackingPoint trackingPoint) : base(trackingPoint) { }

        public InternalTrackingPoint(ActivityBase trackingPoint)
            : base(trackingPoint as TrackingPoint)
        {
            if (!(trackingPoint is TrackingPoint))
            {
                throw new ArgumentException();
            }
        }


        #endregion

        #region Protected Overrides

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            var tp = this.ActivityBase as TrackingPoint;

            foreach (var trackingData in tp.TrackingData)
            {
                // The dictionary key becomes the runtime argument name, and the stored argument's
                // own type is kept, so Get(context) can read the value later.
                var innerArgument = new RuntimeArgument(trackingData.Key, trackingData.Value.ArgumentType, ArgumentDirection.In);
                metadata.Bind(trackingData.Value, innerArgument);
                metadata.AddArgument(innerArgument);
            }

            base.CacheMetadata(metadata);
        }

        protected override void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
        {
            var tr = new BusinessProcessRecord();
            var tp = this.ActivityBase as TrackingPoint;

            tr.Data.Add(BusinessProcessRecord.TrackingPointWorkflowInstanceId, context.WorkflowInstanceId);
            tr.Data.Add(BusinessProcessRecord.TrackingPointProcessName, this.ActivityBase.ProcessName);
            tr.Data.Add(BusinessProcessRecord.TrackingPointDisplayName, this.ActivityBase.DisplayName);
            tr.Data.Add(BusinessProcessRecord.TrackingPointTimestamp, DateTime.Now);

            // Keys are added next to the four fixed record names; a key equal to one of those
            // names makes Add throw.
            foreach (var trackingData in tp.TrackingData)
            {
                tr.Data.Add(trackingData.Key, trackingData.Value.Get(context));
            }

            context.Track(tr);
            
            base.OnEntryComplete(context, instance);
        }

        #endregion
    }
}
