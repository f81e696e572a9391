/*
 * Holds one swimlane's configuration: a display name, optional Entry and Exit activities, an
 * optional console color, and activity and variable collections that are created lazily and reject
 * null items. The internal InternalSwimlane companion is built on first access from this instance
 * and cached, so every later read returns the same object. ExecutionResult pairs a result string
 * with the ActivityInstance that completed.
 */
using System;
using System.Activities;
using System.Activities.Hosting;
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;

namespace BPM.NET.Activities
{
    public sealed class Swimlane
    {
        #region Private Fields

        private Collection<ActivityBase> activities;
        private Collection<Variable> variables;
        private InternalSwimlane internalSwimlane;
        private string displayName;
        private Activity entry;
        private Activity exit;
        private ConsoleColor? color;

        #endregion

        #region Public Constructors

        public Swimlane()
        {
            // The default name comes from the SR resource manager for the current UI culture; if
            // the key is missing, ResourceManager.GetString returns null and DisplayName is null.
            this.DisplayName = SR.ResourceManager.GetString("Swimlane", CultureInfo.CurrentUICulture);
        }

        #endregion

        #region Public Properties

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

        /// <summary>
        /// DefaultValue only tells designers and serializers what the default is; it does not set
        /// the field, which starts as null anyway.
        /// </summary>
        [DefaultValue(null)]
        public Activity Entry
        {
            get { return this.entry; }
            set { this.entry = value; }
        }

        [DefaultValue(null)]
        public Activity Exit
        {
            get { return this.exit; }
            set { this.exit = value; }
        }

        public Collection<ActivityBase> Activities
        {
            get
            {
                if (this.activities == null)
                {
                    // Created on the first get, so Activities never returns null; the callback
                    // throws for a null item instead of returning false and accepts every other
                    // item.
                    this.activities = new ValidatingCollection<ActivityBase>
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
                return this.activities;
            }
        }

        public Collection<Variable> Variables
        {
            get
            {
                if (this.variables == null)
                {
                    // Uses the same lazy creation and null-rejecting callback as Activities.
                    this.variables = new ValidatingCollection<Variable>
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

        internal InternalSwimlane InternalSwimlane
        {
            get
            {
                // The companion receives this swimlane in its constructor and is kept in the
                // field, so it is created at most once per instance through this getter.
                if (this.internalSwimlane == null)
                {
                    this.internalSwimlane = new InternalSwimlane(this);
                }
                return this.internalSwimlane;
            }
        }

        /// <summary>
        /// Null means that no color has been chosen.
        /// </summary>
        public ConsoleColor? Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        #endregion

        /// <summary>
        /// Plain holder for an outcome; both properties stay null until set.
        /// </summary>
        internal class ExecutionResult
        {
            #region Public Properties

            public string Result
            {
                get;
                set;
            }

            public ActivityInstance CompletedInstance
            {
                get;
                set;
            }

            #endregion
        }
    }

}
