using System;
using System.Activities;
using System.Globalization;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// Brings up a trigger to use on a transition.
	/// </summary>
	/// <remarks>
	/// <para>This class extends a <see cref="T:Transition"/> target with trigger information, which is formed by an activity that trigger the transition.</para>
	/// <para>You don't need to describe directly a transition; instead you need to declare some <see cref="T:State"/> instances; any state instance may declare some target transition.</para>
	/// <para>You can skip over a transition using <see cref="T:Trigger"/> so as you don't need to describe a decision.</para>
	/// <code>
	///	State start = new State { DisplayName="start" };
	///	State termination = new State { DisplayName="termination" };
	///	
	///	var transition = new Transition();
	///
	///	transition.Trigger = new Trigger
	///	{
	///		TriggerType = TriggerType.After , Event = new Delay { Duration = new InArgument&lt;TimeSpan&gt;(c =&gt; timeout) }
	///	};
	///
	///	transition.To = termination;
	///
	///	start.Transitions.Add(transition);
	/// </code>
	/// </remarks>
	public class Trigger
	{
		string displayName;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Trigger"/> class.
		/// </summary>
		public Trigger()
		{
			// Looked up under the thread's CurrentUICulture, as the other display names are.
			DisplayName = SR.ResourceManager.GetString("Trigger", CultureInfo.CurrentUICulture);
		}

		/// <summary>
		/// Gets or sets the name of the trigger.
		/// </summary>
		/// <value>The name of the trigger.</value>
		public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				displayName = value;
			}
		}


		/// <summary>
		/// Named evt because event is a C# keyword. It holds the activity whose completion the
		/// trigger stands for, such as a Delay.
		/// </summary>
		Activity evt;
		/// <summary>
		/// Gets or sets the activity instance that defines the event that represents the trigger.
		/// </summary>
		/// <value>The activity instance that defines the event that represents the trigger.</value>
		public Activity Event 
		{
			get
			{
				return evt;
			}
			set
			{
				evt = value;
			}
		}

		/// <summary>
		/// Holds the transition this trigger fires. The setter does not check it against any state.
		/// </summary>
		Transition transition;

		/// <summary>
		/// Gets or sets the transition triggered from the source state to the destination state.
		/// </summary>
		/// <value>The transition triggered from the source state to the destination state.</value>
		public Transition Transition 
		{
			get
			{
				return transition;
			}
			set
			{
				transition = value;
			}
		}

		/// <summary>
		/// Nullable, so an unset trigger type can be told apart from both On and After.
		/// </summary>
		TriggerType? triggerType;

		/// <summary>
		/// Gets or sets how the activity specified by the <see cref="P:Trigger.Event"/> property perform.
		/// </summary>
		/// <value>One of the <see cref="T:TriggerType"/> value that determine how the events specified by this trigger operate.</value>
		/// <remarks>
		/// Choose <see cref="F:TriggerType.On"/> if the actvity specified by the <see cref="P:Trigger.Event"/> property stops 
		/// the workflow and occurs at a user's request, or within a workflow that turns on a continuous listening experience for operations.
		/// Choose <see cref="F:TriggerType.After"/> if the activity specified by the <see cref="P:Trigger.Event"/> property stops for a fixed amount of time.
		/// </remarks>
		public TriggerType? TriggerType 
		{
			get
			{
				return triggerType;
			}
			set
			{
				triggerType = value;
			}
		}
	}
}
