/*
 * Describes a link to a target activity, with an optional Activity<bool> condition, a display
 * name, an internal id and an internal source. IsConditional is the only derived value and is true
 * exactly when Condition is set. The properties are plain fields, and nothing here validates them
 * or checks them against each other.
 */
using System.Activities;
using System.Activities.Validation;
using System.ComponentModel;

namespace BPM.NET.Activities
{
    public sealed class Transition
    {
        #region Private Fields

        private Activity<bool> condition;
        private string displayName;
        private string internalId;
        private ActivityBase source;
        private ActivityBase target;

        #endregion

        #region Public Properties

        public Activity<bool> Condition
        {
            get
            {
                return this.condition;
            }
            set
            {
                this.condition = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                this.displayName = value;
            }
        }

        internal string InternalId
        {
            get
            {
                return this.internalId;
            }
            set
            {
                this.internalId = value;
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly sets the source, while Target is public.
        /// </summary>
        internal ActivityBase Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public ActivityBase Target
        {
            get
            {
                return this.target;
            }
            set
            {
                this.target = value;
            }
        }

        /// <summary>
        /// For example, leaving Condition null gives false, while any assigned Activity&lt;bool&gt;
        /// gives true, even one that always evaluates to true.
        /// </summary>
        public bool IsConditional
        {
            get { return this.Condition != null; }
        }

        #endregion


        #region Public Constructors

        /// <summary>
        /// Leaves every field null, so IsConditional starts as false.
        /// </summary>
        public Transition()
        {
        }

        #endregion
    }
}
