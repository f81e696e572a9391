using System;
using System.Collections.Generic;
using System.Configuration;

namespace BPM.NET.Activities.Persistance.Repository
{
    /// <summary>
    /// Base of the SQL task repositories. The parameterless constructor reads the connection
    /// string from the BusinessProcessConfigurationSection declared in the application's
    /// configuration file under SectionName.
    /// </summary>
    public abstract class SqlTaskRepository : ITaskRepository
    {
        /// <summary>
        /// Program.Store reads the same section by this name, so renaming it means renaming it in
        /// the configuration file too.
        /// </summary>
        public const string SectionName = "businessProcessConfiguration";

        protected string connectionString;

        /// <summary>
        /// GetSection returns null when the configuration file has no section under SectionName, so
        /// this constructor then throws a NullReferenceException.
        /// </summary>
        protected SqlTaskRepository()
        {
            var section = (BusinessProcessConfigurationSection)ConfigurationManager.GetSection(SectionName);
            this.connectionString = section.InstanceStoreConnectionString;
        }

        /// <summary>
        /// Stored as given, with no check for null or empty.
        /// </summary>
        protected SqlTaskRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public abstract IList<InstanceHumanTasks> GetAllTasks(DateTime? dueDate);
        public abstract int GetAllTasksCount(DateTime? dueDate);
        public abstract IList<HumanTask> GetAllTasksFor(Guid instanceId);
        public abstract HumanTask GetTaskFor(Guid instanceId, Guid taskId);
        public abstract IList<InstanceHumanTasks> GetUserTasks(string assignedUser, DateTime? dueDate);
        public abstract int GetUserTasksCount(string assignedUser, DateTime? dueDate);
        public abstract IList<InstanceHumanTasks> GetGroupsTasks(IList<string> assignedGroups, DateTime? dueDate);
        public abstract int GetGroupsTasksCount(IList<string> assignedGroups, DateTime? dueDate);
    }
}
