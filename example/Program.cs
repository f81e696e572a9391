using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Tracking;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using BPM.NET.Activities.Persistance;
using BPM.NET.Activities.Persistance.Repository;
using BPM.NET.Activities.Tracking;

namespace BPM.NET.Activities.Example
{
    public class OrderRequest
    {
        public int OrderId { get; set; }
        public decimal Amount { get; set; }
    }

    public class OrderDecision
    {
        public bool Approved { get; set; }
    }

    public class OrderTracking
    {
        public int OrderId { get; set; }
        public bool Approved { get; set; }
    }

    /// <summary>
    /// Writes a line to the console.
    /// </summary>
    public class Print : CodeActivity
    {
        /// <summary>
        /// Called on every execution with the context, so variable values are read at run time, not
        /// when the process is built.
        /// </summary>
        private readonly Func<ActivityContext, string> text;

        public Print(Func<ActivityContext, string> text)
        {
            this.text = text;
        }

        protected override void Execute(CodeActivityContext context)
        {
            Console.WriteLine(this.text(context));
        }
    }

    /// <summary>
    /// Prints each tracking record it receives.
    /// </summary>
    public class ConsoleTracking : TrackingParticipant
    {
        protected override void Track(TrackingRecord record, TimeSpan timeout)
        {
            // Any other record type, or a record for another model type, is ignored.
            var typed = record as BusinessProcessRecord<OrderTracking>;
            if (typed != null)
            {
                Console.WriteLine("Tracking record: {0} in {1}, order {2}, approved {3}", typed.TrackingPointDisplayName,
                    typed.TrackingPointProcessName, typed.TrackingPointModel.OrderId, typed.TrackingPointModel.Approved);
            }
        }
    }

    public static class Program
    {
        private static Process BuildProcess()
        {
            // The default input the whole run works on: order 42 for 1250.
            var request = new Variable<OrderRequest>("request", new OrderRequest { OrderId = 42, Amount = 1250m });
            var decision = new Variable<OrderDecision>("decision");

            var start = new Start();
            var prepare = new State { DisplayName = "Prepare order", Body = new Print(c => "Preparing order " + request.Get(c).OrderId) };
            var approve = new Task<OrderRequest, OrderDecision>
            {
                DisplayName = "Approve order",
                AssignedUser = "manager",
                AssignedGroup = "managers",
                DueDate = new InArgument<DateTime?>(c => DateTime.Today.AddDays(2)),
                TaskDataIn = request,
                TaskDataOut = decision
            };
            var route = new Decision { DisplayName = "Approved?" };
            var track = new TrackingPoint<OrderTracking> { DisplayName = "Order approved", Entry = new Print(c => "Route: approved") };
            // These names match OrderTracking's properties, which ConsoleTracking reads from
            // TrackingPointModel; renaming one side alone breaks that.
            track.TrackingData.Add(new TrackingPointData { Name = "OrderId", Expression = new LambdaValue<int>(c => request.Get(c).OrderId) });
            // decision has no default value, so this needs approve to have filled it first. Only
            // the route after approve leads here.
            track.TrackingData.Add(new TrackingPointData { Name = "Approved", Expression = new LambdaValue<bool>(c => decision.Get(c).Approved) });
            var rejected = new State { DisplayName = "Order rejected", Body = new Print(c => "Route: rejected") };
            var end = new End();

            start.Transitions.Add(new Transition { Target = prepare });
            prepare.Transitions.Add(new Transition { Target = approve });
            approve.Transitions.Add(new Transition { Target = route });
            // Only this transition has a condition; the one to rejected has none.
            route.Transitions.Add(new Transition { Target = track, Condition = new LambdaValue<bool>(c => decision.Get(c).Approved) });
            route.Transitions.Add(new Transition { Target = rejected });
            track.Transitions.Add(new Transition { Target = end });
            rejected.Transitions.Add(new Transition { Target = end });

            var clerk = new Swimlane { DisplayName = "Clerk" };
            foreach (ActivityBase activity in new ActivityBase[] { start, prepare, route, track, rejected, end })
            {
                clerk.Activities.Add(activity);
            }
            var manager = new Swimlane { DisplayName = "Manager" };
            // approve is the only activity in the Manager lane; every other activity is in Clerk.
            manager.Activities.Add(approve);

            var process = new Process { DisplayName = "Order approval" };
            process.Variables.Add(request);
            process.Variables.Add(decision);
            process.Swimlanes.Add(clerk);
            process.Swimlanes.Add(manager);
            return process;
        }

