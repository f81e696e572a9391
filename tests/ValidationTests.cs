/*
 * Builds malformed processes and checks that WorkflowApplication.Run refuses each with an
 * InvalidWorkflowException whose message carries the localized validation text for every fault.
 * Expected texts come from the library's own resource table, formatted with the offending activity
 * or transition names, so no wording is hard-coded here. Most tests put several faults into one
 * process and expect all of their messages in a single exception.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// Reads the SR resources from the assembly that defines Process, so these tests follow any
        /// change to the library's message texts.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("BPM.NET.Activities.SR", typeof(Process).Assembly);

        /// <summary>
        /// Looks up the named template for the current culture and fills its placeholders; for
        /// example, Message("StateMustHaveTransition", "no way out") inserts that display name into
        /// the template.
        /// </summary>
        private static string Message(string name, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, Resources.GetString(name, CultureInfo.CurrentCulture), args);
        }

        /// <summary>
        /// Run throws InvalidWorkflowException naming each message, and nothing runs.
        /// </summary>
        private static void AssertRejected(Process process, params string[] messages)
        {
            var log = new List<string>();
            // Replaces the entry of the first swimlane with a logging step, which requires
            // Build.Process to have created at least one swimlane; an empty log afterwards shows
            // that the step never executed.
            process.Swimlanes[0].Entry = new Step("ran", log);

            var exception = Assert.Throws<InvalidWorkflowException>(() => new WorkflowApplication(process).Run());

            // Only containment is checked, so the exception may also report faults beyond the ones
            // listed.
            foreach (string message in messages)
            {
                Assert.Contains(message, exception.Message);
            }
            Assert.Empty(log);
        }

        /// <summary>
        /// Condition that is always true; attaching it still makes a transition conditional, which
        /// is what the validation rules look at.
        /// </summary>
        private static LambdaValue<bool> True()
        {
            return new LambdaValue<bool>(c => true);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void ProcessNeedsExactlyOneStart(int starts)
        {
            var activities = new List<ActivityBase>();
            var end = new End();
            // With 0 the process holds only End; with 2, both starts link to the same End. Each
            // case breaks the single start rule.
            for (int i = 0; i < starts; i++)
            {
                var start = new Start();
                Build.Link(start, end);
                activities.Add(start);
            }
            activities.Add(end);

            AssertRejected(Build.Process(activities.ToArray()), Message("OneAndOnlyOneStartNode"));
        }

        [Fact]
        public void ActivitiesNeedExactlyOneUnconditionalTransitionOutsideASplit()
        {
            var start = new Start();
            var state = new State { DisplayName = "lonely" };
            var decision = new Decision { DisplayName = "no way out" };
            var twoWays = new Decision { DisplayName = "two ways" };
            var onlyIfs = new Decision { DisplayName = "only ifs" };
            var end = new End();
            // The split may have four unconditional outgoing links; each node hanging off it
            // breaks the transition rules in a different way.
            var split = new Split();
            Build.Link(start, split);
            Build.Link(split, state);
            Build.Link(split, decision);
            Build.Link(split, twoWays);
            Build.Link(split, onlyIfs);
            // Two unconditional links from one decision break the one-unconditional rule outside a
            // split, while onlyIfs gets a conditional link and no unconditional fallback.
            Build.Link(twoWays, end);
            Build.Link(twoWays, end);
            Build.Link(onlyIfs, end, True());

            AssertRejected(
                Build.Process(start, split, state, decision, twoWays, onlyIfs, end),
                Message("StateMustHaveTransitionOrTrigger", "lonely"),
                Message("StateMustHaveTransition", "no way out"),
                Message("OnlySplitCanHaveMoreThanOneUnconditionalTransition", "two ways"),
                Message("AtLeastOneUnconditionalTransition", "only ifs"));
        }

        [Fact]
        public void TransitionsNeedATargetInTheProcessOtherThanStartAndASourceOtherThanEnd()
        {
            var start = new Start { DisplayName = "start" };
            var split = new Split { DisplayName = "split" };
            var back = new State { DisplayName = "back" };
            var end = new End { DisplayName = "end" };
            var after = new State { DisplayName = "after" };
            var outside = new State { DisplayName = "outside" };
            var twice = new State { DisplayName = "twice" };
            var other = new State { DisplayName = "other" };
            Build.Link(start, split);
            // Link with a null target; its display name is set so that the message can name it
            // together with its source.
            var toNowhere = Build.Link(split, null);
            toNowhere.DisplayName = "to nowhere";
            Build.Link(split, back);
            Build.Link(split, end);
            Build.Link(split, twice);
            Build.Link(split, other);
            Build.Link(back, start).DisplayName = "to start";
            Build.Link(end, after).DisplayName = "from end";
            // outside is not passed to Build.Process, so this transition points at a state that no
            // parent owns.
            Build.Link(after, outside).DisplayName = "to outside";
            var shared = Build.Link(twice, end);
            shared.DisplayName = "shared";
            // The same Transition object in two states' lists must be reported, as must twice
            // being passed to Build.Process two times below.
            other.Transitions.Add(shared);

            AssertRejected(
                Build.Process(start, split, back, end, after, twice, twice, other),
                Message("TransitionTargetCannotBeNull", "to nowhere", "split"),
                Message("TransitionTargetCannotBeStart", "to start", "back"),
                Message("TransitionSourceCannotBeEnd", "from end", "end"),
                Message("StateNotBelongToAnyParent", "to outside", "outside"),
                Message("TransitionCannotBeAddedTwice", "shared"),
                Message("StateCannotBeAddedTwice", "twice"));
        }

        [Fact]
        public void TriggersNeedAnEventAndAnUnconditionalTransition()
        {
            var start = new Start();
            var split = new Split();
            var end = new End();
            var noEvent = new State { DisplayName = "no event" };
            var noTransition = new State { DisplayName = "no transition" };
            var conditional = new State { DisplayName = "conditional" };
            // Each state is built with exactly one defect: no event, no transition, or a
            // conditional transition. The expected messages name the state, not the trigger.
            noEvent.Triggers.Add(new Trigger { TriggerType = TriggerType.Timer, Transition = new Transition { Target = end } });
            noTransition.Triggers.Add(new Trigger { TriggerType = TriggerType.Timer, Event = new Delay() });
            conditional.Triggers.Add(new Trigger { TriggerType = TriggerType.Timer, Event = new Delay(), Transition = new Transition { Target = end, Condition = True() } });
            Build.Link(start, split);
            Build.Link(split, noEvent);
            Build.Link(split, noTransition);
            Build.Link(split, conditional);

            AssertRejected(
                Build.Process(start, split, noEvent, noTransition, conditional, end),
                Message("TriggerEventCannotBeNull", "no event"),
                Message("TriggerTransitionCannotBeNull", "no transition"),
                Message("TriggerTransitionConditionMustBeUnconditional", "conditional"));
        }

        [Fact]
        public void JoinNeedsASplitBeforeItAndSplitBranchesMeetAtTheJoin()
        {
            var start = new Start();
            var join = new Join { DisplayName = "lost join" };
            var split = new Split();
            var branch = new State();
            var splitJoin = new Join();
            var shared = new State();
            var end = new End();
            // join is reached from start directly, with no split before it.
            Build.Link(start, join);
            Build.Link(join, split);
            Build.Link(split, branch);
            Build.Link(split, shared);
            // branch reaches shared through splitJoin, while split also links straight to shared,
            // so the single link from shared to end serves both a split branch and the flow after
            // the join.
            Build.Link(branch, splitJoin);
            Build.Link(splitJoin, shared);
            Build.Link(shared, end);

            AssertRejected(
                Build.Process(start, join, split, branch, splitJoin, shared, end),
                Message("JoinMustHavePrecedingSplit", "lost join"),
                Message("EndActivityCannotBeUsedToCompleteBothSplitBranchAndNormalProcess"));
        }

        [Fact]
        public void TrackingPointAndTaskDataMustBeSetRight()
        {
            var start = new Start();
            var point = new TrackingPoint<TrackingTests.Order> { DisplayName = "point" };
            // No Type is set and the lambda yields a string, while Order.OrderId is an int.
            point.TrackingData.Add(new TrackingPointData { Name = "OrderId", Expression = new LambdaValue<string>(c => "42") });
            // Only a display name is set on this task, which fails both the data-in and the
            // data-out checks.
            var task = new Task<string, string> { DisplayName = "task" };
            var end = new End();
            Build.Link(start, point);
            Build.Link(point, task);
            Build.Link(task, end);

            AssertRejected(
                Build.Process(start, point, task, end),
                Message("TrackingPointTTypeMismatch", "point", "OrderId"),
                Message("TaskDataInCannotBeNull", "task"),
                Message("TaskDataOutCannotBeNull", "task"));
        }
    }
}
