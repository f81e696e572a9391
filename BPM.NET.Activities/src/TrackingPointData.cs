using System;
using System.Activities;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// Represent a tracking point information to evaluate.
	/// </summary>
	/// <remarks>
	/// <para>Use this class to declare tracking point information for a specific process. The properties of this class specify what to track for that specific point inside a business process.</para>
	/// <para>You must settle the property declared in <see cref="P:BPM.NET.Activities.ExpressionDataBase.Name"/> to the name of a public readable and writable property declared in the type argument of <see cref="T:BPM.NET.Activities.TrackingPoint`1"/>.</para>
	/// <para>The <see cref="P:BPM.NET.Activities.ExpressionDataBase.Expression"/> property specifies the expression to evaluate and the <see cref="P:BPM.NET.Activities.ExpressionDataBase.Type"/> property must be assigned to the same type of the result type of that <see cref="P:BPM.NET.Activities.ExpressionDataBase.Expression"/>.</para>
	/// <para>When process execution reaches the tracking point, the expression is evaluated and its result is assigned to the property of the tracked type with the same name.</para>
	/// <para>In the following code the ProcessIdentifier property can be tracked.</para>
	/// <code>
	/// class Process1
	/// {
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
	/// }
	/// </code>
	/// </remarks>
	/// <see cref="P:System.Activities.InArgument`1.Expression"/>
	/// <see cref="P:BPM.NET.Activities.ExpressionDataBase.Expression"/>
	public class TrackingPointData : ExpressionDataBase
	{
		/// <summary>
		/// Built from Expression by InternalTrackingPoint.CacheMetadata. It stays null for entries
		/// with no expression or with a type mismatch.
		/// </summary>
		InArgument value;

		/// <summary>
		/// Internal because only the runtime side binds it. OnEntryComplete reads it with
		/// Get(context), but only for entries that have an Expression.
		/// </summary>
		internal InArgument Value
		{
			get
			{
				return value;
			}
			set
			{
				this.value = value;
			}
		}
	}
}
