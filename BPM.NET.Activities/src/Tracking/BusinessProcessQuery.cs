/*
 * Defines a custom tracking query whose name is fixed to DefaultRecordName in the constructor. The
 * new Name property exposes only a getter, so code using this type cannot rename the query.
 */
using System.Activities;
using System.Activities.Tracking;
using System.Activities.Persistence;
using System.Activities.Validation;

namespace BPM.NET.Activities.Tracking
{
    public sealed class BusinessProcessQuery : CustomTrackingQuery
    {
        #region Public Constructors

        public BusinessProcessQuery()
        {
            base.Name = DefaultRecordName;
        } 

        #endregion

        #region Public Constants

        public const string DefaultRecordName = "BPM.NET.Activities.Process";


        #endregion

        #region Public Properties

        /// <summary>
        /// Hiding with new removes the setter only for references typed as BusinessProcessQuery;
        /// through a CustomTrackingQuery reference, the base Name can still be set.
        /// </summary>
        public new string Name
        {
            get
            {
                return base.Name;
            }
        }

        #endregion
    }
}
