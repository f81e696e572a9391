/*
 * Wraps a Split for internal use by handing it to the InternalActivityBase constructor, and
 * carries a string partner-join id that callers set afterwards. The overload that takes any
 * ActivityBase rejects a non-Split argument, including null, with an ArgumentException.
 */
using System;
using System.Activities;
using System.Activities.Persistence;
using System.Activities.Validation;
using System.Activities.Expressions;

namespace BPM.NET.Activities
{
    internal class InternalSplit : InternalActivityBase
    {
        #region Private Fields

        /// <summary>
        /// Stays null until the setter runs; nothing in this class assigns it.
        /// </summary>
        private string partnerJoinInternalId;

        #endregion

        #region Public Constructors

        public InternalSplit(Split split) : base(split) { }

        /// <summary>
        /// The "as" cast hands null to the base constructor when the argument is not a Split, and
        /// the base constructor runs before the check below.
        /// </summary>
        public InternalSplit(ActivityBase split) : base(split as Split)
        {
            if (!(split is Split))
            {
                throw new ArgumentException();
            }
        }

        #endregion

        #region Properties

        public string PartnerJoinInternalId
        {
            get
            {
                return this.partnerJoinInternalId;
            }
            set
            {
                this.partnerJoinInternalId = value;
            }
        }

        #endregion
    }
}
