using System;

// ReSharper disable once CheckNamespace
namespace UiPath.Workflow
{
    /// <summary>
    /// Represents the ViewModel for an Activity that can be used inside the ActivitiesTree
    /// </summary>
    public sealed class ActivityViewModel : ToolboxItemViewModel
    {
        /// <summary>
        /// Gets the toolbox item activity associated with this ViewModel object
        /// </summary>
        public ToolboxItemActivity ToolboxItemActivity { get; private set; }

        /// <summary>
        /// Filled on first read. A null Description() result is not cached, so it is fetched again
        /// on each read.
        /// </summary>
        private string _description;
        /// <summary>
        /// Gets the activity's description
        /// </summary>
        public string Description
        {
            get
            {
                if (_description == null)
                {
                    _description = ActivityType.Description();
                }
                return _description;
            }
        }

        /// <summary>
        /// Gets the IsCompatible
        /// </summary>
        public bool IsCompatible => ToolboxViewModel.IsCompatibility(ActivityType);
        /// <summary>
        /// Gets the activity's type
        /// </summary>
        public Type ActivityType => this.ToolboxItemActivity?.ActivityType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActivityViewModel" /> class.
        /// Used by CategoryViewModel class.
        /// </summary>
        /// <param name="activity">The toolbox item activity.</param>
        public ActivityViewModel(ToolboxItemActivity activity): base(null)
        {
            // activity must not be null, because its DisplayName is read next.
            this.ToolboxItemActivity = activity;
            DisplayName = activity.DisplayName;
            ResetDisplayText();
        }

        /// <summary>
        /// Clones this activity view model object.
        /// </summary>
        /// <returns>A copy of this view model object</returns>
        public override ToolboxItemViewModel Clone()
        {
            // The clone shares the same ToolboxItemActivity instance; only the view model is new.
            return new ActivityViewModel(this.ToolboxItemActivity);
        }
    }
}
