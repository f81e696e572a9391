using System.Activities;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Represents the exit point of a given process.
    /// </summary>
    public sealed class End : ActivityBase
    {

        /// <summary>
        /// Initializes a new instance of the <see cref = "End" /> class.
        /// </summary>
        public End()
            : base()
        {
            // Only the display name differs from the base.
            this.DisplayName = GetSR("End");
        }
    }
}
