/*
 * Contract for an editor that is given target and anchor UiElements, copies and pastes through the
 * clipboard, reports a SelectorStatus and returns the edited selector as an InArgument<string> for
 * a workflow activity.
 */
using System.Activities;
using System.Windows;
using UiPath.Core;

namespace UiPath.SelectorEditor
{
    public interface ISelectorEditor
    {
        SelectorStatus SelectorStatus { get; }

        void UpdateTarget(UiElement target);

        void UpdateAnchor(UiElement anchor);

        void UpdateTargetAndAnchor(UiElement target, UiElement anchor);

        void Validate();

        void CopyToClipboard();

        void PasteFromClipboard();

        string GetSelectorText();

        InArgument<string> ApplySelectorChanges();
    }

    public enum SelectorStatus
    {
        None,
        Unknown,
        Valid,
        Invalid
    }
}
