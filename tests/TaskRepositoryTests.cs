/*
 * Tests OptimizedSqlTaskRepository against rows in a TdsServer reached over a real SqlClient
 * connection. TaskTable starts the server, builds the task table from BPMTaskTable.sql in the
 * output folder and inserts three tasks: two for the first instance and one for the second, two of
 * them assigned to alice and one with no due date. xUnit creates one TaskTable for the whole test
 * class and disposes it afterwards; the tests only read, so they can share its rows. Queries are
 * checked by comparing sorted task ids, since row order is not asserted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BPM.NET.Activities.Persistance;
using BPM.NET.Activities.Persistance.Repository;
using SqlServerStandIn;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free loopback port, with the task table and three tasks of two
    /// instances.
    /// </summary>
    public sealed class TaskTable : IDisposable
    {
        public static readonly Guid FirstInstance = Guid.NewGuid(), SecondInstance = Guid.NewGuid();
        public static readonly Guid AliceSales = Guid.NewGuid(), BobOps = Guid.NewGuid(), AliceHr = Guid.NewGuid();

        private readonly TdsServer server;

        /// <summary>
        /// Port 0 lets the server choose the port, and the connection string then takes it from
        /// server.Port.
        /// </summary>
        public TaskTable()
            : this(0)
        {
        }

        internal TaskTable(int port)
        {
            this.server = new TdsServer(port).Start();
            this.ConnectionString = "Data Source=127.0.0.1," + this.server.Port + ";Initial Catalog=InstanceStore;User ID=sa;Password=x;Encrypt=False";
            // The schema script runs before any insert, since the inserts target the table it
            // creates.
            this.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BPMTaskTable.sql")));
            this.Insert(FirstInstance, AliceSales, "alice", "sales", new DateTime(2026, 1, 10));
            // bob's task has no due date, which the due-date filter test relies on.
            this.Insert(FirstInstance, BobOps, "bob", "ops", null);
            this.Insert(SecondInstance, AliceHr, "alice", "hr", new DateTime(2026, 1, 20));
        }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// All rows share ActivityId, Content and CreatedDate, so only the ids, user, group, name
        /// and due date tell them apart.
        /// </summary>
        private void Insert(Guid instanceId, Guid taskId, string user, string group, DateTime? dueDate)
        {
            // DueDate is typed explicitly and given DBNull when missing, because SqlClient treats
            // a parameter whose Value is null as not supplied and cannot infer a type from DBNull.
            this.Execute("INSERT INTO [System.Activities.DurableInstancing].[BPMTaskTable]"
                + " ([InstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate])"
                + " VALUES (@InstanceId,@TaskId,@ActivityId,@TaskName,@AssignedGroup,@AssignedUser,@Content,@CreatedDate,@DueDate)",
                new SqlParameter("InstanceId", instanceId),
                new SqlParameter("TaskId", taskId),
                new SqlParameter("ActivityId", "1.2"),
                new SqlParameter("TaskName", "approve " + user),
                new SqlParameter("AssignedGroup", group),
                new SqlParameter("AssignedUser", user),
                new SqlParameter("Content", "<order/>"),
                new SqlParameter("CreatedDate", new DateTime(2026, 1, 1, 8, 30, 0)),
                new SqlParameter("DueDate", SqlDbType.DateTime) { Value = (object)dueDate ?? DBNull.Value });
        }

        private void Execute(string sql, params SqlParameter[] parameters)
        {
            // Each statement opens its own connection, and the connection is disposed with the
            // command when the statement returns.
            using (var connection = new SqlConnection(this.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            this.server.Dispose();
        }
    }

    public class TaskRepositoryTests : IClassFixture<TaskTable>
    {
        private readonly OptimizedSqlTaskRepository repository;

        public TaskRepositoryTests(TaskTable table)
        {
            this.repository = new OptimizedSqlTaskRepository(table.ConnectionString);
        }

        /// <summary>
        /// Both overloads sort, so sets of ids compare equal whatever order the repository or the
        /// caller uses.
        /// </summary>
        private static Guid[] Ids(IEnumerable<HumanTask> tasks)
        {
            return tasks.Select(t => t.Id).OrderBy(id => id).ToArray();
        }

        private static Guid[] Ids(params Guid[] ids)
        {
            return ids.OrderBy(id => id).ToArray();
        }

        [Fact]
        public void ListsAllTasksGroupedPerInstance()
        {
            // A null due date means no filter, so all three tasks come back in two instance
            // groups.
            var instances = this.repository.GetAllTasks(null);

            Assert.Equal(Ids(TaskTable.FirstInstance, TaskTable.SecondInstance), instances.Select(i => i.InstanceId).OrderBy(id => id));
            Assert.Equal(Ids(TaskTable.AliceSales, TaskTable.BobOps), Ids(instances.Single(i => i.InstanceId == TaskTable.FirstInstance).HumanTasks));
            var task = instances.Single(i => i.InstanceId == TaskTable.SecondInstance).HumanTasks.Single();
            Assert.Equal(TaskTable.AliceHr, task.Id);
            Assert.Equal("1.2", task.ActivityId);
            Assert.Equal("approve alice", task.TaskName);
            Assert.Equal("hr", task.AssignedGroup);
            Assert.Equal("<order/>", task.ContentValue);
            Assert.Equal(new DateTime(2026, 1, 1, 8, 30, 0), task.CreatedDate);
            Assert.Equal(new DateTime(2026, 1, 20), task.DueDate);
            // No ModifiedBy or ModifiedDate was inserted; the repository must return an empty
            // string for the first and null for the second.
            Assert.Equal(string.Empty, task.ModifiedBy);
            Assert.Null(task.ModifiedDate);
        }

        [Fact]
        public void FindsAnInstancesTasksAndOneTask()
        {
            Assert.Equal(Ids(TaskTable.AliceSales, TaskTable.BobOps), Ids(this.repository.GetAllTasksFor(TaskTable.FirstInstance)));
            Assert.Equal("bob", this.repository.GetTaskFor(TaskTable.FirstInstance, TaskTable.BobOps).AssignedUser);
            // An unknown task id gives null rather than an exception.
            Assert.Null(this.repository.GetTaskFor(TaskTable.FirstInstance, Guid.NewGuid()));
        }

        [Fact]
        public void ListsAndCountsAUsersAndSeveralGroupsTasks()
        {
            var groups = new List<string> { "sales", "hr" };

            Assert.Equal(Ids(TaskTable.AliceSales, TaskTable.AliceHr), Ids(this.repository.GetUserTasks("alice", null).SelectMany(i => i.HumanTasks)));
            // Count here is the number of instance groups: alice has one task in each instance, so
            // 2.
            Assert.Equal(2, this.repository.GetUserTasks("alice", null).Count);
            Assert.Equal(Ids(TaskTable.AliceSales, TaskTable.AliceHr), Ids(this.repository.GetGroupsTasks(groups, null).SelectMany(i => i.HumanTasks)));
            Assert.Equal(3, this.repository.GetAllTasksCount(null));
            Assert.Equal(1, this.repository.GetUserTasksCount("bob", null));
            Assert.Equal(2, this.repository.GetGroupsTasksCount(groups, null));
            // An empty group list must give no tasks and a count of 0 instead of failing.
            Assert.Empty(this.repository.GetGroupsTasks(new List<string>(), null));
            Assert.Equal(0, this.repository.GetGroupsTasksCount(new List<string>(), null));
        }

        [Fact]
        public void DueDateFilterIncludesTheDateAndLeavesOutTasksWithoutOne()
        {
            var dueDate = new DateTime(2026, 1, 10);
            var groups = new List<string> { "sales", "ops", "hr" };

            // With the earlier date only alice's sales task qualifies: bob's has no due date and
            // alice's hr task is due later.
            Assert.Equal(Ids(TaskTable.AliceSales), Ids(this.repository.GetAllTasks(dueDate).SelectMany(i => i.HumanTasks)));
            Assert.Equal(Ids(TaskTable.AliceSales), Ids(this.repository.GetUserTasks("alice", dueDate).SelectMany(i => i.HumanTasks)));
            Assert.Equal(Ids(TaskTable.AliceSales), Ids(this.repository.GetGroupsTasks(groups, dueDate).SelectMany(i => i.HumanTasks)));
            Assert.Equal(1, this.repository.GetAllTasksCount(dueDate));
            // With the later date both of alice's tasks count, so a task due before the filter
            // date is included as well as one due on it.
            Assert.Equal(2, this.repository.GetUserTasksCount("alice", new DateTime(2026, 1, 20)));
            Assert.Equal(1, this.repository.GetGroupsTasksCount(groups, dueDate));
        }

        [Fact]
        public void ParameterlessConstructorTakesTheConnectionStringFromTheConfigurationFile()
        {
            // A second server on a fixed port runs beside the class fixture; the test passes only
            // when the configuration file's connection string reaches it.
            using (new TaskTable(14331))
            {
                Assert.Equal(3, new OptimizedSqlTaskRepository().GetAllTasksCount(null));
            }
        }
    }
}
