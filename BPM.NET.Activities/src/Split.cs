/*
 * Declares the public sealed Split activity, whose only behavior is setting its display name at
 * construction from the resource key "Split" through GetSR.
 */
using System.Activities;
using System.Activities.Persistence;
using System.ComponentModel;
using System.Activities.Validation;

namespace BPM.NET.Activities
{
    // Summary:
    //     Provides an activity allowing concurrent execution.
    public sealed class Split : ActivityBase
    {
        #region Public Constructors

        public Split()
        {
            base.DisplayName = GetSR("Split");
        }

        #endregion

    }
}
