using System;
using System.Collections.ObjectModel;
using System.Activities;
using System.ComponentModel;
using System.Globalization;

namespace BPM.NET.Activities
{
    /// <summary>
    /// Exposes properties and methods for building BPM activities.
    /// </summary>
    public abstract class ActivityBase
    {
        /// <summary>
        /// Internal activity for this activity.
        /// </summary>
        internal InternalActivityBase internalActivity;

        /// <summary>
        /// Clears the internal activity for this activity.
        /// </summary>
        internal void ClearInternalActivity()
        {
            // The next read of InternalActivity then builds a fresh wrapper, so any Id it held is
            // lost until then.
            internalActivity = null;
        }

        /// <summary>
        /// Returns the internal activity for this activity.
        /// </summary>
        internal virtual InternalActivityBase InternalActivity
        {
            get
            {
                if (internalActivity == null)
                {
                    // The wrapper is created lazily on first read and kept; a subclass not listed
                    // here (including a task) leaves this null unless the getter is overridden.
                    if (this is BPM.NET.Activities.Start)
                    {
                        this.internalActivity = new InternalStart(this);
                    }
                    else if (this is BPM.NET.Activities.End)
                    {
                        this.internalActivity = new InternalEnd(this);
                    }
                    else if (this is BPM.NET.Activities.Decision)
                    {
                        this.internalActivity = new InternalDecision(this);
                    }
                    else if (this is BPM.NET.Activities.Split)
                    {
                        this.internalActivity = new InternalSplit(this);
                    }
                    else if (this is BPM.NET.Activities.Join)
                    {
                        this.internalActivity = new InternalJoin(this);
                    }
                    else if (this is BPM.NET.Activities.State)
                    {
                        this.internalActivity = new InternalState(this);
                    }
                    else if (this is BPM.NET.Activities.TrackingPoint)
                    {
                        this.internalActivity = new InternalTrackingPoint(this);
                    }
                }

                // May be null when no branch above matches.
                return this.internalActivity;
            }
        }

        
        private Collection<Transition> transitions;

        /// <summary>
        /// Returns the collection of transitions defined for this activity.
        /// </summary>
        public Collection<Transition> Transitions
        {
            get
            {
                if (this.transitions == null)
                {
                    // Created on first read, so a definition with no transitions never allocates
                    // the collection.
                    this.transitions = new ValidatingCollection<Transition>()
                    {
                        // disallow null values
                        OnAddValidationCallback = item =>
                        {
                            // Rejecting nulls here lets later passes index transitions without
                            // null checks.
                            if (item == null)
                            {
                                throw new ArgumentNullException("item");
                            }
                            return true;
                        }
                    };
                }

                return this.transitions;
            }
        }

        private Collection<Variable> variables;

        /// <summary>
        /// Returns the collection of variables defined for this activity.
        /// </summary>
        public Collection<Variable> Variables
        {
            get
            {
                if (this.variables == null)
                {
                    // Same lazy creation and null rule as Transitions.
                    this.variables = new ValidatingCollection<Variable>()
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

                return this.variables;
            }
        }

        private string displayName;

        /// <summary>
        /// Returns or sets the display name of the activity.
        /// This name is used in process diagrams displayed in the BPM designer.
        /// </summary>
        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        private Activity entry;

        /// <summary>
        /// Returns or sets the top level logic of this activity.
        /// </summary>
        [DefaultValue(null)]
        public Activity Entry
        {
            get { return entry; }
            set { entry = value; }
        }

        private Activity exit;

        /// <summary>
        /// Returns or sets the part of logic calling on exiting this activity.
        /// </summary>
        [DefaultValue(null)]
        public Activity Exit
        {
            get { return exit; }
            set { exit = value; }
        }

        /// <summary>
        /// Gets a string that uniquely identifies this activity.
        /// </summary>
        public string Id
        {
            get
            {
                // Reads the field rather than the property so asking for the Id never creates the
                // wrapper; before that it is empty.
                if (this.internalActivity != null)
                {
                    return this.internalActivity.Id;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns or sets the pass number of this activity.
        /// </summary>
        internal uint PassNumber { get; set; }

        /// <summary>
        /// Returns or sets a value indicating whether this activity is reachable from the workflow start.
        /// </summary>
        internal bool Reachable { get; set; }

        /// <summary>
        /// Returns or sets a string value used for referring to this activity from a .NET Framework 4 workflow.
        /// </summary>
        internal string InternalId { get; set; }

        /// <summary>
        /// Returns or sets a string value holding the name of the process containing this activity.
        /// </summary>
        internal string ProcessName { get; set; }

        /// <summary>
        /// Returns a specified SR.
        /// </summary>
        /// <param name="name">Name of the SR.</param>
        /// <returns>Localized SR.</returns>
        protected string GetSR(string name)
        {
            // Looks the resource up in the current UI thread culture, so display names follow the
            // caller's locale.
            return SR.ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
        }
    }
}
