using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace BPM.NET.Activities
{
	/// <strong>(Preview)</strong>
	/// <summary>
	/// An activity that wraps the generic <code>BusinessProcessRecord</code> used to track process execution.
	/// </summary>
	/// <typeparam name="T">The generic type of the business process record.</typeparam>
	/// <remarks>
	/// <para>This activity is used to create a custom business processing tracking record from a business process definition.</para>
	/// <para>See <see cref="P:BPM.NET.Activities.TrackingPoint`1.TrackingData"/> to examine how to set the tracking data described in <typeparamref name="T"/>.</para>
	/// </remarks>
	/// <see cref="T:BPM.NET.Activities.Tracking.BusinessProcessRecord`1"/>
	/// <see cref="P:BPM.NET.Activities.TrackingPoint`1.TrackingData"/>
	public class TrackingPoint<T> : ActivityBase
	{
		/// <summary>
		/// Created on first read of TrackingData. The add callback installed there keeps at most
		/// one entry per property name of T.
		/// </summary>
		private Collection<TrackingPointData> trackingData;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:TrackingPoint`1"/> class.
		/// </summary>
		public TrackingPoint()
		{
			DisplayName = GetSR("TrackingPoint");

			// Adds one entry per public read/write instance property of T, with its name and type,
			// so every trackable property is listed before any expression is set. Entries left
			// without an expression are skipped at run time.
			foreach (PropertyInfo pi in ExpressionDataBase.GetSupportedPropertyInfo(typeof(T)))
			{
				TrackingPointData tpd = new TrackingPointData
				{
					Name = pi.Name, Type = pi.PropertyType
				};

				// Goes through the add callback, like any later addition, so these entries obey
				// the same name rules.
				TrackingData.Add(tpd);
			}
		}

		/// <summary>
		/// Gets the collection to use to set the business process tracking data.
		/// </summary>
		/// <value>A collection to use to set the business process tracking data.</value>
		/// <remarks>
		/// <para>To set the business process tracking data, add some <see cref="T:BPM.NET.Activities.TrackingPointData"/> instances to this collection.</para>
		/// <para>The <see cref="P:BPM.NET.Activities.ExpressionDataBase.Name"/> property of any <see cref="T:BPM.NET.Activities.TrackingPointData"/> in this collection,
		/// must match one of the properties described in <typeparamref name="T"/>.</para>
		/// <para>The <see cref="P:BPM.NET.Activities.ExpressionDataBase.Type"/> property of any <see cref="T:BPM.NET.Activities.TrackingPointData"/> in this collection,
		/// must be the same as the type of the corresponding property described in <typeparamref name="T"/>.</para>
		/// </remarks>
		/// <see cref="T:BPM.NET.Activities.TrackingPointData"/>
		public Collection<TrackingPointData> TrackingData
		{
			get
			{
				if (trackingData == null)
				{
					ValidatingCollection<TrackingPointData> validatings = new ValidatingCollection<TrackingPointData>();

					// Rules for added items: null throws. A name that is not a read/write property
					// of T returns false. A name already listed copies the new Expression onto the
					// existing entry and returns false, so adding "ProcessIdentifier" twice keeps
					// one entry holding the second expression. The incoming Type is not copied.
					validatings.OnAddValidationCallback = (item) =>
					{
						if (item == null)
						{
							throw new ArgumentNullException("item");
						}

						// Reflection runs again on every add, so the check always follows T as it
						// stands.
						var supportedPropertyInfo = ExpressionDataBase.GetSupportedPropertyInfo(typeof(T));

						if (!supportedPropertyInfo.Any(p => p.Name == item.Name))
						{
							return false;
						}

						// String equality here is ordinal and case-sensitive, so
						// "processIdentifier" does not match "ProcessIdentifier".
						TrackingPointData tpd = validatings.FirstOrDefault(p => p.Name == item.Name);

						if (tpd != null)
						{
							tpd.Expression = item.Expression;

							return false;
						}

						return true;
					};

					trackingData = validatings;
				}

				return trackingData;
			}

		}

		internal override InternalActivityBase InternalActivity
		{
			get
			{
				if (internalActivity == null)
				{
					internalActivity = new InternalTrackingPoint<T>(this);
				}

				return internalActivity;
			}
		}
	}
}
