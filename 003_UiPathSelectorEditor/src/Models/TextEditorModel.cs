/*
 * Edits a selector as plain text through the same ISelectorEditor operations as the expression
 * model, but with no workflow argument: SelectorText is the only state. Text is beautified on
 * construction when it parses. Element picks rewrite it from a target, or from the tag hierarchy
 * between a target and an anchor. The clipboard carries the text wrapped in double quotes.
 * SelectorStatus is always None, and ApplySelectorChanges is not supported.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.Windows;
using Catel.Data;
using Catel.Windows;
using UiPath.Core;
using ApplicationExtensions = Catel.Windows.ApplicationExtensions;

namespace UiPath.SelectorEditor.Models
{
    public class TextEditorModel : ModelBase, ISelectorEditor
    {
        public string SelectorText { get; set; }

        public SelectorStatus SelectorStatus => SelectorStatus.None;

        private readonly ITagHierarchyFactory _tagHierarchyFactory;

        public TextEditorModel(string selectorText, ITagHierarchyFactory tagHierarchyFactory)
        {
            _tagHierarchyFactory = tagHierarchyFactory;
            try
            {
                // Text that does not parse is kept verbatim so the user can still edit it.
                SelectorText = new Selector(selectorText).ToString(SelectorSerializationFlags.Beautify).Trim();
            }
            catch
            {
                SelectorText = selectorText;
            }
        }

        public InArgument<string> ApplySelectorChanges()
        {
            throw new NotSupportedException();
        }

        public void CopyToClipboard()
        {
            try
            {
                Clipboard.SetText($"\"{SelectorText}\"");
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public string GetSelectorText()
        {
            return SelectorText;
        }

        public void PasteFromClipboard()
        {
            try
            {
                var selectorText = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(selectorText))
                {
                    // The equality check uses the raw clipboard text. The stored text has outer
                    // whitespace, then double quotes, then whitespace trimmed, so ' "<wnd
                    // app='a'/>" ' becomes <wnd app='a'/> and CopyToClipboard output pastes back
                    // without its quotes.
                    if (selectorText.Equals(SelectorText)) return;
                    SelectorText = selectorText.Trim().Trim('"').Trim();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void UpdateTarget(UiElement target)
        {
            // The target must be non-null here because its Selector is read directly.
            UpdateSelector(target.Selector);
        }

        public void UpdateAnchor(UiElement anchor)
        {
            // The current text must parse as a selector, and a parse failure propagates to the
            // caller.
            var target = new UiElement(new Selector(this.SelectorText), 100);
            UpdateTargetAndAnchor(target, anchor);
        }

        public void UpdateTargetAndAnchor(UiElement target, UiElement anchor)
        {
            if (anchor == null)
            {
                UpdateSelector(target.Selector);
                return;
            }

            // Uses the factory passed to the constructor. Only active nodes add their tags, in the
            // order returned, and UseOmit is off.
            var activeNodes = _tagHierarchyFactory.GetTagHierarchy(target, anchor);
            var selector = new Selector {UseOmit = false};
            foreach (var node in activeNodes)
            {
                if (node.IsActive)
                {
                    selector.AddTag(node.SelectorTag);
                }
            }
            UpdateSelector(selector);
        }

        private void UpdateSelector(Selector selector)
        {
            // A null selector leaves SelectorText null.
            SelectorText = selector?.ToString(SelectorSerializationFlags.Beautify);
        }

        /// <summary>
        /// Runs the same checks and messages as the expression model, minus the expression check.
        /// Empty text warns, unparsable text shows the parser's message, and a selector that is not
        /// top level is reported as partial. A failing UiElement construction is reported as
        /// invalid, and otherwise a valid notice is shown.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(SelectorText))
            {
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalizationResources.strings.Validate_EmptySelector,
                    LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);

                return;
            }
            try
            {
                var selector = new Selector(SelectorText);
                if (!selector.IsTopLevel())
                {
                    MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.Validate_PartialSelector,
                        LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    return;
                }
                try
                {
                    // Only whether constructing the element throws matters here.
                    var element = new UiElement(selector, 100);
                }

                catch
                {
                    MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.Validate_InvalidSelector,
                        LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalizationResources.strings.SelectorStatus_Valid_Tooltip, 
                    LocalizationResources.strings.InfoMessageBox_Caption, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            catch (Exception e)
            {
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), e.Message,
                    LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
