// Stand-in of the .NET Framework 4 workflow runtime (System.Activities.Persistence).
using System.Collections.Generic;
using System.Xml.Linq;

namespace System.Activities.Persistence
{
    /// <summary>
    /// An extension asked for its values when the instance is unloaded and handed them back when
    /// it is loaded.
    /// </summary>
    public abstract class PersistenceParticipant
    {
        protected virtual void CollectValues(out IDictionary<XName, object> readWriteValues, out IDictionary<XName, object> writeOnlyValues)
        {
            readWriteValues = null;
            writeOnlyValues = null;
        }

        protected virtual void PublishValues(IDictionary<XName, object> readWriteValues)
        {
        }

        internal IDictionary<XName, object> InternalCollectValues()
        {
            IDictionary<XName, object> readWriteValues, writeOnlyValues;
            this.CollectValues(out readWriteValues, out writeOnlyValues);
            return readWriteValues;
        }

        internal void InternalPublishValues(IDictionary<XName, object> readWriteValues)
        {
            this.PublishValues(readWriteValues);
        }
    }
}
