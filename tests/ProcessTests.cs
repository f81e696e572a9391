using System.Activities;
using System.Collections.Generic;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void RunsSwimlaneAndStateStepsInOrderAndCompletes()
        {
            var log = new List<string>();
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

            var result = Host.Run(process);

            Assert.Equal(ActivityInstanceState.Closed, result.CompletionState);
            Assert.Equal(new[] { "lane entry", "state entry", "body", "state exit", "lane exit" }, log);
        }
    }
}
