using System;
using System.Activities;
using System.ComponentModel;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Represents an activity containing a body activity and number of events and task.
    /// </summary>
    public sealed class State : TriggerActivityBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref = "State" /> class.
        /// </summary>
        public State()
            : base()
        {
            // Default name comes from resources; callers may overwrite it after construction.
            this.DisplayName = GetSR("State");
        }

        private Activity body;

        /// <summary>
        /// Returns or sets the function whose execution is associated with the state.
        /// </summary>
        [DefaultValue(null)]
        public Activity Body
        {
            get { return this.body; }
            set { this.body = value; }
        }

        /// <summary>
        /// Null means the status node is not drawn; any ConsoleColor value turns it on.
        /// </summary>
        private Nullable<ConsoleColor> color;

        /// <summary>
        /// Gets or sets a value indicating color of the "status" node in state machine. Node will be shown as
        /// a colored ellipse containing number of active tasks.Set it to <c>null</c> to disable this indicator.
        /// </summary>
        public Nullable<ConsoleColor> Color
        {
            get { return color; }
            set { color = value; }
        }
    }
}
