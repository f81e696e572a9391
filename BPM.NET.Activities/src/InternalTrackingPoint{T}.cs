/*
 * Runtime form of TrackingPoint<T>. While metadata is cached, each TrackingPointData with an
 * expression becomes a new In argument of the expression's result type. When the entry step
 * completes, those arguments are evaluated and each value is written into the same-named property
 * of a new T. The filled T is then tracked as a BusinessProcessRecord<T>.
 */
using System;
using System.Activities;
using System.Activities.Tracking;
using System.Activities.Validation;
using System.Globalization;
using System.Reflection;

namespace BPM.NET.Activities
{
	internal class InternalTrackingPoint<T> : InternalActivityBase
	{
		public InternalTrackingPoint(TrackingPoint<T> trackingPoint)
			: base(trackingPoint)
		{
		}

		public InternalTrackingPoint(ActivityBase trackingPoint)
			: base(trackingPoint as TrackingPoint<T>)
		{
			if (!(trackingPoint is TrackingPoint<T>))
			{
				throw new ArgumentException();
			}
		}

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			TrackingPoint<T> trackingPoint = ActivityBase as TrackingPoint<T>;

			foreach (TrackingPointData tpd in trackingPoint.TrackingData)
			{
				if (tpd.Expression == null)
				{
					continue;
				}

				// An entry whose result type differs from its declared Type gets a validation
				// error and no argument.
				if (tpd.TypeMismatch)
				{
					metadata.AddValidationError(new ValidationError(string.Format(
						CultureInfo.CurrentCulture,
						SR.TrackingPointTTypeMismatch,
						ActivityBase.DisplayName,
						tpd.Name)));

					continue;
				}

				// Value is rebuilt on every metadata pass. For result type R, Argument.Create
				// gives an InArgument<R>, and setting its Expression makes the runtime evaluate
				// the expression.
				tpd.Value = Argument.Create(tpd.Expression.ResultType, ArgumentDirection.In) as InArgument;
				tpd.Value.Expression = tpd.Expression;

				RuntimeArgument runtimeArgument = new RuntimeArgument(tpd.Name, tpd.Expression.ResultType, ArgumentDirection.In);

				metadata.Bind(tpd.Value, runtimeArgument);

				metadata.AddArgument(runtimeArgument);
			}

			base.CacheMetadata(metadata);
		}

		protected override void OnEntryComplete(NativeActivityContext context, ActivityInstance instance)
		{
			TrackingPoint<T> trackingPoint = ActivityBase as TrackingPoint<T>;

			var processRecord = new Tracking.BusinessProcessRecord<T>
			{
				TrackingPointDisplayName = ActivityBase.DisplayName,
				TrackingPointProcessName = ActivityBase.ProcessName,
				TrackingPointTimestamp = DateTime.Now,
				TrackingPointWorkflowInstanceId = context.WorkflowInstanceId,
				TrackingPointModel = Activator.CreateInstance<T>()
			};

			foreach (TrackingPointData tpd in trackingPoint.TrackingData)
			{
				if (tpd.Expression == null)
				{
					continue;
				}

				// Activator.CreateInstance<T> needs a public parameterless constructor. The model
				// keeps default values except for properties whose entry has an expression.
				PropertyInfo pi = processRecord.TrackingPointModel.GetType().GetProperty(tpd.Name);

				pi.SetValue(processRecord.TrackingPointModel, tpd.Value.Get(context), null);
			}

			context.Track(processRecord);

			base.OnEntryComplete(context, instance);
		}
	}
}
