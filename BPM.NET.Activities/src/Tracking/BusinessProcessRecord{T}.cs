/*
 * Holds one tracking point of a business process as a workflow custom tracking record, with a
 * typed model alongside its display name, instance id, timestamp and process name. The five
 * properties are data members for serialization, and Clone copies them through the private
 * constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Activities.Tracking;

namespace BPM.NET.Activities.Tracking
{
    [DataContract]
    public sealed class BusinessProcessRecord<T> : CustomTrackingRecord
    {
        public BusinessProcessRecord()
            : base(BusinessProcessQuery.DefaultRecordName)
        {
        }

        /// <summary>
        /// The base constructor copies only the inherited state, so every added property needs its
        /// own line here.
        /// </summary>
        private BusinessProcessRecord(BusinessProcessRecord<T> record)
            : base(record)
        {
            this.TrackingPointDisplayName = record.TrackingPointDisplayName;
            this.TrackingPointWorkflowInstanceId = record.TrackingPointWorkflowInstanceId;
            this.TrackingPointTimestamp = record.TrackingPointTimestamp;
            this.TrackingPointProcessName = record.TrackingPointProcessName;
            // For a reference-type T, the clone shares the same model object.
            this.TrackingPointModel = record.TrackingPointModel;
        }

        protected override System.Activities.Tracking.TrackingRecord Clone()
        {
            return new BusinessProcessRecord<T>(this);
        }

        [DataMember]
        public string TrackingPointDisplayName { get; set; }

        [DataMember]
        public Guid TrackingPointWorkflowInstanceId { get; set; }

        [DataMember]
        public DateTime TrackingPointTimestamp { get; set; }

        [DataMember]
        public string TrackingPointProcessName { get; set; }

        [DataMember]
        public T TrackingPointModel { get; set; }
    }
}
