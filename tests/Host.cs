/*
 * Test helpers that run processes on WorkflowApplication and record what runs. Step appends its
 * name to a shared log. Wait leaves a named bookmark open, so a test decides when a waiting body
 * finishes. Host adds the given extensions and sets Completed to store the event arguments and
 * release a ManualResetEventSlim; its Wait blocks on that event, and Run starts a process and then
 * waits. Build links activities with transitions and puts them into a one-swimlane Process.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    /// <summary>
    /// A step of the test's own that records its name.
    /// </summary>
    public class Step : CodeActivity
    {
        private readonly string name;
        private readonly IList<string> log;

        public Step(string name, IList<string> log)
        {
            this.name = name;
            this.log = log;
        }

        protected override void Execute(CodeActivityContext context)
        {
            // Writes take the log's lock because a Delay resumes the workflow from a thread-pool
            // continuation, so a step can run off the test thread.
            lock (this.log)
            {
                this.log.Add(this.name);
            }
        }
    }

    /// <summary>
    /// The host's part: runs a process on WorkflowApplication and waits for its completion.
    /// </summary>
    public class Host
    {
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();

        public Host(Activity process, params object[] extensions)
        {
            this.Application = new WorkflowApplication(process);
            foreach (object extension in extensions)
            {
                this.Application.Extensions.Add(extension);
            }
            // Result is stored before done is set, so a caller released by Wait reads the finished
            // arguments. Until the instance completes Result stays null, which tests use to check
            // that the process is still waiting.
            this.Application.Completed = e =>
            {
                this.Result = e;
                this.done.Set();
            };
        }

        public WorkflowApplication Application { get; private set; }

        public WorkflowApplicationCompletedEventArgs Result { get; private set; }

        public WorkflowApplicationCompletedEventArgs Wait()
        {
            // A process that does not complete within ten seconds fails the test with this message
            // instead of hanging it.
            Assert.True(this.done.Wait(TimeSpan.FromSeconds(10)), "the workflow did not complete");
            return this.Result;
        }

        public static WorkflowApplicationCompletedEventArgs Run(Activity process, params object[] extensions)
        {
            var host = new Host(process, extensions);
            host.Application.Run();
            return host.Wait();
        }
    }
}

namespace BPM.NET.Activities.Tests
{
    /// <summary>
    /// A body of the test's own that waits until the host resumes the bookmark of its name.
    /// </summary>
    public class Wait : NativeActivity
    {
        private readonly string name;

        public Wait(string name)
        {
            this.name = name;
        }

        protected override bool CanInduceIdle
        {
            get { return true; }
        }

        protected override void Execute(NativeActivityContext context)
        {
            // The bookmark takes the constructor's name, which is what a test passes to
            // ResumeBookmark; the empty callback ignores the resumed value.
            context.CreateBookmark(this.name, (c, bookmark, value) => { });
        }
    }

    /// <summary>
    /// Builds processes from the library's classes.
    /// </summary>
    public static class Build
    {
        public static Process Process(params ActivityBase[] activities)
        {
            var lane = new Swimlane();
            foreach (ActivityBase activity in activities)
            {
                lane.Activities.Add(activity);
            }
            var process = new Process();
            process.Swimlanes.Add(lane);
            return process;
        }

        /// <summary>
        /// A null condition leaves the transition unconditional.
        /// </summary>
        public static Transition Link(ActivityBase source, ActivityBase target, Activity<bool> condition = null)
        {
            var transition = new Transition { Target = target, Condition = condition };
            source.Transitions.Add(transition);
            return transition;
        }

        public static State State(string name, IList<string> log)
        {
            // The name goes both into DisplayName and into the log entry that the body's Step
            // writes.
            return new State { DisplayName = name, Body = new Step(name, log) };
        }
    }
}
