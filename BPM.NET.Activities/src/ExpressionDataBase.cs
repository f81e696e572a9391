using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// Represents a named expression whose result value is assigned to a property of a target type.
	/// </summary>
	public abstract class ExpressionDataBase
	{
		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		private string name;
		private Type type;
		private ActivityWithResult expression;

		/// <summary>
		/// Only properties with both a getter and a setter qualify, because the evaluated value is
		/// assigned through the setter. Read-only and write-only properties are excluded.
		/// </summary>
		private static Func<PropertyInfo, bool> isReadWriteProperty = p => p.CanRead && p.CanWrite;

		/// <summary>
		/// Invoked to notify the clients that a specific property value has changed.
		/// </summary>
		/// <param name="propertyName">The name of the property whose value has changed.</param>
		protected void OnPropertyChanged(string propertyName)
		{
			// Copying the delegate to a local means an unsubscribe on another thread between the
			// null check and the call cannot turn the call into a null invocation.
			PropertyChangedEventHandler h = PropertyChanged;

			if (h != null)
			{
				h(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Gets or sets the name of the data expression.
		/// </summary>
		/// <value>The name of the data expression.</value>
		/// <remarks>
		/// The <see cref="P:BPM.NET.Activities.ExpressionDataBase.Name"/> property maps the name of the property in the target type to set.
		/// </remarks>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// Gets or sets the type of the <see cref="P:ExpressionDataBase.Expression"/> result value.
		/// </summary>
		/// <value>The type of the <see cref="P:ExpressionDataBase.Expression"/> result value.</value>
		/// <remarks>
		/// The <see cref="P:BPM.NET.Activities.ExpressionDataBase.Type"/> property must be settled to a type equals to the type of property referenced by <see cref="P:BPM.NET.Activities.ExpressionDataBase.Name"/>.
		/// </remarks>
		public Type Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="T:System.Activities.ActivityWithResult"/> instance whose result value will be evaluated.
		/// </summary>
		/// <value>The <see cref="T:System.Activities.ActivityWithResult"/> instance that specifies the expression that represents the value of the property to be evaluated by <see cref="P:BPM.NET.Activities.ExpressionDataBase.Name"/>.</value>
		public ActivityWithResult Expression
		{
			get
			{
				return expression;
			}
			set
			{
				expression = value;
			}
		}

		/// <summary>
		/// Determines if the result type of <see cref="P:BPM.NET.Activities.ExpressionDataBase.Expression"/> differs from <see cref="P:BPM.NET.Activities.ExpressionDataBase.Type"/>.
		/// </summary>
		/// <value>True if an expression is set and its result type differs from <see cref="P:BPM.NET.Activities.ExpressionDataBase.Type"/>; otherwise this member is false.</value>
		public virtual bool TypeMismatch
		{
			get
			{
				// With no expression there is nothing to compare, so an entry holding only Name
				// and Type never counts as a mismatch.
				if (Expression != null)
				{
					// The comparison is exact type identity. An expression returning int against a
					// Type of int? or object counts as a mismatch.
					return Expression.ResultType != Type;
				}

				return false;
			}
		}

		internal static List<PropertyInfo> GetSupportedPropertyInfo(Type t)
		{
			// Covers public instance properties, including inherited ones. The order is whatever
			// GetProperties returns, which is not guaranteed to be declaration order.
			return t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(isReadWriteProperty).ToList();
		}
	}
}
