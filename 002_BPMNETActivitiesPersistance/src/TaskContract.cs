using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BPM.NET.Activities.Persistance
{
   /// <summary>
   /// Members are enum members of the data contract so the values can cross the service boundary;
   /// Unknown is 0 and is what an unset value reads as.
   /// </summary>
   [DataContract]
   public enum TaskAction
    {
        [EnumMember()] Unknown=0,
        [EnumMember()] AssignToUser,
        [EnumMember()] AssignToGroup,
        [EnumMember()] ChangeDueDate,
        [EnumMember()] Submit
    }
}

namespace BPM.NET.Activities.Persistance.Repository
{
   /// <summary>
   /// The service namespace is shared with the persistence XML namespace in
   /// BusinessProcessExtension.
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
        /// <summary>
        /// Implementations may look tasks up by taskId alone.
        /// </summary>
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
