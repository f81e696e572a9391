using System.Activities;
using System.Collections.Generic;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// An activity that wraps the <code>BusinessProcessRecord</code> used to track process execution.
	/// </summary>
	/// <remarks>
	/// <para>This activity is used to create a custom business processing tracking record from a business process definition.</para>
	/// <para>See <see cref="P:BPM.NET.Activities.TrackingPoint.TrackingData"/> to know how to instruct the activity to process the tracking data described in <see cref="T:System.Collections.Generic.Dictionary`2"/>.</para>
	/// </remarks>
	/// <see cref="T:BPM.NET.Activities.Tracking.BusinessProcessRecord"/>
	/// <see cref="P:BPM.NET.Activities.TrackingPoint.TrackingData"/>
	public class TrackingPoint : ActivityBase
	{
		/// <summary>
		/// Created on first read and never replaced, so callers add entries directly to the
		/// returned dictionary. Add throws on a duplicate key, while the indexer overwrites.
		/// </summary>
		Dictionary<string, InArgument> trackingData;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:TrackingPoint"/> class.
		/// </summary>
		public TrackingPoint()
		{
			DisplayName = GetSR("TrackingPoint");
		}

		/// <summary>
		/// Gets the dictionary to use to set the business process tracking data.
		/// </summary>
		/// <value>A dictionary to use to set the business process tracking data.</value>
		/// <remarks>
		/// <para>To set the business process tracking data, the dictionary elements may be <see cref="T:System.Activities.InArgument`1"/> instances that specify the values to track.</para>
		/// <para>The dictionary key should be set to the same value of Name property on the argument you want to track.</para>
		/// </remarks>
		public Dictionary<string, InArgument> TrackingData
		{
			get
			{
				if (trackingData == null)
				{
					trackingData = new Dictionary<string, InArgument>();
				}

				return trackingData;
			}
		}
	}
}
