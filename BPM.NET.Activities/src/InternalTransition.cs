/*
 * Data-contract description of one outgoing transition: its index, an optional boolean condition
 * and the target activity. A transition without a condition counts as unconditional.
 */
using System.Runtime.Serialization;

using System.Activities;

namespace BPM.NET.Activities
{
	[DataContract]
	internal sealed class InternalTransition
	{
		int internalTransitionIndex;

		[DataMember]
		public int InternalTransitionIndex
		{
			get
			{
				return internalTransitionIndex;
			}
			set
			{
				internalTransitionIndex = value;
			}
		}

		Activity<bool> condition;

		[DataMember]
		public Activity<bool> Condition
		{
			get
			{
				return condition;
			}
			set
			{
				condition = value;
			}
		}

		ActivityBase target;

		[DataMember]
		public ActivityBase Target
		{
			get
			{
				return target;
			}
			set
			{
				target = value;
			}
		}

		public bool IsConditional
		{
			get
			{
				return Condition != null;
			}
		}
	}
}
