using System;
using System.Activities.Tracking;
using System.Runtime.Serialization;

namespace BPM.NET.Activities.Tracking
{
	/// <summary>
	/// Represents a custom tracking record that is used to communicate business process information.
	/// </summary>
	/// <remarks>
	/// <para>This tracking record has the following elements:
	/// <list type="bullet">
	/// <item>A record level string instance containing the display name of the process, named by <see cref="F:BPM.NET.Activities.Tracking.BusinessProcessRecord.TrackingPointDisplayName"/>. </item>
	/// <item>A record level Guid instance containing the workflow instance id, named by <see cref="F:BPM.NET.Activities.Tracking.BusinessProcessRecord.TrackingPointWorkflowInstanceId"/>.</item> 
	/// <item>A record level DateTime instance containing the current date and time, named by <see cref="F:BPM.NET.Activities.Tracking.BusinessProcessRecord.TrackingPointTimestamp"/>.</item> 
	/// <item>A record level string instance containing the name of the process, named by <see cref="F:BPM.NET.Activities.Tracking.BusinessProcessRecord.TrackingPointProcessName"/>.</item> 
	/// <item>A TModel instance containing the extension record generic data.</item>
	/// </list>
	/// </para>
	/// <para>You can declare your own tracking record deriving  <see cref="T:System.Activities.Tracking.CustomTrackingRecord"/>, or simply use this class to create your own tracking record using a specialization of the <see cref="P:BPM.NET.Activities.Tracking.BusinessProcessRecord.Name"/> property.</para>
	/// <para>When specializing <see cref="P:BPM.NET.Activities.Tracking.BusinessProcessRecord.Name"/> property, you must add the tracking level <see href="http://msdn.microsoft.com/library/Ms751438.aspx">IdentityDescriptor</see> property, containing a string to identify your own descendant of <see cref="P:BPM.NET.Activities.Tracking.BusinessProcessRecord.Name"/>. Referring to following code:</para>
	/// <code>
	///	// POCO class 
	///	[DataContract]
	///	public class Process1Tracking
	///	{
	///		[DataMember]
	///		public int ProcessIdentifier
	///		{
	///			get;
	///			set;
	///		}
	///	}
	///	var trackingRecord = new BPM.NET.Activities.Tracking.BusinessProcessRecord&lt;Process1Tracking&gt;
	///		{
	///			TrackingPointDisplayName = "Process1",
	///			TrackingPointProcessName = "Process1.Definition",
	///			TrackingPointTimestamp = System.DateTime.Now,
	///			TrackingPointWorkflowInstanceId = new Guid("7154935E-A3FD-4b4b-8F17-39C9234CFAF4"),
	///			TrackingPointModel = new Process1Tracking {ProcessIdentifier = 12}
	///		};
	/// </code>
	/// </remarks>
	[DataContract]
	public sealed class BusinessProcessRecord : CustomTrackingRecord
	{
		/// <summary>
		/// The <see cref="P:BusinessProcessRecord.Name"/> property of the <see cref="T:System.String"/> object that stores the display name of the business process.
		/// </summary>
		public const string TrackingPointDisplayName = "TrackingPointDisplayName";
		/// <summary>
		/// The <see cref="P:BusinessProcessRecord.Name"/> property of the <see cref="T:System.Guid"/> object that stores the identifier of the workflow instance.
		/// </summary>
		public const string TrackingPointWorkflowInstanceId = "TrackingPointWorkflowInstanceId";
		/// <summary>
		/// The <see cref="P:BusinessProcessRecord.Name"/> property of the <see cref="T:System.DateTime"/> object that stores the date and time of creation of this instance.
		/// </summary>
		public const string TrackingPointTimestamp = "TrackingPointTimestamp";
		/// <summary>
		/// The <see cref="P:BusinessProcessRecord.Name"/> property of the <see cref="T:System.String"/> object that stores the name of the business process.
		/// </summary>
		public const string TrackingPointProcessName = "TrackingPointProcessName";

		/// <summary>
		/// Initializes a new instance of the <see cref="BPM.NET.Activities.Tracking.BusinessProcessRecord"/> class.
		/// </summary>
		public BusinessProcessRecord()
			: base(BusinessProcessQuery.DefaultRecordName)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BPM.NET.Activities.Tracking.BusinessProcessRecord"/> class to be used as a the baseline for copy operation.
		/// </summary>
		/// <param name="record">Object to copy.</param>
		private BusinessProcessRecord(BusinessProcessRecord record)
			: base(record)
		{
		}

		/// <summary>
		/// Creates a copy of this <see cref="T:System.Activities.Tracking.CustomTrackingRecord"/>.
		/// </summary>
		/// <returns>A clone copy of this <see cref="T:System.Activities.Tracking.CustomTrackingRecord"/> instance.</returns>
		protected override System.Activities.Tracking.TrackingRecord Clone()
		{
			// The private copy constructor passes the whole record to the CustomTrackingRecord
			// copy constructor, so the clone keeps the record name and the data set on the source.
			// A fresh BusinessProcessRecord() would start empty with the default name.
			return new BusinessProcessRecord(this);
		}
	}
}
