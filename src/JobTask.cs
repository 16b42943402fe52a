/*
 * A job task's mutable status: display name, current activity, progress, state and time remaining,
 * plus an identifier fixed at construction. Each setter stores the value and raises that
 * property's own change event only when the new value differs from the stored one, so assigning
 * the same value twice raises at most one event.
 */
using System;
using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	public class JobTask : IJobTask
	{
		public JobTask()
		{
			// A fresh Guid per instance; the private setter means it never changes afterwards.
			Guid = Guid.NewGuid();

		}

		public Guid Guid { get; private set; }

		private string currentActivityDescription;

		public string CurrentActivityDescription
		{
			get { return currentActivityDescription; }
			set
			{
				if (currentActivityDescription != value)
				{
					currentActivityDescription = value;
					if (CurrentActivityDescriptionChanged != null)
					{
						CurrentActivityDescriptionChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler CurrentActivityDescriptionChanged;

		private string displayName;

		public string DisplayName
		{
			get { return displayName; }
			set
			{
				if (displayName != value)
				{
					displayName = value;
					if (DisplayNameChanged != null)
					{
						DisplayNameChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler DisplayNameChanged;

		private double? progress;
		public double? Progress
		{
			get { return progress; }
			set
			{
				// Lifted comparison on double?: null to null counts as equal and raises nothing,
				// while null to 0 counts as a change.
				if (progress != value)
				{
					progress = value;
					if (ProgressChanged != null)
					{
						ProgressChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler ProgressChanged;

		private JobState state;

		public JobState State
		{
			get { return state; }
			set
			{
				// Only a real transition notifies, which JobTaskService relies on when it
				// recomputes a layer's running flag from StateChanged.
				if (state != value)
				{
					state = value;
					if (StateChanged != null)
					{
						StateChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler StateChanged;

		private TimeSpan? timeRemaining;
		public TimeSpan? TimeRemaining
		{
			get { return timeRemaining; }
			set
			{
				if (timeRemaining != value)
				{
					timeRemaining = value;
					if (TimeRemainingChanged != null)
					{
						TimeRemainingChanged(this, EventArgs.Empty);
					}
				}
			}
		}

		public event EventHandler TimeRemainingChanged;

	}
}
