/*
 * Decides which layout is active and holds the panel visibility and expansion state the window
 * binds to. ProceedToLayout, ReturnFromLayout and SwitchToLayout edit a history list, and
 * AddToPermittedLayouts and RemoveFromPermittedLayouts edit the list of allowed layouts; each of
 * these five ends by recomputing ActualLayout. Changing ActualLayout calls Finish on the old
 * layout and Begin on the new one, each with a short-lived LayoutPanelsSwitcher that forwards
 * reads and writes back to this service's panel properties. Those panel properties raise
 * PropertyChanged when they change, so bindings follow whatever the layouts set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class LayoutService : ILayoutService, INotifyPropertyChanged
    {
        private IPerseusApplication application; // service container used to gain access to other application services

        /// <summary>
        /// Navigation history, oldest first. The same layout may appear more than once, and entries
        /// leave only through ReturnFromLayout or SwitchToLayout.
        /// </summary>
        private IList<ILayout> layoutHistory = new List<ILayout>();
        /// <summary>
        /// Backing field for ActualLayout; null until the first update, and null again if nothing
        /// is permitted and DefaultLayout is null.
        /// </summary>
        private ILayout actualLayout;
        /// <summary>
        /// Starts true; layouts can flip it through the switcher's CanChangeProject during Begin or
        /// Finish.
        /// </summary>
        private bool canChangeProject = true;
        /// <summary>
        /// Fallback used only when no layout is permitted.
        /// </summary>
        private ILayout defaultLayout;
        /// <summary>
        /// Named layout slots that other code sets; this class only stores them, and none of them
        /// is consulted when the active layout is picked.
        /// </summary>
        private ILayout alignmentLayout;
        private ILayout globalAlignmentLayout;
        private ILayout fineAlignmentLayout;
        private ILayout manualStitchAlignmentLayout;
        private ILayout liveImagingLayout;
        private ILayout holderAlignmentLayout;
        private ILayout zStackViewerLayout;
		/// <summary>
		/// Layouts currently allowed to become active, in insertion order. Duplicates are kept, and
		/// the first entry is the fallback when no history entry is permitted.
		/// </summary>
		private List<ILayout> permittedLayouts = new List<ILayout>();
        private Visibility alignmentSplitterVisibility = Visibility.Collapsed;   // Alignment View Layout
        private Visibility alignmentViewerVisibility = Visibility.Collapsed;     // Alignment View Layout
        private Visibility fineAlignmentControlsVisibility = Visibility.Collapsed;   // Fine Alignment View Layout
        private Visibility globalAlignmentViewerVisibility = Visibility.Collapsed;   // Global Alignment View Layout
        private Visibility holderAlignmentPaneVisibility = Visibility.Collapsed;     // Holder Alignment View Layout
		/// <summary>
		/// Left at the enum default, Visibility.Visible, as are the main controls and main viewer
		/// fields, so these three panels start shown while the others start collapsed.
		/// </summary>
		private Visibility jobControlVisibility;
        private Visibility liveImagingVisibility = Visibility.Collapsed;
        private Visibility mainControlsVisibility;
        private bool mainControlsIsExpanded = true;
        private Visibility mainViewerVisibility;
        private Visibility manualStitchAlignmentVisibility = Visibility.Collapsed;
        private bool microscopePanelIsExpanded = true;
        /// <summary>
        /// Stored request only; the MicroscopePanelVisibility getter also requires microscope
        /// controls to exist.
        /// </summary>
        private Visibility microscopePanelVisibility = Visibility.Collapsed;
        private Visibility miniViewerVisibility = Visibility.Collapsed;
        private Visibility pluginPanelVisibility = Visibility.Collapsed;
        private Visibility rangeEditPanelVisibility = Visibility.Collapsed;
        private Visibility zStackViewerVisibility = Visibility.Collapsed;

        /// <summary>
        /// Only stores the application; nothing is queried until a settings lock or microscope
        /// property is read.
        /// </summary>
        public LayoutService(IPerseusApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Nothing to prepare: all state comes from field initializers and the constructor, and
        /// ActualLayout stays null until the first history or permission change.
        /// </summary>
        public void Initialize()
        {

        }

        /// <summary>
        /// Pushes onto the history even when the layout is not permitted; it becomes active only
        /// once permitted and still the latest permitted entry. Example: history [A], permitted
        /// [A], ProceedToLayout(B) keeps A active until B is added to the permitted list.
        /// </summary>
        public void ProceedToLayout(ILayout layout)
        {
            layoutHistory.Add(layout);
            this.UpdateActualLayout();
        }

        /// <summary>
        /// Removes one occurrence only and ignores a layout that is not in the history, yet still
        /// recomputes. Example: history [A, B, A], returning from A leaves [A, B], so B becomes
        /// active if permitted.
        /// </summary>
        public void ReturnFromLayout(ILayout layout)
        {
            for (int i = layoutHistory.Count - 1; i >= 0; i--) // search from the end so that a layout repeated in the history is removed at its latest position
            {
                if (layoutHistory[i] == layout)
                {
                    layoutHistory.RemoveAt(i);
                    break;
                }
            }

            this.UpdateActualLayout();
        }

        /// <summary>
        /// Drops all history so the given layout is the only candidate; if it is not permitted, the
        /// first permitted layout or DefaultLayout is used instead.
        /// </summary>
        public void SwitchToLayout(ILayout layout)
        {
            layoutHistory.Clear();
            layoutHistory.Add(layout);
            this.UpdateActualLayout();
        }

        /// <summary>
        /// Appends without checking for duplicates, then recomputes, so a history entry that just
        /// became permitted can take over at once.
        /// </summary>
        public void AddToPermittedLayouts(IList<ILayout> layouts)
        {
			permittedLayouts.AddRange(layouts);
			this.UpdateActualLayout();
		}

        /// <summary>
        /// List.Remove drops only the first match per entry and ignores absent layouts, so a layout
        /// added twice stays permitted until removed twice.
        /// </summary>
        public void RemoveFromPermittedLayouts(IList<ILayout> layouts)
        {
            foreach (ILayout layout in layouts)
            {
                permittedLayouts.Remove(layout);
            }
            this.UpdateActualLayout();
        }

		/// <summary>
		/// Picks the active layout in three steps: the latest permitted history entry, else the
		/// first permitted layout, else DefaultLayout. Example: history [A, B, C] with permitted
		/// [X, B, A] gives B; with empty history it gives X; with nothing permitted it gives
		/// DefaultLayout. Assigning the layout that is already active runs no Finish or Begin, so
		/// repeated calls change nothing.
		/// </summary>
		private void UpdateActualLayout()
        {
            for (int i = layoutHistory.Count - 1; i >= 0; i--) // search from the end so that the latest permitted layout in the history is used
            {
                if (permittedLayouts.Contains(layoutHistory[i]))
                {
                    this.ActualLayout = layoutHistory[i];
                    return;
                }
            }

            if (permittedLayouts.Count > 0)
            {
                this.ActualLayout = permittedLayouts[0];
                return;
            }

            // DefaultLayout need not be in the permitted list and may be null, which leaves no
            // active layout.
            this.ActualLayout = this.DefaultLayout;
        }

        public bool CanChangeProject
        {
            get { return this.canChangeProject; }
            set
            {
                // Notifies only on an actual change.
                if (this.canChangeProject != value)
                {
                    this.canChangeProject = value;
                    this.OnPropertyChanged("CanChangeProject");
                }
            }
        }

        public IList<ILayout> PermittedLayouts
        {
            // Read-only wrapper over the live list: it reflects later adds and removes, but
            // callers cannot change permissions through it.
            get { return permittedLayouts.AsReadOnly(); }
        }

        /// <summary>
        /// The setter is private, so only UpdateActualLayout changes the active layout.
        /// </summary>
        public ILayout ActualLayout
        {
            get { return this.actualLayout; }
            private set
            {
                // Reference comparison; reassigning the same layout neither finishes nor restarts
                // it.
                if (this.actualLayout != value)
                {
                    // Finish runs while the field still holds the old layout, so code reading
                    // ActualLayout during Finish sees the layout being left.
                    if (this.actualLayout != null)
                    {
                        // Each call gets its own switcher, and its LayoutService is cleared right
                        // after, so a switcher is only usable during the Finish or Begin call it
                        // was passed to; afterwards its properties would dereference null.
                        LayoutPanelsSwitcher switcher = new LayoutPanelsSwitcher();
                        switcher.LayoutService = this;
                        actualLayout.Finish(switcher);
                        switcher.LayoutService = null;
                    }

                    this.actualLayout = value;

                    if (this.actualLayout != null)
                    {
                        LayoutPanelsSwitcher switcher = new LayoutPanelsSwitcher();
                        switcher.LayoutService = this;
                        // Begin runs after the field is updated, so ActualLayout already returns
                        // the new layout.
                        actualLayout.Begin(switcher);
                        switcher.LayoutService = null;
                    }

                    // Raised last, after Begin has set the panel visibilities, so listeners of
                    // ActualLayout see the panels already in their new state.
                    this.OnPropertyChanged("ActualLayout");
                }
            }
        }

        /// <summary>
        /// Plain storage with no notification; setting it does not recompute ActualLayout, and
        /// UpdateActualLayout reads it only as the last fallback.
        /// </summary>
        public ILayout DefaultLayout
        {
            get { return this.defaultLayout; }
            set { this.defaultLayout = value; }
        }
        public ILayout AlignmentLayout
        {
            get { return this.alignmentLayout; }
            set { this.alignmentLayout = value; }
        }
        public ILayout GlobalAlignmentLayout
        {
            get { return this.globalAlignmentLayout; }
            set { this.globalAlignmentLayout = value; }
        }
        public ILayout FineAlignmentLayout
        {
            get { return this.fineAlignmentLayout; }
            set { this.fineAlignmentLayout = value; }
        }
        public ILayout ManualStitchAlignmentLayout
        {
            get { return this.manualStitchAlignmentLayout; }
            set { this.manualStitchAlignmentLayout = value; }
        }
        public ILayout LiveImagingLayout
        {
            get { return this.liveImagingLayout; }
            set { this.liveImagingLayout = value; }
        }
        public ILayout HolderAlignmentLayout
        {
            get { return this.holderAlignmentLayout; }
            set { this.holderAlignmentLayout = value; }
        }
        public ILayout ZStackViewerLayout
        {
            get { return this.zStackViewerLayout; }
            set { this.zStackViewerLayout = value; }
        }

        // Alignment View Controls and Dialogs
        public bool TilesXYLocked
        {
            // Each access goes straight to the user interface settings, so nothing is cached here
            // and no PropertyChanged is raised when it changes.
            get { return this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TilesXYLocked; }
            set { this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TilesXYLocked = value; }
        }
        public bool TileHFWLocked 
        {
            // Same pass-through to the user interface settings as TilesXYLocked.
            get { return this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TileHFWLocked; }
            set { this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TileHFWLocked = value; }
        }
        public bool TotalHFWLocked 
        {
            // Same pass-through to the user interface settings as TilesXYLocked.
            get { return this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TotalHFWLocked; }
            set { this.application.ConfigurationManager.GetSettings<IUserInterfaceSettings>().TotalHFWLocked = value; }
        }
        /// <summary>
        /// This and the visibility and expansion properties after it raise PropertyChanged only
        /// when the stored value changes, so setting the same value twice notifies once.
        /// </summary>
        public Visibility AlignmentSplitterVisibility
        {
            get { return this.alignmentSplitterVisibility; }
            set
            {
                if (this.alignmentSplitterVisibility != value)
                {
                    this.alignmentSplitterVisibility = value;
                    this.OnPropertyChanged("AlignmentSplitterVisibility");
                }
            }
        }
        public Visibility AlignmentViewerVisibility
        {
            get { return this.alignmentViewerVisibility; }
            set
            {
                if (this.alignmentViewerVisibility != value)
                {
                    this.alignmentViewerVisibility = value;
                    this.OnPropertyChanged("AlignmentViewerVisibility");
                }
            }
        }
        public Visibility FineAlignmentControlsVisibility
        {
            get { return this.fineAlignmentControlsVisibility; }
            set
            {
                if (this.fineAlignmentControlsVisibility != value)
                {
                    this.fineAlignmentControlsVisibility = value;
                    this.OnPropertyChanged("FineAlignmentControlsVisibility");
                }
            }
        }
        public Visibility GlobalAlignmentViewerVisibility
        {
            get { return this.globalAlignmentViewerVisibility; }
            set
            {
                if (this.globalAlignmentViewerVisibility != value)
                {
                    this.globalAlignmentViewerVisibility = value;
                    this.OnPropertyChanged("GlobalAlignmentViewerVisibility");
                }
            }
        }
        public Visibility HolderAlignmentPaneVisibility
        {
            get { return this.holderAlignmentPaneVisibility; }
            set
            {
                if (this.holderAlignmentPaneVisibility != value)
                {
                    this.holderAlignmentPaneVisibility = value;
                    this.OnPropertyChanged("HolderAlignmentPaneVisibility");
                }
            }
        }

        // Job Control Layout Controls
        public Visibility JobControlVisibility
        {
            get { return this.jobControlVisibility; }
            set
            {
                if (this.jobControlVisibility != value)
                {
                    this.jobControlVisibility = value;
                    this.OnPropertyChanged("JobControlVisibility");
                }
            }
        }

        // Live Imaging Panel Visibility
        public Visibility LiveImagingVisibility
        {
            get { return this.liveImagingVisibility; }
            set
            {
                if (this.liveImagingVisibility != value)
                {
                    this.liveImagingVisibility = value;
                    this.OnPropertyChanged("LiveImagingVisibility");
                }
            }
        }

        // Left Panel Visibility (MainControlsPanel and MicroscopePanel) States
        public bool MainControlsIsExpanded
        {
            get { return this.mainControlsIsExpanded; }
            set
            {
                if (this.mainControlsIsExpanded != value)
                {
                    this.mainControlsIsExpanded = value;
                    this.OnPropertyChanged("MainControlsIsExpanded");
                }
            }
        }

        // MainControls Panel Visibility Control
        public Visibility MainControlsVisibility
        {
            get { return this.mainControlsVisibility; }
            set
            {
                if (this.mainControlsVisibility != value)
                {
                    this.mainControlsVisibility = value;
                    this.OnPropertyChanged("MainControlsVisibility");
                }
            }
        }

        // Main Viewer Visibility Control
        public Visibility MainViewerVisibility
        {
            get { return this.mainViewerVisibility; }
            set
            {
                if (this.mainViewerVisibility != value)
                {
                    this.mainViewerVisibility = value;
                    this.OnPropertyChanged("MainViewerVisibility");
                }
            }
        }

        // Manual Stitch Align Pane Visibility Control
        public Visibility ManualStitchAlignmentVisibility
        {
            get { return this.manualStitchAlignmentVisibility; }
            set
            {
                if (this.manualStitchAlignmentVisibility != value)
                {
                    this.manualStitchAlignmentVisibility = value;
                    this.OnPropertyChanged("ManualStitchAlignmentVisibility");
                }
            }
        }

        // Microscope Panel Visibility Controls
        public bool MicroscopePanelIsExpanded
        {
            get { return this.microscopePanelIsExpanded; }
            set
            {
                if (this.microscopePanelIsExpanded != value)
                {
                    this.microscopePanelIsExpanded = value;
                    this.OnPropertyChanged("MicroscopePanelIsExpanded");
                }
            }
        }
        public Visibility MicroscopePanelVisibility
        {
            // Reports Collapsed whenever no microscope control exists, whatever the stored value;
            // the stored value is kept and shows once controls exist. No event is raised when
            // controls appear or vanish, so bindings re-read this only after the setter changes
            // the stored value.
            get { return this.AllowMicroscopeControls ? this.microscopePanelVisibility : Visibility.Collapsed; }
            set
            {
                // Compares against the stored request, not the reported value: setting Visible
                // while no controls exist still raises PropertyChanged though the getter keeps
                // returning Collapsed.
                if (this.microscopePanelVisibility != value)
                {
                    this.microscopePanelVisibility = value;
                    this.OnPropertyChanged("MicroscopePanelVisibility");
                }
            }
        }

        // Mini Viewer Visibility Controls
        public Visibility MiniViewerVisibility
        {
            get { return this.miniViewerVisibility; }
            set
            {
                if (this.miniViewerVisibility != value)
                {
                    this.miniViewerVisibility = value;
                    this.OnPropertyChanged("MiniViewerVisibility");
                }
            }
        }

        // Plugin Controls Panel Visibility Controls
        public Visibility PluginPanelVisibility
        {
            get { return this.pluginPanelVisibility; }
            set
            {
                if (this.pluginPanelVisibility != value)
                {
                    this.pluginPanelVisibility = value;
                    this.OnPropertyChanged("PluginPanelVisibility");
                }
            }
        }

        // User Interface - Left Pane Controls
        public Visibility RangeEditPanelVisibility
        {
            get { return this.rangeEditPanelVisibility; }
            set
            {
                if (this.rangeEditPanelVisibility != value)
                {
                    this.rangeEditPanelVisibility = value;
                    this.OnPropertyChanged("RangeEditPanelVisibility");
                }
            }
        }

        // ZStack Viewer Visibility Controls
        public Visibility ZStackViewerVisibility
        {
            get { return this.zStackViewerVisibility; }
            set
            {
                // Unlike the other visibility setters this one has no equality check, so every
                // assignment raises PropertyChanged, including repeats of the same value.
                this.zStackViewerVisibility = value;
                this.OnPropertyChanged("ZStackViewerVisibility");
            }
        }

        public bool AllowMicroscopeControls
        {
            // Asks the plugin container on every read; true when at least one microscope control
            // is returned.
            get { return this.application.ServiceContainer.GetService<IUIPluginContainer>().GetControls<IMicroscopeControl>().Count > 0; }
        }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			// Copying the delegate first means an unsubscribe between the null check and the call
			// cannot leave a null handler to invoke.
			PropertyChangedEventHandler handler = this.PropertyChanged;

			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
    }

    /// <summary>
    /// Adapter passed to ILayout.Begin and Finish. Every property forwards to the attached
    /// LayoutService, so a layout's writes go through the service's setters and raise its
    /// PropertyChanged, and reads return the service's effective values.
    /// </summary>
    internal class LayoutPanelsSwitcher : ILayoutPanelsSwitcher
    {
        private LayoutService layoutService;

        public LayoutPanelsSwitcher()
        { }

        public LayoutService LayoutService
        {
            get { return layoutService; }
            set 
            {
                // The inequality check only skips a redundant store; ActualLayout sets this before
                // each Begin or Finish and resets it to null after.
                if (this.layoutService != value)
                {
                    this.layoutService = value;
                }
            }
        }

        public System.Windows.Visibility AlignmentSplitterVisibility { get { return this.LayoutService.AlignmentSplitterVisibility; } set { this.LayoutService.AlignmentSplitterVisibility = value; } }
        public System.Windows.Visibility AlignmentViewerVisibility { get { return this.LayoutService.AlignmentViewerVisibility; } set { this.LayoutService.AlignmentViewerVisibility = value; } }
        public System.Windows.Visibility FineAlignmentControlsVisibility { get { return this.LayoutService.FineAlignmentControlsVisibility; } set { this.LayoutService.FineAlignmentControlsVisibility = value; } }
        public System.Windows.Visibility GlobalAlignmentViewerVisibility { get { return this.LayoutService.GlobalAlignmentViewerVisibility; } set { this.LayoutService.GlobalAlignmentViewerVisibility = value; } }
        public System.Windows.Visibility HolderAlignmentPaneVisibility { get { return this.LayoutService.HolderAlignmentPaneVisibility; } set { this.LayoutService.HolderAlignmentPaneVisibility = value; } }
        public System.Windows.Visibility JobControlVisibility { get { return this.LayoutService.JobControlVisibility; } set { this.LayoutService.JobControlVisibility = value; } }
        public System.Windows.Visibility LiveImagingVisibility { get { return this.LayoutService.LiveImagingVisibility; } set { this.LayoutService.LiveImagingVisibility = value; } }
        public bool MainControlsIsExpanded { get { return this.LayoutService.MainControlsIsExpanded; } set { this.LayoutService.MainControlsIsExpanded = value; } }
        public System.Windows.Visibility MainControlsVisibility { get { return this.LayoutService.MainControlsVisibility; } set { this.LayoutService.MainControlsVisibility = value; } }
        public System.Windows.Visibility MainViewerVisibility { get { return this.LayoutService.MainViewerVisibility; } set { this.LayoutService.MainViewerVisibility = value; } }
        public System.Windows.Visibility ManualStitchAlignmentVisibility { get { return this.LayoutService.ManualStitchAlignmentVisibility; } set { this.LayoutService.ManualStitchAlignmentVisibility = value; } }
        public bool MicroscopePanelIsExpanded { get { return this.LayoutService.MicroscopePanelIsExpanded; } set { this.LayoutService.MicroscopePanelIsExpanded = value; } }
        /// <summary>
        /// Reads return the effective value, Collapsed without microscope controls, not necessarily
        /// the value last written.
        /// </summary>
        public System.Windows.Visibility MicroscopePanelVisibility { get { return this.LayoutService.MicroscopePanelVisibility; } set { this.LayoutService.MicroscopePanelVisibility = value; } }
        public System.Windows.Visibility MiniViewerVisibility { get { return this.LayoutService.MiniViewerVisibility; } set { this.LayoutService.MiniViewerVisibility = value; } }
        public System.Windows.Visibility PluginPanelVisibility { get { return this.LayoutService.PluginPanelVisibility; } set { this.LayoutService.PluginPanelVisibility = value; } }
        public System.Windows.Visibility RangeEditPanelVisibility { get { return this.LayoutService.RangeEditPanelVisibility; } set { this.LayoutService.RangeEditPanelVisibility = value; } }
        public System.Windows.Visibility ZStackViewerVisibility { get { return this.LayoutService.ZStackViewerVisibility; } set { this.LayoutService.ZStackViewerVisibility = value; } }
        /// <summary>
        /// Lets a layout lock or unlock project changes while it begins or finishes.
        /// </summary>
        public bool CanChangeProject { get { return this.LayoutService.CanChangeProject; } set { this.LayoutService.CanChangeProject = value; } }
    }
}
