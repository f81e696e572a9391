using System;
using System.Activities;
using System.Collections.ObjectModel;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Exposes properties and methods for activities with events or a task associated.
    /// </summary>
    public abstract class TriggerActivityBase : ActivityBase
    {
        private Collection<Trigger> triggers;

        /// <summary>
        /// Returns the task and events defined for this activity.
        /// </summary>
        public Collection<Trigger> Triggers
        {
            get
            {
                if (this.triggers == null)
                {
                    // Lazily created; nulls are refused so trigger loops can read TriggerType
                    // without a null check.
                    this.triggers = new ValidatingCollection<Trigger>()
                    {
                        // disallow null values
                        OnAddValidationCallback = item =>
                        {
                            if (item == null)
                            {
                                throw new ArgumentNullException("item");
                            }
                            return true;
                        }
                    };
                }
                return this.triggers;
            }
        }
    }
}
