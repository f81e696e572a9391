/*
 * Behaviour tests for the process activities. Each test builds a graph of Start, State, Decision,
 * Split, Join, End and triggers, runs it through Host, and checks the completion state and the
 * order of names in the shared log. Most tests complete on Run alone. The trigger tests use
 * TriggeredState, where a state's body waits on a bookmark while a timer trigger races it, and
 * they either wait for the timer or resume the body themselves. The log is fresh for each test
 * because xUnit builds a new instance for each test method.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    public class ProcessTests
    {
        private readonly List<string> log = new List<string>();

        [Fact]
        public void RunsSwimlaneAndStateStepsInOrderAndCompletes()
        {
            var end = new End();
            var state = new State { Entry = new Step("state entry", log), Body = new Step("body", log), Exit = new Step("state exit", log) };
            state.Transitions.Add(new Transition { Target = end });
            var start = new Start();
            start.Transitions.Add(new Transition { Target = state });
            var lane = new Swimlane { Entry = new Step("lane entry", log), Exit = new Step("lane exit", log) };
            lane.Activities.Add(start);
            lane.Activities.Add(state);
            lane.Activities.Add(end);
            var process = new Process();
            process.Swimlanes.Add(lane);

            // Start and End log nothing, so only the five steps appear.
            var result = Host.Run(process);

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            Assert.Equal(new[] { "lane entry", "state entry", "body", "state exit", "lane exit" }, log);
        }

        /// <summary>
        /// The author's own condition.
        /// </summary>
        private class IsNegative : CodeActivity<bool>
        {
            public Variable<int> Amount { get; set; }

            protected override bool Execute(CodeActivityContext context)
            {
                // The amount is read through the context, so it is the process variable's value in
                // the running instance.
                return this.Amount.Get(context) < 0;
            }
        }

        [Theory]
        [InlineData(150, "big")]
        [InlineData(-5, "negative")]
        [InlineData(50, "normal")]
        public void DecisionTakesTheTrueConditionOrElseTheUnconditionalTransition(int amount, string expected)
        {
            var variable = new Variable<int>("amount", amount);
            var start = new Start();
            var decision = new Decision();
            var big = Build.State("big", log);
            var negative = Build.State("negative", log);
            var normal = Build.State("normal", log);
            var end = new End();
            Build.Link(start, decision);
            // 150 passes only the > 100 check and -5 only IsNegative; 50 passes neither, so it
            // falls to the unconditional link to normal. In each case the log must hold just that
            // one state.
            Build.Link(decision, big, new LambdaValue<bool>(c => variable.Get(c) > 100));
            Build.Link(decision, negative, new IsNegative { Amount = variable });
            Build.Link(decision, normal);
            foreach (var state in new[] { big, negative, normal })
            {
                Build.Link(state, end);
            }
            var process = Build.Process(start, decision, big, negative, normal, end);
            // The variable is declared on the process, so both conditions read the same value.
            process.Variables.Add(variable);

            var result = Host.Run(process);

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            Assert.Equal(new[] { expected }, log);
        }

        /// <summary>
        /// Both branches reach the join, or one ends at an End inside its branch, which counts as
        /// that branch arriving.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JoinRunsOnceAfterEveryBranchOfTheSplit(bool rightBranchEnds)
        {
            var start = new Start();
            var split = new Split();
            var left = Build.State("left", log);
            var right = Build.State("right", log);
            var branchEnd = new End();
            var join = new Join { Entry = new Step("join", log) };
            var after = Build.State("after", log);
            var end = new End();
            Build.Link(start, split);
            Build.Link(split, left);
            Build.Link(split, right);
            Build.Link(left, join);
            // When true, branchEnd is the right branch's only way out, yet the join must still run
            // exactly once.
            Build.Link(right, rightBranchEnds ? (ActivityBase)branchEnd : join);
            Build.Link(join, after);
            Build.Link(after, end);

            var result = Host.Run(Build.Process(start, split, left, right, branchEnd, join, after, end));

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            // The two branches have no fixed order, so the first two entries are sorted before
            // comparing; everything after them must be join, then after.
            Assert.Equal(new[] { "left", "right" }, log.Take(2).OrderBy(s => s));
            Assert.Equal(new[] { "join", "after" }, log.Skip(2));
        }

        /// <summary>
        /// The second condition holds and is evaluated first; the first fails last.
        /// </summary>
        [Fact]
        public void SplitTakesOnlyTheBranchesWhoseConditionHeld()
        {
            var start = new Start();
            var split = new Split();
            var left = Build.State("left", log);
            var right = Build.State("right", log);
            var fallback = Build.State("fallback", log);
            var join = new Join { Entry = new Step("join", log) };
            var end = new End();
            Build.Link(start, split);
            Build.Link(split, left, new LambdaValue<bool>(c => false));
            Build.Link(split, right, new LambdaValue<bool>(c => true));
            Build.Link(split, fallback);
            foreach (var state in new[] { left, right, fallback })
            {
                Build.Link(state, join);
            }
            Build.Link(join, end);

            var result = Host.Run(Build.Process(start, split, left, right, fallback, join, end));

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            // Only right and join are logged: neither left's false branch nor the unconditional
            // fallback runs, and the join does not wait for them.
            Assert.Equal(new[] { "right", "join" }, log);
        }

        [Fact]
        public void BranchStraightToTheJoinStillLetsTheOtherBranchesRun()
        {
            var start = new Start();
            var split = new Split();
            var branch = Build.State("branch", log);
            var join = new Join { Entry = new Step("join", log) };
            var end = new End();
            Build.Link(start, split);
            // This branch goes straight from the split to the join with no state to log; the join
            // must still run only once, after branch.
            Build.Link(split, join);
            Build.Link(split, branch);
            Build.Link(branch, join);
            Build.Link(join, end);

            var result = Host.Run(Build.Process(start, split, branch, join, end));

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            Assert.Equal(new[] { "branch", "join" }, log);
        }

        [Fact]
        public void EachSwimlaneEntersWhenItFirstGetsWorkAndExitsWhenTheProcessEnds()
        {
            var start = new Start();
            var state = Build.State("state", log);
            var end = new End();
            Build.Link(start, state);
            Build.Link(state, end);
            // start and end sit in the first lane and the state in the second, so the second lane
            // enters only when the state gets work.
            var first = new Swimlane { Entry = new Step("first entry", log), Exit = new Step("first exit", log) };
            first.Activities.Add(start);
            first.Activities.Add(end);
            var second = new Swimlane { Entry = new Step("second entry", log), Exit = new Step("second exit", log) };
            second.Activities.Add(state);
            var process = new Process();
            process.Swimlanes.Add(first);
            process.Swimlanes.Add(second);

            var result = Host.Run(process);

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            Assert.Equal(new[] { "first entry", "second entry", "state" }, log.Take(3));
            // Both exits come after the state, in no fixed order, hence the sort.
            Assert.Equal(new[] { "first exit", "second exit" }, log.Skip(3).OrderBy(s => s));
        }

        /// <summary>
        /// A null condition gives waiting an unconditional link to ordinary. The body's Wait holds
        /// a bookmark named body that only the test resumes, and the Delay trigger leads to
        /// triggered.
        /// </summary>
        private Process TriggeredState(TimeSpan delay, Activity<bool> condition = null)
        {
            var start = new Start();
            var waiting = new State { Body = new Wait("body"), Exit = new Step("waiting exit", log) };
            var triggered = Build.State("triggered", log);
            var ordinary = Build.State("ordinary", log);
            var end = new End();
            Build.Link(start, waiting);
            Build.Link(waiting, ordinary, condition);
            waiting.Triggers.Add(new Trigger
            {
                TriggerType = TriggerType.Timer,
                Event = new Delay { Duration = delay },
                Transition = new Transition { Target = triggered }
            });
            Build.Link(triggered, end);
            Build.Link(ordinary, end);
            return Build.Process(start, waiting, triggered, ordinary, end);
        }

        [Fact]
        public void TriggerThatFinishesFirstTakesItsTransitionAndCancelsTheBody()
        {
            // With 50 ms and no resume, the timer's thread-pool continuation finishes the process,
            // so the test must block in Wait.
            var host = new Host(this.TriggeredState(TimeSpan.FromMilliseconds(50)));

            host.Application.Run();
            var result = host.Wait();

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            // The waiting state's Exit runs before the trigger's target, and ordinary never runs.
            Assert.Equal(new[] { "waiting exit", "triggered" }, log);
        }

        [Fact]
        public void BodyThatFinishesFirstCancelsTheTriggersAndTakesTheTransition()
        {
            // The ten-minute delay cannot fire during the test.
            var host = new Host(this.TriggeredState(TimeSpan.FromMinutes(10)));

            host.Application.Run();
            // ResumeBookmark runs the instance to completion on this thread inside the executor
            // lock, so Result is already set without calling Wait.
            host.Application.ResumeBookmark("body", null);

            Assert.Equal(ActivityInstanceState.Closed, host.Result.CompletionState);
            Assert.Equal(new[] { "waiting exit", "ordinary" }, log);
        }

        /// <summary>
        /// A state with triggers may have only conditional transitions; when none holds it exits
        /// and the process waits.
        /// </summary>
        [Fact]
        public void BodyThatFinishesFirstWithNoConditionHoldingExitsTheState()
        {
            var host = new Host(this.TriggeredState(TimeSpan.FromMinutes(10), new LambdaValue<bool>(c => false)));

            host.Application.Run();
            host.Application.ResumeBookmark("body", null);

            // A null Result means Completed never fired: no transition was taken and the trigger's
            // delay is still far off.
            Assert.Null(host.Result);
            Assert.Equal(new[] { "waiting exit" }, log);
        }
    }
}
