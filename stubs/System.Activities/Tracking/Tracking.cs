// Stand-in of the .NET Framework 4 workflow runtime (System.Activities.Tracking).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Activities.Tracking
{
    public abstract class TrackingRecord
    {
        protected TrackingRecord()
        {
        }

        protected TrackingRecord(TrackingRecord record)
        {
            this.InstanceId = record.InstanceId;
        }

        public Guid InstanceId { get; internal set; }

        protected internal abstract TrackingRecord Clone();
    }

    public class CustomTrackingRecord : TrackingRecord
    {
        public CustomTrackingRecord(string name)
        {
            this.Name = name;
            this.Data = new Dictionary<string, object>();
        }

        protected CustomTrackingRecord(CustomTrackingRecord record)
            : base(record)
        {
            this.Name = record.Name;
            this.Data = new Dictionary<string, object>(record.Data);
        }

        public string Name { get; private set; }

        public IDictionary<string, object> Data { get; private set; }

        protected internal override TrackingRecord Clone()
        {
            return new CustomTrackingRecord(this);
        }
    }

    public abstract class TrackingQuery
    {
    }

    /// <summary>
    /// Selects the custom records of this Name ("*" for all).
    /// </summary>
    public class CustomTrackingQuery : TrackingQuery
    {
        public string Name { get; set; }
    }

    public class TrackingProfile
    {
        private readonly Collection<TrackingQuery> queries = new Collection<TrackingQuery>();

        public Collection<TrackingQuery> Queries
        {
            get { return this.queries; }
        }
    }

    /// <summary>
    /// An extension that receives a copy of each record its profile selects (every record when it
    /// has no profile).
    /// </summary>
    public abstract class TrackingParticipant
    {
        public virtual TrackingProfile TrackingProfile { get; set; }

        protected internal abstract void Track(TrackingRecord record, TimeSpan timeout);

        internal bool Selects(CustomTrackingRecord record)
        {
            if (this.TrackingProfile == null)
            {
                return true;
            }
            // Only CustomTrackingQuery entries match here, and only by Name; the .NET
            // CustomTrackingQuery also filters on ActivityName, and other query types select other
            // records.
            foreach (TrackingQuery query in this.TrackingProfile.Queries)
            {
                var custom = query as CustomTrackingQuery;
                if (custom != null && (custom.Name == "*" || custom.Name == record.Name))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
