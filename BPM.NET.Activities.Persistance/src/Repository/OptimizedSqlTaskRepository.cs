/*
 * Reads human tasks and task counts straight from BPMTaskTable with hand-written SQL, overriding
 * the SqlTaskRepository queries. Each query method opens its own connection and builds its SQL
 * from a constant, an optional due-date clause and, for groups, a generated IN list. It then binds
 * matching parameters and maps rows through ReadHumanTask. List queries that span instances pass
 * their rows to ConvertTbl, which groups them into one InstanceHumanTasks per instance id. The SQL
 * text and the added parameters must stay in step: each placeholder written into the query needs a
 * parameter of the same name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace BPM.NET.Activities.Persistance.Repository
{
    public class OptimizedSqlTaskRepository : SqlTaskRepository 
    {





        #region Sql Query Definitions

        /// <summary>
        /// Every select lists the same twelve columns in the same order. ReadHumanTask reads them
        /// by position, so adding or reordering a column here means changing the indexes there too.
        /// </summary>
        private const string SqlSelectForAll = "SELECT" +
            " [InstanceId],[SurrogateInstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate],[ModifiedBy],[ModifiedDate]" +
            " FROM [System.Activities.DurableInstancing].[BPMTaskTable]";

        private const string SqlSelectForInstance = "SELECT" +
            " [InstanceId],[SurrogateInstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate],[ModifiedBy],[ModifiedDate]" +
            " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where InstanceId=@InstanceId";

        private const string SqlSelectForTask = "SELECT" +
            " [InstanceId],[SurrogateInstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate],[ModifiedBy],[ModifiedDate]" +
            " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where TaskId=@TaskId";

        private const string SqlSelectForUser = "SELECT" +
            " [InstanceId],[SurrogateInstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate],[ModifiedBy],[ModifiedDate]" +
            " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where AssignedUser=@AssignedUser";

        /// <summary>
        /// {0} is replaced by a generated list of parameter names from BuildGroupsParameterList,
        /// not by the group names themselves.
        /// </summary>
        private const string SqlSelectForGroup = "SELECT" +
            " [InstanceId],[SurrogateInstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate],[ModifiedBy],[ModifiedDate]" +
            " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where AssignedGroup in ({0})";

        private const string SqlCountForAll = "SELECT count(*)" +
           " FROM [System.Activities.DurableInstancing].[BPMTaskTable]";

        private const string SqlCountForUser = "SELECT count(*) " +
           " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where AssignedUser=@AssignedUser";

        private const string SqlCountForGroup = "SELECT count(*)" +
          " FROM [System.Activities.DurableInstancing].[BPMTaskTable] where AssignedGroup in ({0})";

        /// <summary>
        /// With a filter, only tasks due on or before the given time match. Tasks with no due date
        /// are excluded rather than treated as due.
        /// </summary>
        private const string SqlDueDateClause = " DueDate is not null and DueDate <= @DueDate";

        #endregion Sql Query Definitions

        #region Constructor

        public OptimizedSqlTaskRepository() : base() { }
        /// <summary>
        /// A null or empty connection string falls back to a built-in local default. The field is
        /// assigned here, after the base constructor has run.
        /// </summary>
        public OptimizedSqlTaskRepository(string connectionString) : base(connectionString) 
        {
            if (string.IsNullOrEmpty(connectionString))
                this.connectionString = "Data Source=.\\SQLExpress;Initial Catalog=InstanceStore;Integrated Security=True;";
            else
                this.connectionString = connectionString;
        }
        #endregion Constructor

        #region Helper Methods
        private string AppendDueDateInSql(string sql, DateTime? dueDate)
        {

            if (dueDate.HasValue)
            {
                if (sql.IndexOf(" where ", StringComparison.CurrentCultureIgnoreCase) == -1)
                {
                    return string.Format("{0} where {1}", sql, SqlDueDateClause);
                }
                else
                {
                    return string.Format("{0} and {1}", sql, SqlDueDateClause);
                }
            }
            else
                return sql;
        }

        private void AppendDueDateInParameters(SqlCommand command, DateTime? dueDate)
        {
            if (dueDate.HasValue)
            {

                var p = new SqlParameter("DueDate", System.Data.SqlDbType.DateTime);
                p.Value = dueDate.Value;
                command.Parameters.Add(p);

            }
        }

        private string BuildGroupsParameterList(IList<string> assignedGroups)
        {
            // Builds one placeholder per group from its position; for example, ['Sales', 'Ops']
            // gives '@AssignedGroup0,@AssignedGroup1'. The names depend only on the count, so each
            // group string travels as a parameter value.
            return string.Join(",", assignedGroups.Select((g, i) => "@AssignedGroup" + i));
        }

        private void AppendGroupsInParameters(SqlCommand command, IList<string> assignedGroups)
        {
            // Binds AssignedGroup0 to AssignedGroupN-1 in the same order as the placeholders. A
            // null group is sent as an empty string, so it matches only rows whose AssignedGroup
            // is empty.
            for (int i = 0; i < assignedGroups.Count; i++)
            {
                var p = new SqlParameter("AssignedGroup" + i, System.Data.SqlDbType.NVarChar);
                p.Value = assignedGroups[i] ?? string.Empty;
                command.Parameters.Add(p);
            }
        }
        #endregion Helper Methods

        #region Overriden Methods
        /// <summary>
        /// Returns every task, or only those due by dueDate, grouped per instance by ConvertTbl.
        /// When no rows match, the result is an empty list.
        /// </summary>
        public override IList<InstanceHumanTasks> GetAllTasks(DateTime? dueDate)
        {
            List<TblHumanTask> result = new List<TblHumanTask>();

            

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string sql = AppendDueDateInSql(SqlSelectForAll, dueDate);
                using (SqlCommand command = new SqlCommand(sql, conn))
                {
                    AppendDueDateInParameters(command, dueDate);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                result.Add(ReadHumanTask(reader));


                            }
                        }
                        
                    }
                }
            }
            
            return ConvertTbl(result);


        }

       

        /// <summary>
        /// Returns this instance's tasks as a flat list and skips ConvertTbl, since every row
        /// shares the one instance id.
        /// </summary>
        public override IList<HumanTask> GetAllTasksFor(Guid instanceId)
        {
            List<TblHumanTask> result = new List<TblHumanTask>();



            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand command = new SqlCommand(SqlSelectForInstance, conn))
                {
                    SqlParameter p;

                    p = new SqlParameter("InstanceId", System.Data.SqlDbType.UniqueIdentifier);
                    p.Value = instanceId;
                    command.Parameters.Add(p);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                result.Add(ReadHumanTask(reader));


                            }
                        }

                    }
                }
            }

            return (from p in result select p.HumanTask).ToList();


        }

       

        /// <summary>
        /// The query filters on taskId alone. When rows match, only the first row read is returned;
        /// when none match, null is returned.
        /// </summary>
        public override HumanTask GetTaskFor(Guid instanceId, Guid taskId)
        {
          

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (SqlCommand command = new SqlCommand(SqlSelectForTask, conn))
                {

                    SqlParameter p;

                    p = new SqlParameter("TaskId", System.Data.SqlDbType.UniqueIdentifier);
                    p.Value = taskId;
                    command.Parameters.Add(p);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            return ReadHumanTask(reader).HumanTask;


                        }
                    }
                }
            }
            return null;
        }


        public override IList<InstanceHumanTasks> GetGroupsTasks(IList<string> assignedGroups, DateTime? dueDate)
        {
            List<TblHumanTask> result = new List<TblHumanTask>();

            // SQL has no empty IN list; no groups match no tasks.
            if (assignedGroups.Count == 0)
                return ConvertTbl(result);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string assignedGroupsParameter = BuildGroupsParameterList(assignedGroups);

                // The IN list is filled in first, and the due-date clause then joins with ' and ',
                // because the group query already contains a where. For example, two groups plus a
                // due date give '... where AssignedGroup in (@AssignedGroup0,@AssignedGroup1) and
                // DueDate is not null and DueDate <= @DueDate'.
                var sql = string.Format(SqlSelectForGroup, assignedGroupsParameter);
                sql = AppendDueDateInSql(sql, dueDate);
                using (SqlCommand command = new SqlCommand(sql, conn))
                {
                    // Group and due-date parameters are matched to the placeholders by name, so
                    // the order in which they are added does not matter.
                    AppendGroupsInParameters(command, assignedGroups);
                    AppendDueDateInParameters(command, dueDate);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                result.Add(ReadHumanTask(reader));


                            }
                        }

                    }
                }
            }

            return ConvertTbl(result);
        }

        /// <summary>
        /// Returns tasks assigned directly to this user, optionally limited by due date, grouped
        /// per instance.
        /// </summary>
        public override IList<InstanceHumanTasks> GetUserTasks(string assignedUser, DateTime? dueDate)
        {
            List<TblHumanTask> result = new List<TblHumanTask>();



            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                string sql = AppendDueDateInSql(SqlSelectForUser, dueDate);



                using (SqlCommand command = new SqlCommand(sql, conn))
                {

                    SqlParameter p;

                    p = new SqlParameter("AssignedUser", System.Data.SqlDbType.NVarChar);
                    p.Value = assignedUser;
                    command.Parameters.Add(p);

                    AppendDueDateInParameters(command, dueDate);

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                result.Add(ReadHumanTask(reader));


                            }
                        }

                    }
                }
            }

            return ConvertTbl(result);
        }

        /// <summary>
        /// Counts use the same filter as GetAllTasks, so the result equals the total number of
        /// tasks across that list's groups.
        /// </summary>
        public override int GetAllTasksCount(DateTime? dueDate)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                string sql = AppendDueDateInSql(SqlCountForAll, dueDate);



                using (SqlCommand command = new SqlCommand(sql, conn))
                {
                    AppendDueDateInParameters(command, dueDate);

                    // count(*) comes back as a SQL int, so the boxed scalar is cast directly to
                    // int.
                    return (int)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Mirrors GetUserTasks with the same parameters and clause, returning the row count
        /// instead of the rows.
        /// </summary>
        public override int GetUserTasksCount(string assignedUser, DateTime? dueDate)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                string sql = AppendDueDateInSql(SqlCountForUser, dueDate);



                using (SqlCommand command = new SqlCommand(sql, conn))
                {

                    SqlParameter p;

                    p = new SqlParameter("AssignedUser", System.Data.SqlDbType.NVarChar);
                    p.Value = assignedUser;
                    command.Parameters.Add(p);

                    AppendDueDateInParameters(command, dueDate);

                    return (int)command.ExecuteScalar();


                }
            }
        }

        public override int GetGroupsTasksCount(IList<string> assignedGroups, DateTime? dueDate)
        {
            // SQL has no empty IN list; no groups match no tasks.
            if (assignedGroups.Count == 0)
                return 0;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                string assignedGroupsParameter = BuildGroupsParameterList(assignedGroups);

                var sql = string.Format(SqlCountForGroup, assignedGroupsParameter);
                sql = AppendDueDateInSql(sql, dueDate);
                using (SqlCommand command = new SqlCommand(sql, conn))
                {
                    AppendGroupsInParameters(command, assignedGroups);
                    AppendDueDateInParameters(command, dueDate);

                    // Same filter as GetGroupsTasks for the same groups and due date, so the count
                    // matches that list's total task count.
                    return (int)command.ExecuteScalar();
                }
            }
        }

        #endregion Overriden Methods

        #region Helper Methods

        /// <summary>
        /// Maps one row by column position: 0 is InstanceId, 2 is TaskId, and 3 through 11 run from
        /// ActivityId to ModifiedDate; no field reads column 1, SurrogateInstanceId. Columns 3 to 8
        /// use the plain getters, so a NULL in them throws. DueDate, ModifiedBy and ModifiedDate go
        /// through the DataReaderHelper readers and accept NULL.
        /// </summary>
        private TblHumanTask ReadHumanTask(SqlDataReader dr)
        {
            TblHumanTask retVal = new TblHumanTask() { HumanTask = new HumanTask() };
            HumanTask htsk = retVal.HumanTask;
            retVal.InstanceId = dr.GetGuid(0);
            htsk.Id = dr.GetGuid(2);
            htsk.ActivityId = dr.GetString(3);
            htsk.TaskName = dr.GetString(4);
            htsk.AssignedGroup = dr.GetString(5);
            htsk.AssignedUser = dr.GetString(6);
            htsk.ContentValue = dr.GetString(7);
            htsk.CreatedDate = dr.GetDateTime(8);
            htsk.DueDate = dr.GetNullableDateTime(9);
            htsk.ModifiedBy = dr.GetNullableString(10);
            htsk.ModifiedDate = dr.GetNullableDateTime(11);
            return retVal;
        }

        /// <summary>
        /// Groups tasks by instance id, keeping each instance's tasks in the order the rows were
        /// read. For example, rows (A,t1), (B,t2), (A,t3) give two entries: A with [t1, t3] and B
        /// with [t2]. An empty input gives an empty list.
        /// </summary>
        private IList<InstanceHumanTasks> ConvertTbl(IList<TblHumanTask> tblTasks)
        {
            Dictionary<Guid, IList<HumanTask>> dict = new Dictionary<Guid, IList<HumanTask>>();
            IList<HumanTask> htsks;
            foreach (TblHumanTask ltsk in tblTasks)
            {
                if (!dict.ContainsKey(ltsk.InstanceId))
                    dict.Add(ltsk.InstanceId, new List<HumanTask>());
                htsks = dict[ltsk.InstanceId];
                htsks.Add(ltsk.HumanTask);
            }
            IList<InstanceHumanTasks> retVal = new List<InstanceHumanTasks>();
            InstanceHumanTasks ih;
            foreach (var kvp in dict)
            {
                ih = new InstanceHumanTasks();
                ih.InstanceId = kvp.Key;
                ih.HumanTasks = kvp.Value;
                retVal.Add(ih);
            }
            return retVal;
        } 
        #endregion Helper Methods

        #region Helper Class

        /// <summary>
        /// Pairs a task with its row's instance id, since HumanTask has no instance field. It lives
        /// only between ReadHumanTask and ConvertTbl.
        /// </summary>
        private class TblHumanTask {
            private Guid _instanceId;
            private HumanTask _task;

            public Guid InstanceId
            {
                get { return _instanceId; }
                set { _instanceId = value; }
            }
            public HumanTask HumanTask
            {
                get { return _task; }
                set { _task = value; }
            }
        }
        #endregion

       
    }
}