        public static void Main()
        {
            var tasks = new BusinessProcessExtension();
            // ConsoleTracking prints only BusinessProcessRecord<OrderTracking>, so records of any
            // other type or model pass silently.
            var tracking = new ConsoleTracking { TrackingProfile = new TrackingProfile { Queries = { new BusinessProcessQuery() } } };
            var application = new WorkflowApplication(BuildProcess());
            application.Extensions.Add(tasks);
            application.Extensions.Add(tracking);
            // Set before Run so that completion cannot happen before a handler is attached.
            application.Completed = e => Console.WriteLine("Completed: " + e.CompletionState);

            // Single throws unless exactly one task is waiting, so this expects the run to stop at
            // approve as the only open task.
            application.Run();

            HumanTask task = tasks.Tasks.Single();
            Console.WriteLine("Waiting task: {0} for {1} ({2}), due {3:d}", task.TaskName, task.AssignedUser, task.AssignedGroup, task.DueDate);
            // Must use OrderRequest, the TaskDataIn type, to read ContentValue back.
            Console.WriteLine("Task input: order {0}", PersistanceHelper.Deserialize<OrderRequest>(task.ContentValue).OrderId);

            // The row is written before the repository is queried, so GetUserTasks can find it.
            Store(application.Id, task);
            foreach (InstanceHumanTasks instance in new OptimizedSqlTaskRepository().GetUserTasks("manager", null))
            {
                Console.WriteLine("Tasks of manager in instance {0}: {1}", instance.InstanceId, string.Join(", ", instance.HumanTasks.Select(t => t.TaskName)));
            }

            // The bookmark is named by the task Id string. Content must be the XML of
            // OrderDecision, the TaskDataOut type, or reading it back into decision fails.
            application.ResumeBookmark(task.Id.ToString(), new TaskOutcome
            {
                Action = TaskAction.Submit,
                Content = PersistanceHelper.Serialize<OrderDecision>(new OrderDecision { Approved = true }),
                User = "manager"
            });
        }

        /// <summary>
        /// Stores the waiting task in the task table.
        /// </summary>
        private static void Store(Guid instanceId, HumanTask task)
        {
            // Reads the same section as SqlTaskRepository, so the insert and the later query use
            // one database. A missing section throws here.
            var section = (BusinessProcessConfigurationSection)ConfigurationManager.GetSection(SqlTaskRepository.SectionName);
            using (var connection = new SqlConnection(section.InstanceStoreConnectionString))
            using (var command = new SqlCommand("INSERT INTO [System.Activities.DurableInstancing].[BPMTaskTable]"
                + " ([InstanceId],[TaskId],[ActivityId],[TaskName],[AssignedGroup],[AssignedUser],[Content],[CreatedDate],[DueDate])"
                + " VALUES (@InstanceId,@TaskId,@ActivityId,@TaskName,@AssignedGroup,@AssignedUser,@Content,@CreatedDate,@DueDate)", connection))
            {
                command.Parameters.AddWithValue("InstanceId", instanceId);
                command.Parameters.AddWithValue("TaskId", task.Id);
                command.Parameters.AddWithValue("ActivityId", task.ActivityId);
                command.Parameters.AddWithValue("TaskName", task.TaskName);
                command.Parameters.AddWithValue("AssignedGroup", task.AssignedGroup);
                command.Parameters.AddWithValue("AssignedUser", task.AssignedUser);
                command.Parameters.AddWithValue("Content", task.ContentValue);
                command.Parameters.AddWithValue("CreatedDate", task.CreatedDate);
                // A parameter whose value is null is not sent by SqlClient, and the command then
                // fails; DBNull.Value is sent as SQL NULL.
                command.Parameters.AddWithValue("DueDate", (object)task.DueDate ?? DBNull.Value);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
