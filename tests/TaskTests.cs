/*
 * Tests the human-task activity Task<LeaveRequest, LeaveApproval> through a leave-approval process
 * run on Host with a BusinessProcessExtension. Starting the process makes the extension hold one
 * HumanTask built from the task's arguments while the instance waits. The tests then resume the
 * bookmark named by the task's id with a TaskOutcome. A Submit outcome carries the serialized
 * LeaveApproval, which becomes the output variable and steers the Decision; other actions change
 * the waiting task and leave the process waiting. Further tests race a timer trigger against the
 * task and carry a waiting task across Unload and Load through an InstanceStore.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Runtime.DurableInstancing;
using BPM.NET.Activities.Persistance;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    public class TaskTests
    {
        public class LeaveRequest
        {
            public string Employee { get; set; }
            public int Days { get; set; }
        }

        public class LeaveApproval
        {
            public bool Approved { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>
        /// A step of the test's own that records a value read from the process.
        /// </summary>
        private class Note : CodeActivity
        {
            /// <summary>
            /// The delegate runs inside Execute, so it reads variables of the running instance
            /// through the context.
            /// </summary>
            private readonly Func<ActivityContext, string> value;
            private readonly IList<string> log;

            public Note(Func<ActivityContext, string> value, IList<string> log)
            {
                this.value = value;
                this.log = log;
            }

            protected override void Execute(CodeActivityContext context)
            {
                // Locked like Step's writes, since activities may run on a timer's thread.
                lock (this.log)
                {
                    this.log.Add(this.value(context));
                }
            }
        }

        /// <summary>
        /// Start → Task → Decision → "approved" or "rejected" → End, in one swimlane; the task's
        /// output decides the route, and the approved state notes the output's comment.
        /// </summary>
        private class LeaveProcess
        {
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// This default request is what the task's Content serializes and what TaskName
            /// expressions read.
            /// </summary>
            public readonly Variable<LeaveRequest> Input = new Variable<LeaveRequest>("input", new LeaveRequest { Employee = "Ann", Days = 3 });
            public readonly Variable<LeaveApproval> Output = new Variable<LeaveApproval>("output");
            public readonly Task<LeaveRequest, LeaveApproval> Task;
            public readonly Process Process = new Process();
            public readonly End End = new End();
            public readonly Swimlane Lane = new Swimlane();

            public LeaveProcess()
            {
                this.Task = new Task<LeaveRequest, LeaveApproval> { TaskDataIn = this.Input, TaskDataOut = this.Output };
                var approved = new State { DisplayName = "approved", Body = new Note(ctx => "approved: " + this.Output.Get(ctx).Comment, this.Log) };
                approved.Transitions.Add(new Transition { Target = this.End });
                var rejected = new State { DisplayName = "rejected", Body = new Step("rejected", this.Log) };
                rejected.Transitions.Add(new Transition { Target = this.End });
                var decision = new Decision();
                // The null check sends an unset output to rejected, and Approved false likewise
                // falls through to the unconditional rejected link.
                decision.Transitions.Add(new Transition { Target = approved, Condition = new LambdaValue<bool>(ctx => this.Output.Get(ctx) != null && this.Output.Get(ctx).Approved) });
                decision.Transitions.Add(new Transition { Target = rejected });
                this.Task.Transitions.Add(new Transition { Target = decision });
                var start = new Start();
                start.Transitions.Add(new Transition { Target = this.Task });
                foreach (ActivityBase activity in new ActivityBase[] { start, this.Task, decision, approved, rejected, this.End })
                {
                    this.Lane.Activities.Add(activity);
                }
                this.Process.Swimlanes.Add(this.Lane);
                this.Process.Variables.Add(this.Input);
                this.Process.Variables.Add(this.Output);
            }

            /// <summary>
            /// Run returns once the instance goes idle at the task, so the returned Host is still
            /// waiting.
            /// </summary>
            public Host Start(BusinessProcessExtension extension)
            {
                var host = new Host(this.Process, extension);
                host.Application.Run();
                return host;
            }
        }

        private static TaskOutcome Submit(bool approved, string comment)
        {
            var output = new LeaveApproval { Approved = approved, Comment = comment };
            // Content is the serialized approval, not the object itself; after Submit the
            // process's output carries its Comment.
            return new TaskOutcome { Action = TaskAction.Submit, Content = PersistanceHelper.Serialize<LeaveApproval>(output) };
        }

        [Theory]
        [InlineData("2030-06-15T10:30:00", "2030-06-15T10:30:00")]
        [InlineData("1600-05-05T00:00:00", "1753-01-01T00:00:00")]
        [InlineData("9999-12-31T23:59:59", "9999-12-31T00:00:00")]
        [InlineData(null, null)]
        public void RecordsTheEvaluatedHumanTaskAndWaits(string due, string expectedDue)
        {
            // Expected due dates: a normal value is kept, one before SqlDateTime.MinValue comes
            // back as that minimum, a time on DateTime's last day comes back at midnight, and null
            // stays null.
            DateTime? dueDate = due == null ? (DateTime?)null : DateTime.Parse(due);
            var flow = new LeaveProcess();
            // The user comes from a process variable and the name from an expression over the
            // input, so the recorded task must hold evaluated values.
            var user = new Variable<string>("user", "bob");
            flow.Process.Variables.Add(user);
            flow.Task.TaskName = new InArgument<string>(ctx => "Leave for " + flow.Input.Get(ctx).Employee);
            flow.Task.AssignedUser = user;
            flow.Task.AssignedGroup = "managers";
            flow.Task.DueDate = new InArgument<DateTime?>(ctx => dueDate);
            var extension = new BusinessProcessExtension();
            DateTime before = DateTime.Now;

            var host = flow.Start(extension);

            HumanTask task = Assert.Single(extension.Tasks);
            // A null Result means the instance is idle at the task, not completed.
            Assert.Null(host.Result);
            Assert.Equal("Leave for Ann", task.TaskName);
            Assert.Equal("bob", task.AssignedUser);
            Assert.Equal("managers", task.AssignedGroup);
            Assert.Equal(expectedDue == null ? (DateTime?)null : DateTime.Parse(expectedDue), task.DueDate);
            Assert.InRange(task.CreatedDate, before, DateTime.Now);
            Assert.False(string.IsNullOrEmpty(task.ActivityId));
            Assert.Equal(flow.Task.Id, task.ActivityId);
            // Content holds the serialized input, which deserializes back to the default request.
            LeaveRequest input = PersistanceHelper.Deserialize<LeaveRequest>(task.Content.Value);
            Assert.Equal("Ann", input.Employee);
            Assert.Equal(3, input.Days);
        }

        [Fact]
        public void UnsetNameUserAndGroupFallBackToDisplayNameAndEmpty()
        {
            var flow = new LeaveProcess();
            flow.Task.DisplayName = "Approve leave";
            var extension = new BusinessProcessExtension();

            flow.Start(extension);

            HumanTask task = Assert.Single(extension.Tasks);
            // With TaskName unset, the DisplayName becomes the task's name.
            Assert.Equal("Approve leave", task.TaskName);
            Assert.Equal(string.Empty, task.AssignedUser);
            Assert.Equal(string.Empty, task.AssignedGroup);
            Assert.Null(task.DueDate);
        }

        [Fact]
        public void SubmitSetsTheOutputRemovesTheTaskAndTheDecisionRoutesOnIt()
        {
            var flow = new LeaveProcess();
            var extension = new BusinessProcessExtension();
            var host = flow.Start(extension);
            HumanTask task = Assert.Single(extension.Tasks);

            // The bookmark is named by the task id's string form; approving with comment enjoy
            // routes the Decision to approved, which notes the output's comment.
            host.Application.ResumeBookmark(task.Id.ToString(), Submit(true, "enjoy"));

            Assert.Equal(ActivityInstanceState.Closed, host.Wait().CompletionState);
            Assert.Empty(extension.Tasks);
            Assert.Equal(new[] { "approved: enjoy" }, flow.Log);
        }

        [Fact]
        public void ChangeOutcomesUpdateTheWaitingTaskAndALaterSubmitCompletes()
        {
            var flow = new LeaveProcess();
            flow.Task.AssignedUser = "bob";
            flow.Task.AssignedGroup = "managers";
            var extension = new BusinessProcessExtension();
            var host = flow.Start(extension);
            HumanTask task = Assert.Single(extension.Tasks);
            // Each change first clears ModifiedBy and ModifiedDate, so the checks prove that the
            // resume set them again; the same HumanTask object must remain the only task, and the
            // process must keep waiting.
            Action<TaskAction, object, string> change = (action, content, user) =>
            {
                task.ModifiedBy = null;
                task.ModifiedDate = null;
                DateTime before = DateTime.Now;
                host.Application.ResumeBookmark(task.Id.ToString(), new TaskOutcome { Action = action, Content = content, User = user });
                Assert.Equal(user, task.ModifiedBy);
                Assert.InRange(task.ModifiedDate.GetValueOrDefault(), before, DateTime.Now);
                Assert.Same(task, Assert.Single(extension.Tasks));
                Assert.Null(host.Result);
            };

            // The outcome's Content depends on the action: a user name, a group name, then a
            // DateTime for the new due date.
            change(TaskAction.AssignToUser, "carl", "u1");
            Assert.Equal("carl", task.AssignedUser);
            change(TaskAction.AssignToGroup, "auditors", "u2");
            Assert.Equal("auditors", task.AssignedGroup);
            change(TaskAction.ChangeDueDate, new DateTime(2031, 1, 2), "u3");
            Assert.Equal(new DateTime(2031, 1, 2), task.DueDate);
            // Submit with Approved false fails the Decision's condition, so the unconditional link
            // sends the process to rejected.
            host.Application.ResumeBookmark(task.Id.ToString(), Submit(false, "no"));

            Assert.Equal(ActivityInstanceState.Closed, host.Wait().CompletionState);
            Assert.Empty(extension.Tasks);
            Assert.Equal(new[] { "rejected" }, flow.Log);
        }

        [Fact]
        public void TimerTriggerThatEndsFirstRemovesTheTaskAndTakesItsTransition()
        {
            var flow = new LeaveProcess();
            var timedOut = new State { DisplayName = "timed out", Body = new Step("timed out", flow.Log) };
            timedOut.Transitions.Add(new Transition { Target = flow.End });
            flow.Lane.Activities.Add(timedOut);
            flow.Task.Triggers.Add(new Trigger
            {
                TriggerType = TriggerType.Timer,
                Event = new Delay { Duration = TimeSpan.FromMilliseconds(50) },
                Transition = new Transition { Target = timedOut },
            });
            var extension = new BusinessProcessExtension();

            // No bookmark is resumed; the 50 ms Delay resumes the instance from a thread-pool
            // thread, so the test waits for completion.
            var host = flow.Start(extension);

            Assert.Equal(ActivityInstanceState.Closed, host.Wait().CompletionState);
            // When the timer wins, the task must also be dropped from the extension.
            Assert.Empty(extension.Tasks);
            Assert.Equal(new[] { "timed out" }, flow.Log);
        }

        [Fact]
        public void WaitingTaskSurvivesUnloadAndLoadAndASubmitThenCompletes()
        {
            var flow = new LeaveProcess();
            flow.Task.TaskName = "Approve leave";
            flow.Task.AssignedUser = "bob";
            var store = new InstanceStore();
            var firstExtension = new BusinessProcessExtension();
            var first = flow.Start(firstExtension);
            HumanTask waiting = Assert.Single(firstExtension.Tasks);
            // The store is set just before Unload, which writes the executor and the collected
            // values into it.
            first.Application.InstanceStore = store;
            first.Application.Unload();

            var secondExtension = new BusinessProcessExtension();
            // A new Host on the same Process with a fresh, empty extension; the restored task can
            // only reach it through Load.
            var second = new Host(flow.Process, secondExtension);
            second.Application.InstanceStore = store;
            // Load takes over the first instance's Id, and the bookmark named by the task id is
            // still there for the resume below.
            second.Application.Load(first.Application.Id);

            HumanTask restored = Assert.Single(secondExtension.Tasks);
            Assert.Equal(waiting.Id, restored.Id);
            Assert.Equal("Approve leave", restored.TaskName);
            Assert.Equal("bob", restored.AssignedUser);
            Assert.Equal(waiting.ActivityId, restored.ActivityId);
            Assert.Equal(waiting.Content.Value, restored.Content.Value);
            second.Application.ResumeBookmark(restored.Id.ToString(), Submit(true, "later"));
            Assert.Equal(ActivityInstanceState.Closed, second.Wait().CompletionState);
            Assert.Empty(secondExtension.Tasks);
            Assert.Equal(new[] { "approved: later" }, flow.Log);
        }
    }
}
