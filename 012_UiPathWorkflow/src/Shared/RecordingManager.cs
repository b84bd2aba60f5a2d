using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using UiPath.Activities.Contracts;
using UiPath.Core;
using UiPath.Core.Activities;
using UiPath.Studio.Workflow.Wizards.Recording;
using UiPath.Studio.Workflow.Wizards.ViewModels;
using UiPath.Workflow.Wizards.ExportedWizards;

namespace UiPath.Workflow
{
    /// <summary>
    /// The recording in progress (one per profile) and the wizards run by name. Each recording
    /// step indicates an element on screen, which needs the UI automation driver.
    /// </summary>
    public class RecordingManager
    {
        public static RecordingManager Instance { get; } = new RecordingManager();

        private MainWizardViewModel _recording;

        public void InitRecordingManager(RecordingProfile profile) => _recording = new MainWizardViewModel(profile);

        public bool IsRecording() => _recording != null && _recording.RecordedActivities.Count > 0;

        /// <summary>Records one step (click, type, ...) on an element the user indicates.</summary>
        public void ProcessWizard(string action)
        {
            if (_recording == null)
                throw new InvalidOperationException("No recording was started.");
            using (var element = UiElement.SelectNode(SelectorStrategy.Default))
                _recording.RecordedActivities.Add(CreateStepActivity(action, element));
        }

        /// <summary>The activity of the activities assembly the action names (e.g. Click), aimed at the element.</summary>
        private static Activity CreateStepActivity(string action, UiElement element)
        {
            var type = typeof(CommentOut).Assembly.GetType($"{typeof(CommentOut).Namespace}.{action}", true);
            var activity = ActivityHelper.CreateActivityOfType(type);
            activity.DisplayName = $"{action} '{element.GetFriendlyName()}'";
            type.GetProperty("Selector")?.SetValue(activity, new InArgument<string>(element.Selector.ToString()));
            return activity;
        }

        /// <summary>What was recorded, as one sequence; the recording then ends.</summary>
        public Activity GetRecordingResult()
        {
            var result = _recording?.GetResult();
            _recording = null;
            return result;
        }

        /// <summary>Runs the wizard with that display name (searched through the wizard groups); null when there is none.</summary>
        public Activity GenerateSpecificWizard(string wizard)
        {
            var definition = Flatten(WizardDirectory.GetWizards()).FirstOrDefault(d => d.Wizard != null && d.DisplayName == wizard);
            return definition?.Wizard.RunWizard();
        }

        private static IEnumerable<WizardDefinition> Flatten(IEnumerable<WizardDefinition> definitions) =>
            definitions.SelectMany(d => new[] { d }.Concat(Flatten(d.ChildrenDefinitions)));
    }
}
