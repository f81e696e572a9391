/*
 * Carries a workflow instance's human-task list through persistence. When the runtime saves an
 * instance, CollectValues serializes Tasks into one read-write value under xTasks, and when it
 * loads one, PublishValues deserializes that value back into the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Activities.Persistence;

namespace BPM.NET.Activities.Persistance
{
    /// <summary>
    /// Business Persistence Context for serialization. Business services such as security validation should be excluded from 
    /// this item.
    /// </summary>
    public class BusinessProcessExtension : PersistenceParticipant
    {
        public const string SqlPromotionName = "BusinessProcessPersistence";
        public const string BPMPersistanceNamespaces = "http://bpm.net/activities/persistance";
        public static XNamespace xNs = XNamespace.Get(BPMPersistanceNamespaces);
        /// <summary>
        /// This is the key that both CollectValues and PublishValues use. If its namespace or local
        /// name changes, values saved earlier are no longer found on load and the list is left as
        /// it was.
        /// </summary>
        public static XName xTasks = xNs.GetName("Tasks");
       
        
        private IList<HumanTask> tasks;
        public IList<HumanTask> Tasks
        {
            // Never returns null. The first read creates an empty list, and a load later replaces
            // the whole list, so references taken before the load still point to the old one.
            get { if(tasks == null)
                tasks=new List<HumanTask>();
                return tasks;
            }
        }

        

        protected override void CollectValues(out IDictionary<XName, object> readWriteValues, out IDictionary<XName, object> writeOnlyValues)
        {

            writeOnlyValues = null;

            readWriteValues = new Dictionary<XName, object>();
            readWriteValues.Add(xTasks, PersistanceHelper.Serialize<List<HumanTask>>(Tasks));


        }

        protected override void PublishValues(IDictionary<XName, object> readWriteValues)
        {
            object propValue;
            if (readWriteValues.TryGetValue(xTasks, out propValue))
            {
                //We need to convert this to string because of serialization/de-serialization issue in AppServers.
                tasks = PersistanceHelper.Deserialize<List<HumanTask>>((string)propValue);
            }
        }
        
    }
}
