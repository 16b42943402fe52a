/*
 * Wraps the host application for plugins: project watcher, project manager and closing events are
 * forwarded as plain EventHandler events, and registered state sequences are run one at a time. A
 * sequence asks to run by raising WantsToStart; if no sequence is running, its data is kept and
 * ApplicationStateSequenceController steps through its states. Each state change reported by the
 * controller finishes the old state, swaps the permitted layouts, switches layout and begins the
 * new state. When the controller finishes, the service falls back to DefaultState. Initialize must
 * run before any state is set, because layoutService and the controller are only assigned there.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ApplicationService : IApplicationService
    {
        #region Fields

        IPerseusApplication Application { get; set; }

        /// <summary>
        /// Holds the sequences whose WantsToStart is subscribed; AddStateSequence rejects
        /// duplicates, so each sequence is subscribed once.
        /// </summary>
        IList<IApplicationStateSequence> stateSequences = new List<IApplicationStateSequence>();
        ILayoutService layoutService;

        IConfigurationManager configurationManager;

        ApplicationStateSequenceController sequenceController;

        #endregion

        #region CoreServices

        public ApplicationService(IPerseusApplication application)
        {
            this.Application = application;
        }

        public void Initialize()
        {
            layoutService = Application.ServiceContainer.GetService<ILayoutService>();
            configurationManager = Application.ConfigurationManager;

            sequenceController = new ApplicationStateSequenceController();
            sequenceController.CurrentStateChanged += new EventHandler<CurrentApplicationStateEventArgs>(sequenceController_CurrentStateChanged);
            sequenceController.Finished += new EventHandler(sequenceController_Finished);
            // CurrentProject stays null until the first ProjectChanged, which sets it to an
            // adapter around the new project.
            CurrentProject = null;

            Application.ProjectWatcher.ProjectChanging += new EventHandler<ProjectChangeEventArgs>(ProjectWatcher_ProjectChanging);
            Application.ProjectWatcher.ProjectChanged += new EventHandler<ProjectChangeEventArgs>(ProjectWatcher_ProjectChanged);

            Application.ProjectManager.CurrentProjectHasBeenSaved += new EventHandler<CurrentProjectHasBeenSavedEventArgs>(ProjectManager_CurrentProjectHasBeenSaved);
            Application.ProjectManager.CurrentProjectWillBeSaved += new EventHandler<CurrentProjectWillBeSavedEventArgs>(ProjectManager_CurrentProjectWillBeSaved);

            Application.Closing += new EventHandler(Application_Closing);
        }

        void ProjectManager_CurrentProjectWillBeSaved(object sender, CurrentProjectWillBeSavedEventArgs e)
        {
            Log.Write("ApplicationService.CurrentProjectWillBeSaved", LogSeverity.Debug, "Developer1");
            // The host's event args are dropped; plugins receive only the sender.
            CurrentProjectWillBeSaved.InvokeWithExceptionLogging(this);
        }

        void ProjectManager_CurrentProjectHasBeenSaved(object sender, CurrentProjectHasBeenSavedEventArgs e)
        {
            Log.Write("ApplicationService.CurrentProjectHasBeenSaved", LogSeverity.Debug, "Developer1");
            CurrentProjectHasBeenSaved.InvokeWithExceptionLogging(this);
        }

        void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            // CurrentProject is replaced before CurrentProjectChanged is raised, so handlers
            // already see the new adapter.
            this.CurrentProject = Adapters.CreateAdapter(e.NewProject);
            CurrentProjectChanged.InvokeWithExceptionLogging(this);
            Log.Write("ApplicationService.CurrentProjectChanged", LogSeverity.Debug, "Developer1");
        }

        void ProjectWatcher_ProjectChanging(object sender, ProjectChangeEventArgs e)
        {
            CurrentProjectChanging.InvokeWithExceptionLogging(this);
            Log.Write("ApplicationService.CurrentProjectChanging", LogSeverity.Debug, "Developer1");
        }

        void Application_Closing(object sender, EventArgs e)
        {
            Closing.InvokeWithExceptionLogging(this);
        }

        public event EventHandler Closing;
        #endregion

        #region Project

        public IProject CurrentProject { get; private set; }

        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;
        #endregion

        #region IApplication

        public Version Version
        {
            get
            {
                return Application.PerseusApplicationInfo.Version;
            }
        }

        public Version PluginInterfaceVersion
        {
            get
            {
                // Fixed plugin interface version, independent of the host's Version.
                return new Version(2, 5);
            }
        }

        #endregion

        #region StateHandling

        public IApplicationState DefaultState
        {
            get
            {
                return defaultState;
            }
            set
            {
                // Assigning the same value does nothing. A new non-null default becomes current
                // only when no state is active, so replacing it while a sequence runs leaves the
                // current state alone.
                if (defaultState != value)
                {
                    defaultState = value;
                    if (defaultState != null && CurrentState == null)
                        SetCurrentState(defaultState, false, false, false);
                }
            }
        }

        /// <summary>
        /// Moves to a new state in a fixed order: the old state gets OnFinish and loses its
        /// permitted layouts, the field changes and CurrentStateChanged fires, then the new state's
        /// layouts are permitted, one is switched to, and OnBegin runs last.
        /// </summary>
        private void SetCurrentState(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            // Passing the already current state does nothing and raises no event.
            if (currentState != state)
            {
                if (currentState != null)
                {
                    currentState.OnFinish(isUndo);
                    if (currentState.Layouts != null)
                        layoutService.RemoveFromPermittedLayouts(currentState.Layouts);
                }
                currentState = state;
                OnCurrentStateChanged();
                if (currentState != null)
                {
                    if (currentState.Layouts != null)
                        layoutService.AddToPermittedLayouts(currentState.Layouts);

                    // For example, a state with Layouts [A, B] permits both and shows A; with null
                    // or empty Layouts the service's DefaultLayout is shown.
                    if (currentState.Layouts != null && currentState.Layouts.Count > 0)
                        layoutService.SwitchToLayout(currentState.Layouts[0]);
                    else
                        layoutService.SwitchToLayout(layoutService.DefaultLayout);
                    
                    // CurrentData is the data handed over by the sequence that asked to start, set
                    // in sequence_WantsToStart.
                    currentState.OnBegin(CurrentData, hasPrev, hasNext, isUndo);
                }
            }
        }

        IApplicationState defaultState;

        IApplicationState currentState;

        public IApplicationState CurrentState
        {
            get
            {
                return currentState;
            }
        }

        /// <summary>
        /// Data given with WantsToStart by the running sequence; cleared after the sequence
        /// finishes.
        /// </summary>
        IApplicationData CurrentData { get; set; }

        public IApplicationStateSequence CurrentSequence
        {
            get
            {
                return currentSequence;
            }
            private set
            {
                if (currentSequence != value)
                {
                    // Callers in this class reach this only from the Finished handler, when the
                    // controller is already at index -1, so clearing its Sequence raises no second
                    // Finished.
                    if (currentSequence != null)
                        sequenceController.Sequence = null;
                    currentSequence = value;
                    if (currentSequence != null)
                    {
                        sequenceController.Sequence = currentSequence;
                        // Start throws NotSupportedException for a sequence with no states; by
                        // then currentSequence has already been assigned.
                        sequenceController.Start();
                    }
                    else
                    {
                        // With no sequence running, the default state (possibly null) becomes
                        // current.
                        SetCurrentState(DefaultState, false, false, false);
                    }
                    OnCurrentSequenceChanged();
                }
            }
        }

        IApplicationStateSequence currentSequence;

        void sequenceController_CurrentStateChanged(object sender, CurrentApplicationStateEventArgs e)
        {
            // The controller's steps drive this service's state, along with the controller's
            // prev/next flags and undo flag.
            SetCurrentState(e.State, e.HasPrev, e.HasNext, e.IsUndo);
        }

        void sequenceController_Finished(object sender, EventArgs e)
        {
            // Clearing the sequence first switches to DefaultState; the data is cleared only
            // afterwards.
            CurrentSequence = null;
            CurrentData = null;
        }

        void sequence_WantsToStart(object sender, ApplicationDataEventArgs e)
        {
            // While a sequence runs, requests from other sequences are ignored. A sender that is
            // not an IApplicationStateSequence casts to null, so no sequence starts, although its
            // data is stored.
            if (CurrentSequence == null)
            {
                CurrentData = e.Data;
                CurrentSequence = sender as IApplicationStateSequence;
            }
        }

        public void AddStateSequence(IApplicationStateSequence sequence)
        {
            if (stateSequences.Contains(sequence))
                throw new ArgumentException("Given sequence is already in the list!");
            stateSequences.Add(sequence);
            sequence.WantsToStart += new EventHandler<ApplicationDataEventArgs>(sequence_WantsToStart);
        }

        public void RemoveStateSequence(IApplicationStateSequence sequence)
        {
            if (!stateSequences.Contains(sequence))
                throw new ArgumentException("Given sequence is not in the list!");
            // A new delegate instance removes the earlier subscription, because delegates compare
            // equal by target and method.
            sequence.WantsToStart -= new EventHandler<ApplicationDataEventArgs>(sequence_WantsToStart);
            stateSequences.Remove(sequence);
        }

        public event EventHandler CurrentStateChanged;
        public event EventHandler CurrentSequenceChanged;
        public event EventHandler CurrentProjectWillBeSaved;
        public event EventHandler CurrentProjectHasBeenSaved;

        private void OnCurrentStateChanged()
        {
            EventHandler local = CurrentStateChanged;
            if (local != null)
                local(this, EventArgs.Empty);
        }

        private void OnCurrentSequenceChanged()
        {
            EventHandler local = CurrentSequenceChanged;
            if (local != null)
                local(this, EventArgs.Empty);
        }

        private void OnCurrentProjectWillBeSaved()
        {
            EventHandler local = CurrentProjectWillBeSaved;
            if (local != null)
                local(this, EventArgs.Empty);
        }

        private void OnCurrentProjectSaved()
        {
            EventHandler local = CurrentProjectHasBeenSaved;
            if (local != null)
                local(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Returns 0 when the host has no current project.
        /// </summary>
        public long GetAvailableDiskSpace()
        {
            long diskSpace = 0;
            if (Application.ProjectManager.CurrentProject != null)
                diskSpace = Application.ProjectManager.CurrentProject.GetAvailableDiskSpace();
            return diskSpace;
        }

        public T GetSettings<T>()
        {
            return configurationManager.GetSettings<T>();
        }
    }

    /// <summary>
    /// Walks a sequence's states by index, listening to Next, Prev and Cancel only on the current
    /// state and reporting each change. When the walk ends it raises Finished after reporting a
    /// null state.
    /// </summary>
    internal class ApplicationStateSequenceController
    {
        IApplicationStateSequence sequence;
        IApplicationState currentState;
        /// <summary>
        /// -1 means no state is active, either before Start or after the sequence ended.
        /// </summary>
        int currentStateIndex = -1;

        public ApplicationStateSequenceController() { }

        /// <summary>
        /// Sequence must be set first; the walk always begins at index 0 and is not marked as undo.
        /// </summary>
        public void Start()
        {
            if (Sequence.States.Count == 0)
                throw new NotSupportedException("Sequence must contain at least one state!");
            SetCurrentState(0, false);
        }

        public IApplicationStateSequence Sequence
        {
            get
            {
                return sequence;
            }
            set
            {
                if (sequence != value)
                {
                    // Replacing a sequence that is being walked ends it as an undo and raises
                    // Finished before the new sequence is stored. The new sequence does not start
                    // until Start is called.
                    if (CurrentStateIndex >= 0)
                    {
                        SetCurrentState(-1, true);
                        OnFinished();
                    }
                    this.sequence = value;
                }
            }
        }

        private void SetCurrentState(int index, bool isUndo)
        {
            // The old state is unsubscribed before the new one is subscribed, so a state listed
            // twice, as in [S, S], never holds two sets of handlers.
            if (currentState != null)
            {
                currentState.Next -= new EventHandler(currentState_Next);
                currentState.Prev -= new EventHandler(currentState_Prev);
                currentState.Cancel -= new EventHandler(currentState_Cancel);
            }
            if (index >= 0)
            {
                this.currentStateIndex = index;
                this.currentState = Sequence.States[index];
                currentState.Next += new EventHandler(currentState_Next);
                currentState.Prev += new EventHandler(currentState_Prev);
                currentState.Cancel += new EventHandler(currentState_Cancel);
                // For example, with 3 states, index 0 gives hasPrev false and hasNext true, and
                // index 2 gives true and false.
                OnCurrentStateChanged(currentState, currentStateIndex > 0, currentStateIndex < Sequence.States.Count - 1, isUndo);
            }
            else
            {
                this.currentStateIndex = -1;
                this.currentState = null;
                OnCurrentStateChanged(null, false, false, isUndo);
            }
        }

        public IApplicationState CurrentState
        {
            get { return currentState; }
        }

        public int CurrentStateIndex
        {
            get { return currentStateIndex; }
        }

        void currentState_Next(object sender, EventArgs e)
        {
            // Next on the last state, such as index 2 of 3, ends the sequence without undo;
            // otherwise it advances one step.
            if (CurrentStateIndex >= Sequence.States.Count - 1)
            {
                SetCurrentState(-1, false);
                OnFinished();
            }
            else
            {
                SetCurrentState(CurrentStateIndex + 1, false);
            }
        }

        void currentState_Prev(object sender, EventArgs e)
        {
            // Prev on the first state ends the sequence as an undo; otherwise it steps back one,
            // also as an undo.
            if (CurrentStateIndex == 0)
            {
                SetCurrentState(-1, true);
                OnFinished();
            }
            else
            {
                SetCurrentState(CurrentStateIndex - 1, true);
            }
        }

        void currentState_Cancel(object sender, EventArgs e)
        {
            // Cancel ends the sequence from any index and counts as an undo.
            SetCurrentState(-1, true);
            OnFinished();
        }

        public event EventHandler<CurrentApplicationStateEventArgs> CurrentStateChanged;
        
        public event EventHandler Finished;

        private void OnCurrentStateChanged(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            EventHandler<CurrentApplicationStateEventArgs> local = CurrentStateChanged;
            if (local != null)
                local(this, new CurrentApplicationStateEventArgs(state, hasPrev, hasNext, isUndo));
        }

        protected void OnFinished()
        {
            EventHandler local = Finished;
            if (local != null)
                local(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reports a state change to ApplicationService. State is null when a sequence has ended,
    /// HasPrev and HasNext come from the state's index, and IsUndo is true for Prev, Cancel or a
    /// sequence replaced mid-run.
    /// </summary>
    public class CurrentApplicationStateEventArgs : EventArgs
    {
        public CurrentApplicationStateEventArgs(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            this.State = state;
            this.HasPrev = hasPrev;
            this.HasNext = hasNext;
            this.IsUndo = isUndo;
        }

        public IApplicationState State { get; private set; }

        public bool HasPrev { get; private set; }

        public bool HasNext { get; private set; }

        public bool IsUndo { get; private set; }
    }
}
