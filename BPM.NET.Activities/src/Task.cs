using System;
using System.Activities;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// An activity that can represent a human task during business process execution.
	/// </summary>
	/// <typeparam name="TIn">The generic type of the task input data.</typeparam>
	/// <typeparam name="TOut">The generic type of the task output data.</typeparam>
	/// <remarks>
	/// <para>To specialize the input for this task assign an <see cref="T:System.Activities.InArgument{TIn}"/> instance to <see cref="P:BPM.NET.Activities.Task`2.TaskDataIn"/>; the content of <see cref="P:BPM.NET.Activities.Task`2.TaskDataIn"/> will be saved within the <see cref="T:BPM.NET.Activities.HumanTask"/> instance.</para>
	/// <para>To specialize the output for this task declare a an <see cref="T:System.Activities.OutArgument{TOut}"/> instance to <see cref="P:BPM.NET.Activities.Task`2.TaskDataOut"/>.</para>
	/// <para>Use the <see cref="T:BPM.NET.Activities.Hosting.IBpmHostedWorkflow"/> interface to programmatically assign the output of the task; the value you assign to that property via SetTaskDataOut must match the type of <typeparamref name="TOut"/>.</para>
	/// <para>The <see cref="P:BPM.NET.Activities.Task`2.Color"/> property allow to assign a background color to the text requested by <see cref="P:BPM.NET.Activities.Task`2.TaskName"/>.</para>
	/// <para>The <see cref="P:BPM.NET.Activities.Task`2.Color"/> declared color is solely provided for informational purpose and is not used by the BPM.NET engine.</para>
	/// </remarks>
	public class Task<TIn, TOut> : TriggerActivityBase
	{
		/// <summary>
		/// <para>Initializes a new instance of the <see cref="T:Task&lt;TIn,TOut&gt;"/> class.</para>
		/// </summary>
		public Task()
		{
			// The default display name comes from the localized resources.
			DisplayName = GetSR("Task");
		}

		/// <summary>
		/// TaskName, AssignedUser and AssignedGroup are plain workflow arguments. Each stays null
		/// until assigned; none gets a default.
		/// </summary>
		InArgument<string> m_taskName;
		/// <summary>
		/// Gets or sets the name of the task to execute.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.InArgument`1">InArgument&lt;string&gt;</see> instance that specifies the name of the task.</value>
		public InArgument<string> TaskName
		{
			get
			{
				return m_taskName;
			}
			set
			{
				m_taskName = value;
			}
		}

		/// <summary>
		/// The task can be assigned to a user through this argument, to a group through
		/// AssignedGroup, or through both. Neither setter checks the other.
		/// </summary>
		InArgument<string> m_assignedUser;

		/// <summary>
		/// Gets or sets the user name to assign this task to.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.InArgument`1">InArgument&lt;string&gt;</see> instance that specifies the user name the task is assigned to.</value>
		public InArgument<string> AssignedUser
		{
			get
			{
				return m_assignedUser;
			}
			set
			{
				m_assignedUser = value;
			}
		}

		InArgument<string> m_assignedGroup;

		/// <summary>
		/// Gets or sets the group to assign this task to.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.InArgument`1">InArgument&lt;string&gt;</see> instance that specifies the group the task is assigned to.</value>
		public InArgument<string> AssignedGroup
		{
			get
			{
				return m_assignedGroup;
			}
			set
			{
				m_assignedGroup = value;
			}
		}

		/// <summary>
		/// Because the type is nullable, an evaluated null means the task has no due date. Leaving
		/// the argument itself unset is a separate case.
		/// </summary>
		InArgument<Nullable<DateTime>> m_dueDate;

		/// <summary>
		/// Gets or sets the due date for this task.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.InArgument`1">InArgument&lt;Nullable&lt;DateTime&gt;&gt;</see> instance that specifies the due date for the task.</value>
		public InArgument<System.Nullable<DateTime>> DueDate 
		{
			get
			{
				return m_dueDate;
			}
			set
			{
				m_dueDate = value;
			}
		}

		/// <summary>
		/// The internal activity is created on first access and then reused, so every read returns
		/// the same instance bound to this Task.
		/// </summary>
		internal override InternalActivityBase InternalActivity
		{
			get
			{
				if (internalActivity == null)
				{
					internalActivity = new InternalTask<TIn, TOut>(this);
				}

				return internalActivity;
			}
		}

		/// <summary>
		/// The suppression on this property and on TaskDataOut keeps the TaskDataIn and TaskDataOut
		/// names despite the CA1721 naming rule. The input type is fixed by TIn.
		/// </summary>
		InArgument<TIn> m_taskDataIn;

		/// <summary>
		/// Gets ot sets the input specialization for this task.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.InArgument`1">InArgument&lt;TIn&gt;</see> instance that represent a specialization of the input for this task.</value>
		[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
		public InArgument<TIn> TaskDataIn
		{
			get
			{
				return m_taskDataIn;
			}
			set
			{
				m_taskDataIn = value;
			}
		}

		/// <summary>
		/// The value set for this output through the hosting interface must be of type TOut, as the
		/// class remarks require.
		/// </summary>
		OutArgument<TOut> m_taskDataOut;

		/// <summary>
		/// Gets ot sets the output specialization for this task.
		/// </summary>
		/// <value>An <see cref="T:System.Activities.OutArgument`1">OutArgument&lt;TOut&gt;</see> instance that represent a specialization of the output for this task.</value>
		[SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
		public OutArgument<TOut> TaskDataOut
		{
			get
			{
				return m_taskDataOut;
			}
			set
			{
				m_taskDataOut = value;
			}
		}

		/// <summary>
		/// Informational only, per the class remarks. Null means no color has been chosen.
		/// </summary>
		ConsoleColor? color;

		/// <summary>
		/// Selects the background color for the task.
		/// </summary>
		/// <value>The background color to assign to the backgorund of the text in  <see cref="P:BPM.NET.Activities.Task`2.TaskName"/> to be displayed.</value>
		public ConsoleColor? Color 
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
			}
		}
	}
}
