/*
 * Defines the data-contract types exchanged with the task repository service, and the
 * ITaskRepository contract. HumanTask holds one task, with its content stored as a plain string
 * and offered to XML serialization as a CDATA section. InstanceHumanTasks groups tasks under their
 * workflow instance. TaskOutcome carries the action taken, the acting user and an arbitrary
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;

namespace BPM.NET.Activities.Persistance
{
   [DataContract]
   public enum TaskAction
    {
        /// <summary>
        /// Unknown is 0, so a defaulted TaskAction reads as Unknown; the other actions follow as 1
        /// to 4.
        /// </summary>
        [EnumMember()] Unknown=0,
        [EnumMember()] AssignToUser,
        [EnumMember()] AssignToGroup,
        [EnumMember()] ChangeDueDate,
        [EnumMember()] Submit
    }

   /// <summary>
   /// A task waiting for a person; the serialized input is written into the XML as CDATA.
   /// </summary>
   [DataContract]
   public class HumanTask
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string ActivityId { get; set; }
        [DataMember] public string TaskName { get; set; }
        [DataMember] public DateTime CreatedDate { get; set; }
        [DataMember] public string AssignedUser { get; set; }
        [DataMember] public string AssignedGroup { get; set; }
        [DataMember] public DateTime? DueDate { get; set; }
        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing this raw string; it writes Content as CDATA
        /// instead. Data-contract serialization uses this member, because Content has no
        /// DataMember.
        /// </summary>
        [DataMember] [XmlIgnore] public string ContentValue { get; set; }
        [DataMember] public string ModifiedBy { get; set; }
        [DataMember] public DateTime? ModifiedDate { get; set; }

        public XmlCDataSection Content
        {
            // Each read wraps ContentValue in a new CDATA node from a throwaway XmlDocument.
            // Setting null clears ContentValue to null.
            get { return new XmlDocument().CreateCDataSection(ContentValue); }
            set { ContentValue = value == null ? null : value.Value; }
        }
    }

   /// <summary>
   /// What the host resumes a task's bookmark with.
   /// </summary>
   [DataContract]
   public class TaskOutcome
    {
        [DataMember] public TaskAction Action { get; set; }
        [DataMember] public object Content { get; set; }
        [DataMember] public string User { get; set; }
    }

   /// <summary>
   /// The tasks of one workflow instance.
   /// </summary>
   [DataContract]
   public class InstanceHumanTasks
    {
        [DataMember] public Guid InstanceId { get; set; }
        [DataMember] public IList<HumanTask> HumanTasks { get; set; }
    }
}

namespace BPM.NET.Activities.Persistance.Repository
{
   /// <summary>
   /// Shares its XML namespace with BusinessProcessExtension. List operations that span instances
   /// return tasks grouped per instance, and each list operation has a matching count with the same
   /// filters.
   /// </summary>
   [ServiceContract(Namespace=BusinessProcessExtension.BPMPersistanceNamespaces)]
    public interface ITaskRepository
    {
        [OperationContract]
        IList<InstanceHumanTasks> GetAllTasks(DateTime? dueDate);
        [OperationContract]
        int GetAllTasksCount(DateTime? dueDate);
        [OperationContract]
        IList<HumanTask> GetAllTasksFor(Guid instanceId);
        [OperationContract]
        HumanTask GetTaskFor(Guid instanceId, Guid taskId);


        [OperationContract]
        IList<InstanceHumanTasks> GetUserTasks(string assignedUser, DateTime? dueDate);
        [OperationContract]
        int GetUserTasksCount(string assignedUser, DateTime? dueDate);

        [OperationContract]
        IList<InstanceHumanTasks> GetGroupsTasks(IList<string> assignedGroups, DateTime? dueDate);
        [OperationContract]
        int GetGroupsTasksCount(IList<string> assignedGroups, DateTime? dueDate);


    }
}
