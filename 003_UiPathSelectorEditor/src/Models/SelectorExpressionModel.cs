/*
 * Edits a selector held as a workflow string argument of an owner activity in the designer. The
 * argument is wrapped in a ModelItem created from the owner's editing context. Each update builds
 * a new InArgument and a new ModelItem instead of changing the old one. Literal text is beautified
 * on load and can be rebuilt from a target element, from an anchor through the tag hierarchy, or
 * by pasting. A non-literal expression is kept as it is and makes GetSelectorText throw, which
 * both Validate and UpdateAnchor depend on. ApplySelectorChanges returns the final argument.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Activities.Presentation.Model;
using System.Diagnostics;
using System.Windows;
using Catel.Data;
using Catel.IoC;
using Microsoft.VisualBasic.Activities;
using UiPath.Core;
using ApplicationExtensions = Catel.Windows.ApplicationExtensions;
using LocalResourceStrings = UiPath.SelectorEditor.LocalizationResources.strings;
using ExceptionMesages = UiPath.SelectorEditor.LocalizationResources.ExceptionMessages;

namespace UiPath.SelectorEditor.Models
{
    /// <summary>
    ///     A class representing the Selector argument
    /// </summary>
    public class SelectorExpressionModel : ModelBase, ISelectorEditor
    {
        #region Properties

        /// <summary>
        /// This item is replaced, not mutated, on every update, and the getters below read its
        /// current value as an InArgument&lt;string&gt;.
        /// </summary>
        public ModelItem ArgumentModelItem { get; set; }

        public ModelItem OwnerActivity { get; }

        public SelectorStatus SelectorStatus { get; }

        #endregion

        #region Constructor

        private readonly ITagHierarchyFactory _tagHierarchyFactory;
        
        public SelectorExpressionModel(ModelItem ownerActivity, InArgument<string> selectorArgument, ITagHierarchyFactory tagHierarchyFactory)
        {
            _tagHierarchyFactory = tagHierarchyFactory;

            try
            {
                // A null argument becomes an empty one. A literal's text is reparsed and written
                // back beautified and trimmed, and a parse failure is only traced, leaving the
                // text as it was.
                var argument = selectorArgument ?? new InArgument<string>();

                if (!ArgumentHelper.ArgumentContainsExpression(argument))
                {
                    var text = ArgumentHelper.GetArgumentText(argument);
                    if (text != null)
                    {
                        try
                        {
                            text = new Selector(text).ToString(SelectorSerializationFlags.Beautify).Trim();
                            argument.Expression = new Literal<string>(text);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine($"SelectorExpressionModel error: {e}");
                        }
                    }
                }

                // If ownerActivity is null this throws, and the outer catch writes the error to
                // the console, leaving ArgumentModelItem and OwnerActivity null.
                ArgumentModelItem = ModelFactory.CreateItem(ownerActivity.GetEditingContext(), argument);
                OwnerActivity = ownerActivity;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        #endregion

        /// <summary>
        /// A null target clears the selector to an empty argument through UpdateSelector.
        /// </summary>
        public void UpdateTarget(UiElement target)
        {
            UpdateSelector(target?.Selector);
        }

        public void UpdateAnchor(UiElement anchor)
        {
            // The target is rebuilt from the current selector text, so this throws when the
            // argument holds a Visual Basic expression.
            var target = new UiElement(new Selector(this.GetSelectorText()), 100);
            UpdateTargetAndAnchor(target, anchor);
        }

        public void UpdateTargetAndAnchor(UiElement target, UiElement anchor)
        {
            // Without an anchor the selector is the target's own, as in the text editor.
            if (anchor == null)
            {
                UpdateSelector(target?.Selector);
                return;
            }

            // The factory is resolved from the service locator on each call.
            var tagHierarchyFactory = ServiceLocator.Default.ResolveType<ITagHierarchyFactory>();
            var activeNodes = tagHierarchyFactory.GetTagHierarchy(target, anchor);

            // Nodes are walked in the order the hierarchy returns them, and only active ones add
            // their tag, so switching a node off drops its tag from the result. UseOmit is turned
            // off on the new selector.
            var selector = new Selector() { UseOmit = false };
            foreach (var node in activeNodes)
            {
                if (node.IsActive)
                {
                    selector.AddTag(node.SelectorTag);
                }
            }
            UpdateSelector(selector);
        }

        /// <summary>
        /// Returns null when there is no argument or no expression. Any other expression that is
        /// not Visual Basic gives its ToString form.
        /// </summary>
        public string GetSelectorText()
        {
            var argument = ArgumentModelItem?.GetCurrentValue() as InArgument<string>;
            if (argument?.Expression == null)
                return null;

            if (argument.Expression is VisualBasicValue<string>)
            {
                // Validate catches this and shows its expression message instead.
                throw new Exception(ExceptionMesages.EditorContainsExpressionForSelector);
            }

            return argument.Expression.ToString();
        }

        private void UpdateSelector(Selector selector)
        {
            InArgument<string> newArgument;
            // A null selector yields an empty argument. Otherwise the beautified, trimmed text
            // becomes the new literal argument.
            if (selector == null)
            {
                newArgument = new InArgument<string>();
            }
            else
            {
                newArgument = new InArgument<string>(selector.ToString(SelectorSerializationFlags.Beautify).Trim());
            }

            ArgumentModelItem = ModelFactory.CreateItem(OwnerActivity.GetEditingContext(), newArgument);
        }

        /// <summary>
        /// Produces the clipboard form of the argument. A literal gives its string form wrapped in
        /// double quotes, and a VisualBasicValue gives its expression text. Any other expression, a
        /// missing one, or an error gives null.
        /// </summary>
        private string GetExpressionAsText()
        {
            var argument = ArgumentModelItem?.GetCurrentValue() as InArgument<string>;

            if (argument?.Expression == null)
                return null;

            try
            {
                if (argument.Expression is Literal<string> literal)
                    return $"\"{literal}\"";

                var expression = argument.Expression as VisualBasicValue<string>;
                return expression?.ExpressionText;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                return null;
            }
        }

        public void CopyToClipboard()
        {
            try
            {
                // Clipboard.SetText throws on null text, and that error, like any clipboard
                // failure, is only traced.
                Clipboard.SetText(GetExpressionAsText());
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        public void PasteFromClipboard()
        {
            try
            {
                var selectorText = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(selectorText))
                {
                    // Text equal to the current clipboard form is ignored. Anything else is stored
                    // as a Visual Basic expression, not a literal, so a quoted string copied by
                    // CopyToClipboard comes back as a string expression.
                    if (selectorText.Equals(GetExpressionAsText())) return;
                    var newArgument = new InArgument<string>
                    {
                        Expression = new VisualBasicValue<string>(selectorText)
                    };

                    ArgumentModelItem = ModelFactory.CreateItem(OwnerActivity.GetEditingContext(), newArgument);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns null if the model item holds something other than an InArgument&lt;string&gt;.
        /// </summary>
        public InArgument<string> ApplySelectorChanges()
        {
            var argument = ArgumentModelItem.GetCurrentValue() as InArgument<string>;
            // An expression argument is rebuilt as a fresh VisualBasicValue with
            // Environment.NewLine removed, so "a" & vbCrLf-free text split over two lines such as
            // a, newline, b becomes ab. Literal or empty arguments, and expressions with no text
            // form, are returned unchanged.
            if (argument != null && ArgumentHelper.ArgumentContainsExpression(argument))
            {
                var selectorText = GetExpressionAsText();

                selectorText = selectorText?.Replace(Environment.NewLine, "");
                if (selectorText != null)
                    return new InArgument<string>
                    {
                        Expression = new VisualBasicValue<string>(selectorText)
                    };
            }
            return argument;
        }

        /// <summary>
        /// The checks run in order: an expression gives an error, empty text a warning, an
        /// unparsable selector the parser's message, a selector that is not top level a
        /// partial-selector warning, and a failing UiElement construction an invalid notice.
        /// Otherwise a valid notice is shown. Each outcome is one message box owned by the active
        /// window.
        /// </summary>
        public void Validate()
        {
            string text;
            try
            {
                text = this.GetSelectorText();
            }
            catch
            {
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalResourceStrings.Validate_SelectorWithExpression, 
                    LocalResourceStrings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalResourceStrings.Validate_EmptySelector,
                    LocalResourceStrings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);

                return;
            }
            try
            {
                var selector = new Selector(text);
                if (!selector.IsTopLevel())
                {
                    MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalResourceStrings.Validate_PartialSelector,
                        LocalResourceStrings.ErrorMessageBox_Caption, MessageBoxButton.OK,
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
                        LocalResourceStrings.Validate_InvalidSelector,
                        LocalResourceStrings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalResourceStrings.SelectorStatus_Valid_Tooltip,
                    LocalResourceStrings.InfoMessageBox_Caption, MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            catch (Exception e)
            {
                // Parse errors from the Selector constructor land here and show their own message.
                MessageBox.Show(ApplicationExtensions.GetActiveWindow(Application.Current), e.Message,
                    LocalResourceStrings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
