/*
 * Runs a small process through Host with a recording tracking participant and checks which records
 * a BusinessProcessQuery lets through. Start emits an unrelated custom record, then an untyped and
 * a typed TrackingPoint read the process variable orderId. The recorder should therefore hold
 * exactly two business process records, in flow order, each tagged with the process name, the
 * point's display name and the workflow instance id.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Linq;
using BPM.NET.Activities.Tracking;
using Xunit;

namespace BPM.NET.Activities.Tests
{
    public class TrackingTests
    {
        /// <summary>
        /// Model for the typed tracking point; its OrderId is filled from the tracking data entry
        /// of the same name.
        /// </summary>
        public class Order
        {
            public int OrderId { get; set; }
        }

        /// <summary>
        /// Keeps every record the runtime delivers, in arrival order, so the test can index them;
        /// the profile set on it decides which records arrive.
        /// </summary>
        private class Recorder : TrackingParticipant
        {
            public readonly List<TrackingRecord> Records = new List<TrackingRecord>();

            protected override void Track(TrackingRecord record, TimeSpan timeout)
            {
                this.Records.Add(record);
            }
        }

        /// <summary>
        /// Emits a record that the BusinessProcessQuery is expected to filter out.
        /// </summary>
        private class EmitOtherRecord : NativeActivity
        {
            protected override void Execute(NativeActivityContext context)
            {
                context.Track(new CustomTrackingRecord("Other"));
            }
        }

        [Fact]
        public void BusinessProcessQueryReceivesTheRecordsOfBothTrackingPoints()
        {
            var orderId = new Variable<int>("orderId", 42);
            var start = new Start { Entry = new EmitOtherRecord() };
            var point = new TrackingPoint { DisplayName = "order point" };
            point.TrackingData["OrderId"] = new InArgument<int>(orderId);
            var typedPoint = new TrackingPoint<Order> { DisplayName = "typed point" };
            // The typed point reads the same variable through a lambda, and its Name must match
            // the Order property it fills.
            typedPoint.TrackingData.Add(new TrackingPointData { Name = "OrderId", Type = typeof(int), Expression = new LambdaValue<int>(c => orderId.Get(c)) });
            var end = new End();
            Build.Link(start, point);
            Build.Link(point, typedPoint);
            Build.Link(typedPoint, end);
            var process = Build.Process(start, point, typedPoint, end);
            process.DisplayName = "Orders";
            // orderId is added to the process variables so the expressions of both points can
            // resolve it.
            process.Variables.Add(orderId);
            var recorder = new Recorder { TrackingProfile = new TrackingProfile { Queries = { new BusinessProcessQuery() } } };
            var host = new Host(process, recorder);

            host.Application.Run();

            Assert.Equal(ActivityInstanceState.Closed, host.Wait().CompletionState);
            // Two records, not three: the "Other" custom record emitted at Start does not reach
            // the recorder.
            Assert.Equal(2, recorder.Records.Count);
            var record = Assert.IsType<BusinessProcessRecord>(recorder.Records[0]);
            Assert.Equal(host.Application.Id, record.InstanceId);
            Assert.Equal(42, record.Data["OrderId"]);
            Assert.Equal(host.Application.Id, record.Data[BusinessProcessRecord.TrackingPointWorkflowInstanceId]);
            Assert.Equal("Orders", record.Data[BusinessProcessRecord.TrackingPointProcessName]);
            Assert.Equal("order point", record.Data[BusinessProcessRecord.TrackingPointDisplayName]);
            // Only the type of the timestamp is checked, because its value depends on when the
            // point ran.
            Assert.IsType<DateTime>(record.Data[BusinessProcessRecord.TrackingPointTimestamp]);
            var typed = Assert.IsType<BusinessProcessRecord<Order>>(recorder.Records[1]);
            Assert.Equal(42, typed.TrackingPointModel.OrderId);
            Assert.Equal("Orders", typed.TrackingPointProcessName);
            Assert.Equal("typed point", typed.TrackingPointDisplayName);
            Assert.Equal(host.Application.Id, typed.TrackingPointWorkflowInstanceId);
        }
    }
}
