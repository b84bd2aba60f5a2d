using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using Caliburn.Micro;
using UiPath.Studio.Workflow.Wizards.Recording;

namespace UiPath.Studio.Workflow.Wizards.ViewModels
{
    /// <summary>
    /// The recorder window's model: the activities recorded for one profile (the studio's
    /// recording manager adds one per step), returned as one sequence; null when none was.
    /// </summary>
    public class MainWizardViewModel : PropertyChangedBase
    {
        public MainWizardViewModel(RecordingProfile profile) => Profile = profile;

        public RecordingProfile Profile { get; }

        public List<Activity> RecordedActivities { get; } = new List<Activity>();

        public Activity GetResult()
        {
            if (RecordedActivities.Count == 0)
                return null;
            var sequence = new Sequence { DisplayName = $"{Profile} recording" };
            RecordedActivities.ForEach(sequence.Activities.Add);
            return sequence;
        }
    }
}
