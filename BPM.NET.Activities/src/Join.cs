using System.Activities;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Represents multiple threads of execution converging together into a single synchronized thread of execution.
    /// </summary>
    public sealed class Join : ActivityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref = "Join" /> class.
        /// </summary>
        public Join()
            : base()
        {
            // Only the display name differs from the base.
            this.DisplayName = GetSR("Join");
        }
    }
}
