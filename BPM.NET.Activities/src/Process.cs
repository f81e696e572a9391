/*
 * Runs a process whose activities are spread across swimlanes as a workflow state machine.
 * CacheMetadata gathers the activities of every swimlane and makes numbered passes over them: it
 * clears old ids and links, assigns state and transition ids, marks the states reachable from the
 * single Start, validates states and transitions, and records each activity's enclosing split. It
 * then builds two lists indexed by state position, holding the internal activity and the swimlane
 * action that runs it. At run time Execute launches Start, and completions arrive through one
 * multi-resume process bookmark whose callback, OnStateComplete, schedules or resumes the
 * swimlanes of the following states. A per-instance split-to-count dictionary makes joins wait
 * until every branch of their split has arrived.
 */
using System;
using System.Activities;
using System.Activities.Validation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BPM.NET.Activities
{
    /// <summary>
    /// The state machine activity.
    /// </summary>
    public sealed class Process : NativeActivity
    {
        /// <summary>
        /// Internal activity per state position, kept parallel to internalActivityActions;
        /// unreachable states hold null so the position taken from a state id still lines up.
        /// </summary>
        private Collection<InternalActivityBase> internalActivities;
        /// <summary>
        /// Swimlane action that runs the internal activity at the same position; several positions
        /// share one action when their activities sit in the same swimlane.
        /// </summary>
        private Collection<ActivityAction<string>> internalActivityActions;
        /// <summary>
        /// Activities of every distinct swimlane in swimlane order, refilled by each CacheMetadata
        /// call; an activity listed twice appears twice here.
        /// </summary>
        private Collection<ActivityBase> activitiesOfAllSwimlanes;
        private Collection<Variable> variables;
        private Collection<Swimlane> swimlanes;
        /// <summary>
        /// Per-instance map from split internal id to the number of its branches still running;
        /// OnStateComplete creates it at the first split.
        /// </summary>
        private Variable<Dictionary<string, int>> currentRunningSplits = new Variable<Dictionary<string, int>>();
        /// <summary>
        /// Per-instance ProcessState, created lazily by ExecuteOrResumeSwimlane and also published
        /// as an execution property so OnStateComplete can find it.
        /// </summary>
        private Variable<ProcessState> processStateVariable = new Variable<ProcessState>();

        /// <summary>
        /// Visit stamp for the traversals: each pass increments it, and a state whose PassNumber
        /// already equals it counts as visited in that pass, so stale stamps from earlier passes
        /// never block a walk.
        /// </summary>
        private uint PassNumber { get; set; }

        /// <summary>
        /// Gets the Variables property which provides a collection of variables that are scoped to the multiple activity.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "This follows the same well-known pattern that is used by the ParallelActivity and other similarly shaped activities.")]
        public Collection<Variable> Variables
        {
            get
            {
                if (this.variables == null)
                {
                    // Created on first access; the add callback rejects null with
                    // ArgumentNullException, so the collection never holds null variables.
                    this.variables = new ValidatingCollection<Variable>
                    {
                        // disallow null values
                        OnAddValidationCallback = delegate(Variable item)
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
        
        /// <summary>
        /// Gets the swimlanes.
        /// </summary>
        public Collection<Swimlane> Swimlanes
        {
            get
            {
                if (this.swimlanes == null)
                {
                    // Same lazy, null-rejecting collection as Variables; every swimlane here later
                    // receives a numeric id in TraverseSwimlanes.
                    this.swimlanes = new ValidatingCollection<Swimlane>
                    {
                        // disallow null values
                        OnAddValidationCallback = delegate(Swimlane item)
                        {
                            if (item == null)
                            {
                                throw new ArgumentNullException("item");
                            }

                            return true;
                        }
                    };
                }

                return this.swimlanes;
            }
        }

        public Process()
        {
            // The display name also becomes each state's ProcessName during id assignment.
            this.DisplayName = SR.ResourceManager.GetString("Process", CultureInfo.CurrentUICulture);
            // Created here so CacheMetadata can clear and refill the lists on every metadata pass.
            this.internalActivities = new Collection<InternalActivityBase>();
            this.internalActivityActions = new Collection<ActivityAction<string>>();
            this.activitiesOfAllSwimlanes = new Collection<ActivityBase>();
        }

        /// <summary>
        /// Resets what a previous CacheMetadata left on a state: its id, its reachability flag and
        /// its internal activity. It takes metadata so it fits the delegate shape the traversals
        /// call.
        /// </summary>
        private static void ClearState(NativeActivityMetadata metadata, ActivityBase state)
        {
            state.InternalId = null;
            state.Reachable = false;
            state.ClearInternalActivity();
        }

        /// <summary>
        /// Clears every listed state, including ones no walk from Start reaches.
        /// </summary>
        private static void ClearStates(NativeActivityMetadata metadata, Collection<ActivityBase> states)
        {
            foreach (var state in states)
            {
                Process.ClearState(metadata, state);
            }
        }

        /// <summary>
        /// A null Source is how ValidateTransitions tells that a transition has not yet been
        /// claimed by a state.
        /// </summary>
        private static void ClearTransition(NativeActivityMetadata metadata, Transition transition)
        {
            transition.Source = null;
        }

        /// <summary>
        /// Clears Source on the plain transitions and on every trigger transition, whether or not
        /// the trigger has a type, so the duplicate check starts fresh.
        /// </summary>
        private static void ClearTransitions(NativeActivityMetadata metadata, ActivityBase state)
        {
            foreach (var transition in state.Transitions)
            {
                Process.ClearTransition(metadata, transition);
            }

            if (state is TriggerActivityBase)
            {
                foreach (var trigger in (state as TriggerActivityBase).Triggers)
                {
                    if (trigger.Transition != null)
                        Process.ClearTransition(metadata, trigger.Transition);
                }
            }
        }

        /// <summary>
        /// The passes depend on their order: ids and Sources must be cleared before ids are
        /// assigned and sources claimed, reachability must be known before states are validated,
        /// and Source must be set by ValidateTransitions before MarkStatePrecedingSplit reads it.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            this.internalActivities.Clear();
            this.internalActivityActions.Clear();
            // These lists are instance fields, so stale entries from an earlier pass would
            // otherwise shift every state position.
            this.activitiesOfAllSwimlanes.Clear();

            this.TraverseSwimlanes();

            this.PassNumber++;
            // Pass one clears only what the graph walk from Start can reach.
            this.TraverseViaTransitions(Process.ClearState, Process.ClearTransition, metadata);

            this.PassNumber++;
            // Pass two clears every listed state and its transitions, including ones the walk
            // missed, so no id survives and the duplicate-id check in MarkStatesViaChildren stays
            // meaningful.
            this.TraverseStates(
                (m, states) => Process.ClearStates(metadata, states),
                (m, state) => Process.ClearTransitions(metadata, state),
                metadata);

            this.PassNumber++;
            // Pass three gives each list position a state id and then numbers the transitions of
            // every state that received one.
            this.TraverseStates(
                this.MarkStatesViaChildren,
                (m, state) => Process.MarkTransitionsInState(state),
                metadata);

            this.PassNumber++;
            // Pass four sets Reachable on each state visited from Start; all other states keep
            // false from the clearing passes.
            this.TraverseViaTransitions((m, state) => Process.MarkStateViaTransition(state), null, metadata);

            this.PassNumber++;
            // Pass five claims a Source for each transition leaving a reachable state and reports
            // bad targets or transitions added twice.
            this.TraverseViaTransitions((m, state) => Process.ValidateTransitions(metadata, state), null, metadata);

            this.PassNumber++;
            // ValidateStates skips unreachable states itself. Transitions of states the walk did
            // not reach are checked here, so a stray transition is reported even when its state is
            // unreachable.
            this.TraverseStates(
                Process.ValidateStates,
                (m, state) =>
                {
                    if (!state.Reachable)
                    {
                        Process.ValidateTransitions(m, state);
                    }
                },
                metadata);

            this.PassNumber++;
            // Pass seven walks from Start again and hands each transition's source split down to
            // its target's internal activity.
            this.TraverseViaTransitions(null, (m, transition) => Process.MarkStatePrecedingSplit(m, transition), metadata);

            // Reports a count of Start other than one; the walks above simply did nothing in that
            // case.
            this.ValidateStateMachine(metadata);

            this.ProcessStates(metadata);

            // The Variables collection is registered as public variables, while the split map and
            // process state stay implementation variables hidden from the workflow author.
            metadata.SetVariablesCollection(this.Variables);

            metadata.AddImplementationVariable(this.currentRunningSplits);
            metadata.AddImplementationVariable(this.processStateVariable);
        }

        /// <summary>
        /// Builds the parallel activity and action lists in distinct-activity order. A reachable
        /// activity gets its swimlane's action, which is created and registered as a delegate only
        /// the first time that swimlane is needed; every later activity of the same swimlane reuses
        /// it.
        /// </summary>
        private void ProcessStates(NativeActivityMetadata metadata)
        {
            var distinctActivitiesOfAllSwimlanes = this.activitiesOfAllSwimlanes.Distinct();

            foreach (var activity in distinctActivitiesOfAllSwimlanes)
            {
                if (activity.Reachable)
                {
                    var swimlane = GetSwimlaneOfActivity(activity);
                    ActivityAction<string> execSwimlaneAction = null;
                    foreach (var action in this.internalActivityActions)
                    {
                        // The match is on the handler, so an action found here belongs to the same
                        // swimlane; null slots left by unreachable activities are skipped.
                        if (action != null && action.Handler == swimlane.InternalSwimlane)
                        {
                            execSwimlaneAction = action;
                            break;
                        }
                    }

                    if (execSwimlaneAction == null)
                    {
                        // The delegate argument carries the internal id passed when the action is
                        // scheduled, and it is bound to the swimlane's InternalActivityId before
                        // the action is registered.
                        var swimlaneInArgument = new DelegateInArgument<string>();
                        swimlane.InternalSwimlane.InternalActivityId = swimlaneInArgument;

                        execSwimlaneAction = new ActivityAction<string> { Handler = swimlane.InternalSwimlane, Argument = swimlaneInArgument };
                        metadata.AddDelegate(execSwimlaneAction);
                    }

                    this.internalActivities.Add(activity.InternalActivity);
                    this.internalActivityActions.Add(execSwimlaneAction);
                }
                else
                {
                    // An unreachable activity keeps its slot, so the index taken from a state id
                    // still finds its own activity.
                    this.internalActivities.Add(null);
                    this.internalActivityActions.Add(null);
                }
            }
        }

        /// <summary>
        /// Returns the first distinct swimlane whose Activities contain this exact instance, or
        /// null when none does.
        /// </summary>
        private Swimlane GetSwimlaneOfActivity(ActivityBase activity)
        {
            foreach (var swimlane in this.Swimlanes.Distinct())
            {
                foreach (var a in swimlane.Activities)
                {
                    if (a == activity)
                    {
                        return swimlane;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as above but compares each listed activity's InternalActivity, so it finds
        /// the swimlane from the run-time activity.
        /// </summary>
        private Swimlane GetSwimlaneOfActivity(InternalActivityBase activity)
        {
            foreach (var swimlane in this.Swimlanes.Distinct())
            {
                foreach (var a in swimlane.Activities)
                {
                    if (a.InternalActivity == activity)
                    {
                        return swimlane;
                    }
                }
            }
            return null;
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Single relies on ValidateStateMachine having reported any Start count other than
            // one.
            var start = this.activitiesOfAllSwimlanes.Where(p => p is Start).Single();
            // The Start id converts back to its position in the parallel lists.
            var childStateIndex = ActivityIdHelper.GetChildStateIndex(Start.RootId, start.InternalId);
            this.ExecuteOrResumeSwimlane(context, childStateIndex);
        }

        /// <summary>
        /// Callback of the multi-resume process bookmark. A result id under the root means a state
        /// has finished, so its children are started, holding joins back until their split's count
        /// reaches zero. An empty result either closes the process once no swimlane bookmark
        /// remains or reacts to an End.
        /// </summary>
        private void OnStateComplete(NativeActivityContext context, Bookmark bookmark, object result)
        {
            var executionResult = result as Swimlane.ExecutionResult;

            var completedInstance = executionResult.CompletedInstance;

            // A result that descends from the root identifies the state just finished; its child
            // ids are the states that follow it.
            if (ActivityIdHelper.IsAncestor(Start.RootId, executionResult.Result))
            {
                var previousState = executionResult.Result;
                string[] childrenStates = ActivityIdHelper.GetChildrenStates(previousState);

                if (completedInstance.Activity is InternalSplit)
                {
                    // For a split, the number of child states becomes its running-branch count;
                    // for example, three children store three. A split id already present makes
                    // Dictionary.Add throw.
                    var internalSplit = (completedInstance.Activity as InternalActivityBase).InternalId;

                    // NOTE: this currently assumes each split has a unique path.
                    // If, for example, we were going to allow split branches
                    // to branch back into an outer split, there could be conflicts.

                    // get the existing value
                    var splits = this.currentRunningSplits.Get(context);

                    if (splits == null)
                        splits = new Dictionary<string, int>();

                    // add the split
                    splits.Add(internalSplit, childrenStates.Length);

                    // re-set the value
                    this.currentRunningSplits.Set(context, splits);
                }

                // queue the next nodes for execution
                for (int index = 0; index < childrenStates.Length; index++)
                {
                    var childStateIndex = ActivityIdHelper.GetChildStateIndex(Start.RootId, childrenStates[index]);
                    // The child id maps back to its list position, the same position ProcessStates
                    // filled.
                    var internalActivity = this.internalActivities[childStateIndex];

                    if (internalActivity is InternalJoin)
                    {
                        // Each arrival at a join takes one off its split's count; with a count of
                        // three, the first two arrivals leave 2 and 1 and wait, and the third
                        // reaches 0 and runs the join.
                        int numBranches = this.UpdateRunningSplits(context, internalActivity.PrecedingSplit);

                        // Continue skips only the join; the other children of this finished state
                        // still run.
                        if (numBranches > 0)
                        {
                            // other branches of the split
                            // are still running, so the join waits
                            continue;
                        }
                    }

                    this.ExecuteOrResumeSwimlane(context, childStateIndex);
                }
            }
            else
                if (string.IsNullOrEmpty(executionResult.Result)) // bookmark on ProcessBookmark
                {
                    // The ProcessState stored under this name by ExecuteOrResumeSwimlane on the
                    // first scheduling.
                    var processState = (ProcessState)context.Properties.Find("BPM.NET.Activities.Process.ProcessState");
                    if (completedInstance == null)
                    {
                        // With no swimlane bookmark left, removing all bookmarks, including the
                        // multi-resume process bookmark, lets this activity finish.
                        if (processState.SwimlanesBookmark.Count == 0)
                            context.RemoveAllBookmarks();
                    }
                    else
                    {
                        if (completedInstance.Activity is InternalEnd)
                        {
                            var internalEnd = completedInstance.Activity as InternalEnd;

                            if (internalEnd.PrecedingSplit != null)
                            {
                                // An End inside a split branch counts as that branch arriving, in
                                // the same way as an arrival at the join.
                                var numBranches = this.UpdateRunningSplits(context, internalEnd.PrecedingSplit);

                                if (numBranches == 0)
                                {
                                    // When the last branch arrives at an End, the split's partner
                                    // join, recorded by MarkStatePrecedingSplit, is started
                                    // directly.
                                    var childStateIndex = ActivityIdHelper.GetChildStateIndex(Start.RootId, internalEnd.PrecedingSplit.PartnerJoinInternalId);
                                    this.ExecuteOrResumeSwimlane(context, childStateIndex);
                                }
                            }
                            else
                            {
                                // Each swimlane waiting on a bookmark is resumed with a null
                                // value.
                                foreach (var swimlaneBookmark in processState.SwimlanesBookmark)
                                    context.ResumeBookmark(swimlaneBookmark.Value, null);
                                //This is a time out bookmark since this is the only end activity with no preceding split reachable from the current swimlane. So we just resume all the
                                //bookmarks to get the swim lanes going
                           }
                        }
                    }
                }
        }

        /// <summary>
        /// Schedules an action for an internal activity if its swimlane has no existing instance or resume the bookmark the instance is waiting on.
        /// </summary>
        private void ExecuteOrResumeSwimlane(NativeActivityContext context, int childStateIndex)
        {
            // Both lists share the position, so the activity and the action of its swimlane are
            // read together.
            var internalActivity = this.internalActivities[childStateIndex];
            var execSwimlaneAction = this.internalActivityActions[childStateIndex];
            // The ProcessState is created on the first call only, stored in the implementation
            // variable and added as an execution property, so later calls and OnStateComplete see
            // the same object.
            ProcessState processState = context.GetValue(processStateVariable);
            if (processState == null)
            {
                processState = new ProcessState() { SwimlanesBookmark = new Dictionary<string, Bookmark>() };
                context.SetValue(processStateVariable, processState);
                context.Properties.Add("BPM.NET.Activities.Process.ProcessState", processState);
            }

            if (processState.ProcessBookmark == null)
            {
                // A single process bookmark is created per instance; MultipleResume keeps it alive
                // across every completion reported to OnStateComplete.
                processState.ProcessBookmark = context.CreateBookmark(OnStateComplete, BookmarkOptions.MultipleResume);
            }

            // Swimlane ids are the numeric strings assigned in TraverseSwimlanes.
            string swimlaneId = (execSwimlaneAction.Handler as InternalSwimlane).InternalId;

            // A swimlane with a stored bookmark is resumed with the activity's id instead of being
            // scheduled again; otherwise its action is scheduled with that id as the argument.
            if (processState.SwimlanesBookmark.ContainsKey(swimlaneId))
            {   // the swimlane has some activities still executing
                Bookmark bookmark = processState.SwimlanesBookmark[swimlaneId];
                context.ResumeBookmark(bookmark, internalActivity.InternalId);
            }
            else
            {
                context.ScheduleAction(
                  execSwimlaneAction,
                  internalActivity.InternalId,
                  null,
                  null);
            }
        }

        /// <summary>
        /// Updates the running splits collection and returns
        /// the count of running branches for the
        /// given split branch.
        /// </summary>
        private int UpdateRunningSplits(NativeActivityContext context, InternalSplit internalSplit)
        {
            // Pre-decrement returns the remaining count; for example, 2 becomes 1, and 1 is
            // returned and stored.
            var splits = this.currentRunningSplits.Get(context);

            // get the existing count
            var count = splits[internalSplit.InternalId];

            // update the running branch count
            splits[internalSplit.InternalId] = --count;

            // re-set the value
            this.currentRunningSplits.Set(context, splits);

            return count;
        }

        /// <summary>
        /// Gives each list position an id built from the root and that position, so ids and the
        /// indexes in ProcessStates match. Both clearing passes have just emptied every id, so an
        /// id found here means the same activity is listed twice.
        /// </summary>
        private void MarkStatesViaChildren(NativeActivityMetadata metadata, Collection<ActivityBase> states)
        {
            if (states.Count > 0)
            {
                for (int index = 0; index < states.Count; index++)
                {
                    var state = states[index];

                    // if the state does not have an id, then
                    // we need to generate one.  However, if
                    // it already has an id, this means the
                    // state is being added a second time.
                    //
                    // Nodes can only be added to the tree once.
                    if (string.IsNullOrEmpty(state.InternalId))
                    {
                        // Index 0 yields the id for the first listed activity, index 1 the second,
                        // and so on.
                        state.InternalId = ActivityIdHelper.GenerateStateId(Start.RootId, index);
                        state.ProcessName = this.DisplayName;
                    }
                    else
                    {
                        var error = new ValidationError(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                SR.StateCannotBeAddedTwice,
                                state.DisplayName),
                            false); // no continue
                        metadata.AddValidationError(error);
                    }
                }
            }
        }

        private static void MarkStateViaTransition(ActivityBase state)
        {
            state.Reachable = true;
        }

        /// <summary>
        /// Plain transitions are numbered by their own index; typed trigger transitions continue
        /// after them, so a state with two transitions and two typed triggers gets indexes 0, 1, 2
        /// and 3. Triggers without a type or transition use no index, and states without an id get
        /// no transition ids.
        /// </summary>
        private static void MarkTransitionsInState(ActivityBase state)
        {
            if (state.Transitions.Count > 0)
            {
                for (int index = 0; index < state.Transitions.Count; index++)
                {
                    var transition = state.Transitions[index];

                    // states may be "not reached" due to a
                    // split and join (i.e. ... not reached due to
                    // no transitions from States preceding split
                    // satisfied.
                    if (!string.IsNullOrEmpty(state.InternalId))
                    {
                        transition.InternalId = ActivityIdHelper.GenerateTransitionId(state.InternalId, index);
                    }
                }
            }
            if (state is TriggerActivityBase)
            {
                var index = state.Transitions.Count;
                foreach (var trigger in (state as TriggerActivityBase).Triggers)
                {
                    var transition = trigger.Transition;
                    if (trigger.TriggerType.HasValue && transition != null)
                    {
                        if (!string.IsNullOrEmpty(state.InternalId))
                        {
                            transition.InternalId = ActivityIdHelper.GenerateTransitionId(state.InternalId, index++);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Spreads split nesting along a transition: the target of a split belongs to that split,
        /// the target of a join returns to the split enclosing the join's split, and any other
        /// target inherits the source's split. A join also records itself on its split as the
        /// partner that End-completed branches start.
        /// </summary>
        private static void MarkStatePrecedingSplit(NativeActivityMetadata metadata, Transition transition)
        {
            // A transition without a target has nothing to mark; ValidateTransitions reports it.
            if (transition.Target == null)
            {
                return;
            }

            var isSourceSplit = transition.Source is Split;
            var isSourceJoin = transition.Source is Join;
            if (isSourceSplit)
            {
                transition.Target.InternalActivity.PrecedingSplit = transition.Source.InternalActivity as InternalSplit;
            }
            else
            {
                if (isSourceJoin)
                {
                    if (transition.Source.InternalActivity.PrecedingSplit == null)
                    {
                        metadata.AddValidationError(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                SR.JoinMustHavePrecedingSplit,
                                transition.Source.DisplayName));
                    }
                    else
                    {
                        transition.Source.InternalActivity.PrecedingSplit.PartnerJoinInternalId = transition.Source.InternalId;

                        // A target that already belongs to a split other than the enclosing one
                        // would be completing two different flows, so that target is reported
                        // instead of reassigned.
                        if (transition.Target.InternalActivity.PrecedingSplit != null && transition.Target.InternalActivity.PrecedingSplit != transition.Source.InternalActivity.PrecedingSplit.PrecedingSplit)
                        {
                            metadata.AddValidationError(
                               string.Format(
                                   CultureInfo.CurrentCulture,
                                   SR.EndActivityCannotBeUsedToCompleteBothSplitBranchAndNormalProcess));
                        }
                        else
                        {
                            transition.Target.InternalActivity.PrecedingSplit = transition.Source.InternalActivity.PrecedingSplit.PrecedingSplit;
                        }
                    }
                }
                else
                {
                    transition.Target.InternalActivity.PrecedingSplit = transition.Source.InternalActivity.PrecedingSplit;
                }
            }
        }

        /// <summary>
        /// Calls the states action once with the whole list, duplicates included, then stamps each
        /// distinct state with the current pass and calls the per-state action on it.
        /// </summary>
        private void TraverseStates(
            Action<NativeActivityMetadata, Collection<ActivityBase>> actionForStates,
            Action<NativeActivityMetadata, ActivityBase> actionForTransitions,
            NativeActivityMetadata metadata)
        {
            if (actionForStates != null)
            {
                actionForStates(metadata, this.activitiesOfAllSwimlanes);
            }

            var passNumber = this.PassNumber;
            foreach (var state in this.activitiesOfAllSwimlanes.Distinct())
            {
                state.PassNumber = passNumber;

                if (actionForTransitions != null)
                {
                    actionForTransitions(metadata, state);
                }
            }
        }

        /// <summary>
        /// Numbers the distinct swimlanes 0, 1, 2 and so on in order, and appends their activities
        /// to the flat list that every pass reads.
        /// </summary>
        private void TraverseSwimlanes()
        {
            var counter = 0;

            var swimlanes = this.Swimlanes.Distinct();
            foreach (var swimlane in swimlanes)
            {
                swimlane.InternalSwimlane.InternalId = counter.ToString();
                counter++;

                var activities = swimlane.Activities;
                foreach (var activity in activities)
                {
                    this.activitiesOfAllSwimlanes.Add(activity);
                }
            }
        }

        /// <summary>
        /// Walks the tree using action on state or transition.
        /// </summary>
        /// <param name="metadata">
        /// Cache metadata.  Used to report validation errors.
        /// </param>
        /// <param name="actionForState">
        /// The action for state.
        /// </param>
        /// <param name="actionForTransition">
        /// The action to be called for Transition or for TriggerTransition.
        /// </param>
        private void TraverseViaTransitions(
            Action<NativeActivityMetadata, ActivityBase> actionForState,
            Action<NativeActivityMetadata, Transition> actionForTransition,
            NativeActivityMetadata metadata)
        {
            // An explicit stack gives an iterative depth-first walk, so deep graphs use no
            // recursion.
            var stack = new Stack<ActivityBase>();

            var cntStarts = this.activitiesOfAllSwimlanes.Count(p => p is Start);
            // With zero or several Start activities no walk happens; ValidateStateMachine reports
            // that case.
            if (cntStarts == 1)
            {
                var start = this.activitiesOfAllSwimlanes.Where(p => p is Start).Single();
                stack.Push(start);

                var passNumber = this.PassNumber;
                while (stack.Count > 0)
                {
                    var currentState = stack.Pop();

                    // Null targets and states already stamped in this pass are skipped, so loops
                    // in the graph end.
                    if (currentState != null && currentState.PassNumber != passNumber)
                    {
                        currentState.PassNumber = passNumber;

                        if (actionForState != null)
                        {
                            actionForState(metadata, currentState);
                        }

                        // find the next state
                        foreach (var transition in currentState.Transitions)
                        {
                            if (actionForTransition != null)
                            {
                                // The transition action runs for every outgoing transition of a
                                // visited state, even when its target was already visited.
                                actionForTransition(metadata, transition);
                            }

                            stack.Push(transition.Target);
                        }

                        if (currentState is TriggerActivityBase)
                        {
                            foreach (var trigger in (currentState as TriggerActivityBase).Triggers)
                            {
                                // Only triggers with a type and a transition lead onward, as in
                                // the numbering and the validation.
                                if (trigger.TriggerType.HasValue && trigger.Transition != null)
                                {
                                    if (actionForTransition != null)
                                    {
                                        actionForTransition(metadata, trigger.Transition);
                                    }

                                    stack.Push(trigger.Transition.Target);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ValidateStateMachine(NativeActivityMetadata metadata)
        {
            var countStarts = this.activitiesOfAllSwimlanes.Count(p => p is Start);
            if (countStarts != 1)
            {
                metadata.AddValidationError(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        SR.OneAndOnlyOneStartNode,
                        this.DisplayName));
            }
        }

        /// <summary>
        /// Checks each reachable state, picking the rule set by kind: typed triggers, tracking
        /// points, or ordinary transition rules. Unreachable states are skipped here, and their
        /// transitions are checked by the caller instead.
        /// </summary>
        private static void ValidateStates(NativeActivityMetadata metadata, Collection<ActivityBase> states)
        {
            foreach (var state in states)
            {
                // if there is a validation error, a start node could be "unreachable",
                // since it's the head of the list.
                if (!state.Reachable)
                {
                    continue;
                }

                // For State, it is possible to have transintions and triggers at the same time, here we check the triggers (the most complex ones)
                if (state is TriggerActivityBase)
                {
                    var triggerState = state as TriggerActivityBase;
                    // Triggers without a type take no part in any check.
                    var triggers = triggerState.Triggers.Where(p => p.TriggerType.HasValue).ToList();
                    if (triggers.Count > 0)
                    {
                        // Only the first failing rule is reported, in this order: missing event,
                        // missing transition, conditional trigger transition, then more than one
                        // unconditional plain transition.
                        if (triggers.Any(p => p.Event == null))
                        {
                            metadata.AddValidationError(new ValidationError(string.Format(CultureInfo.CurrentCulture, SR.TriggerEventCannotBeNull, state.DisplayName)));
                        }
                        else
                            if (triggers.Any(p => p.Transition == null))
                            {
                                metadata.AddValidationError(new ValidationError(string.Format(CultureInfo.CurrentCulture, SR.TriggerTransitionCannotBeNull, state.DisplayName)));
                            }
                            else
                                if (triggers.Any(p => p.Transition.IsConditional))
                                {
                                    metadata.AddValidationError(new ValidationError(string.Format(CultureInfo.CurrentCulture, SR.TriggerTransitionConditionMustBeUnconditional, state.DisplayName)));
                                }
                                else
                                {
                                    if (state.Transitions.Count(p => !p.IsConditional) > 1)
                                    {
                                        metadata.AddValidationError(new ValidationError(string.Format(CultureInfo.CurrentCulture, SR.OnlySplitCanHaveMoreThanOneUnconditionalTransition, state.DisplayName)));
                                    }
                                }
                    }
                    else
                        ValidateStateTransitions(metadata, state);
                }
                else
                    if (state.GetType().IsGenericType && state.GetType().GetGenericTypeDefinition() == typeof(TrackingPoint<>))
                    {
                        // A generic TrackingPoint's TrackingData is read by reflection; each entry
                        // whose expression result type differs from its declared type is reported,
                        // and its transitions are checked only when no entry mismatched.
                        bool hasTypeErrors = false;
                        var type = state.GetType();
                        var property = type.GetProperty("TrackingData");
                        var trackingData = (Collection<TrackingPointData>)property.GetValue(state, null);
                        foreach (var data in trackingData)
                        {
                            if (data.Expression != null && data.Expression.ResultType != data.Type)
                            {
                                metadata.AddValidationError(new ValidationError(string.Format(CultureInfo.CurrentCulture, SR.TrackingPointTTypeMismatch, state.DisplayName, data.Name)));
                                hasTypeErrors = true;
                            }
                        }
                        if (!hasTypeErrors)
                            ValidateStateTransitions(metadata, state);
                    }
                    else
                    {
                        ValidateStateTransitions(metadata, state);
                    }
            }
        }

        /// <summary>
        /// End needs no transitions. Any other state needs at least one, and exactly one
        /// unconditional transition unless it is a Split; for example, a Split with three
        /// unconditional transitions passes, while another kind with two is reported.
        /// </summary>
        private static void ValidateStateTransitions(NativeActivityMetadata metadata, ActivityBase state)
        {
            // the end state does not have any transitions.
            if (state is End)
            {
                // nothing to validate, just return
                return;
            }

            if (!state.Transitions.Any())
            {
                // A State gets a message that also allows a trigger; other kinds get the plain
                // transition message.
                if (state is State)
                    metadata.AddValidationError(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            SR.StateMustHaveTransitionOrTrigger,
                            state.DisplayName));
                else
                    metadata.AddValidationError(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            SR.StateMustHaveTransition,
                            state.DisplayName));
            }
            else
            {
                // count the unconditional transitions
                var unconditionalTransitions = state.Transitions.Count(p => !p.IsConditional);
                if (unconditionalTransitions == 0)
                {
                    metadata.AddValidationError(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            SR.AtLeastOneUnconditionalTransition,
                            state.DisplayName));
                }
                else
                    if (unconditionalTransitions > 1 && !(state is Split))
                    {
                        metadata.AddValidationError(
                            string.Format(CultureInfo.CurrentCulture,
                                SR.OnlySplitCanHaveMoreThanOneUnconditionalTransition,
                                state.DisplayName)
                            );
                    }
            }
        }

        /// <summary>
        /// Claims each plain and typed trigger transition for this state by setting its Source. A
        /// Source that is already set means another state owns the same transition, since both
        /// clearing passes emptied every Source first.
        /// </summary>
        private static void ValidateTransitions(NativeActivityMetadata metadata, ActivityBase currentState)
        {
            var transitions = new List<Transition>();
            transitions.AddRange(currentState.Transitions);
            if (currentState is TriggerActivityBase)
            {
                foreach (var trigger in (currentState as TriggerActivityBase).Triggers)
                {
                    if (trigger.TriggerType.HasValue && trigger.Transition != null)
                        transitions.Add(trigger.Transition);
                }
            }
            foreach (Transition transition in transitions)
            {
                if (transition.Source != null)
                {
                    metadata.AddValidationError(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            SR.TransitionCannotBeAddedTwice,
                            transition.DisplayName,
                            currentState.DisplayName,
                            transition.Source.DisplayName));
                }
                else
                {
                    // An End source is reported, yet the transition is still claimed, so the later
                    // checks on it still run.
                    if (currentState is End)
                    {
                        metadata.AddValidationError(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                SR.TransitionSourceCannotBeEnd,
                                transition.DisplayName,
                                currentState.DisplayName));
                    }

                    // Add the source
                    transition.Source = currentState;

                    // Validate the target is not null and does not
                    // point to start.
                    if (transition.Target == null)
                    {
                        metadata.AddValidationError(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                SR.TransitionTargetCannotBeNull,
                                transition.DisplayName,
                                currentState.DisplayName));
                    }
                    else
                    {
                        if (transition.Target is Start)
                        {
                            metadata.AddValidationError(
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    SR.TransitionTargetCannotBeStart,
                                    transition.DisplayName,
                                    currentState.DisplayName));
                        }
                        else if (string.IsNullOrEmpty(transition.Target.InternalId))
                        {
                            metadata.AddValidationError(
                                string.Format(
                                    CultureInfo.CurrentCulture,
                                    SR.StateNotBelongToAnyParent,
                                    transition.DisplayName,
                                    transition.Target.DisplayName));
                        }
                    }
                }
            }
        }

        protected override bool CanInduceIdle
        {
            // True because Execute creates bookmarks, which the workflow runtime allows only for
            // activities that can induce idle.
            get
            {
                return true;
            }
        }
    }
}
