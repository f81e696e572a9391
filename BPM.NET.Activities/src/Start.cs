namespace BPM.NET.Activities
{
    /// <summary>
    /// Represents the entry point of a process.
    /// </summary>
    public class Start : ActivityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref = "Start" /> class.
        /// </summary>
        public Start()
            : base()
        {
            // Every Start shares the fixed root id, so a process is expected to hold only one
            // Start.
            this.InternalId = RootId;
            this.DisplayName = GetSR("Start");
        }

        /// <summary>
        /// Internal ID of a start activity.
        /// </summary>
        internal const string RootId = "0";
    }
}
