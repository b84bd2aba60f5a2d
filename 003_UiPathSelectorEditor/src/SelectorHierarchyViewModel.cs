/*
 * Keeps an ordered list of selector tags, builds selector text from the checked ones, and tracks
 * whether that text still resolves to a live UI element. Each rebuild replaces the whole list with
 * tags from the factory, made either from UI elements (target, optional anchor and top element) or
 * from parsed text, and caches clones of those elements. When the notification service reports a
 * tag added, removed or edited, idx attributes of the affected tags are recomputed against live
 * siblings, then status is re-validated and the target re-checked. A status change can drop the
 * cached elements or rebuild the list from its own text.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using UiPath.Core;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    public class SelectorHierarchyViewModel : ViewModelBase, ISelectorEditor
    {
        public static readonly PropertyData TagHierarchyProperty = RegisterProperty("TagHierarchy", typeof(ObservableCollection<SelectorTagViewModel>));

        public static readonly PropertyData ShowAllAttributesProperty = RegisterProperty("ShowAllAttributes", typeof(bool));

        public static readonly PropertyData SelectorStatusProperty =
            RegisterProperty("SelectorStatus", typeof(SelectorStatus));

        public SelectorHierarchyViewModel(ITagHierarchyFactory tagHierarchyFactory)
        {
            TagHierarchy = new ObservableCollection<SelectorTagViewModel>();
         
            // The notification service is taken from the default locator, not injected, so
            // ModuleInitializer must have registered it before this view model is built.
            _tagHierarchyNotificationService = Catel.IoC.ServiceLocator.Default.ResolveType<ITagHierarchyNotificationService>();

            _tagHierarchyFactory = tagHierarchyFactory;

            // All three handlers are detached again in the finalizer.
            _tagHierarchyNotificationService.HierarchyTagAdded += HierarchyTagAdded;

            _tagHierarchyNotificationService.HierarchyTagRemoved += HierarchyTagRemoved;

            _tagHierarchyNotificationService.TagAttributeValueChanged += TagAttributeValueChanged;

            // UpdateStatus sets the flag back to false whenever the selector is not Valid.
            ShowAllAttributesCommand = new Command(() => ShowAllAttributes = true);
        }

        public SelectorHierarchyViewModel(string selectorText, ITagHierarchyFactory tagHierarchyFactory)
            :this(tagHierarchyFactory)
        {
            // Blank text leaves the hierarchy empty and the status at its default.
            if (!string.IsNullOrWhiteSpace(selectorText))
            {
                UpdateSelectorText(selectorText);
            }
        }

        public ObservableCollection<SelectorTagViewModel> TagHierarchy
        {
            get
            {
                return GetValue<ObservableCollection<SelectorTagViewModel>>(TagHierarchyProperty);
            }
            private set
            {
                SetValue(TagHierarchyProperty, value);
            }
        }

        public bool ShowAllAttributes
        {
            get { return GetValue<bool>(ShowAllAttributesProperty); }
            set
            {
                SetValue(ShowAllAttributesProperty, value);
            }
        }

        public Command ShowAllAttributesCommand { get; }

        public SelectorStatus SelectorStatus
        {
            get { return GetValue<SelectorStatus>(SelectorStatusProperty); }
            private set { SetValue(SelectorStatusProperty, value); }
        }

        /// <summary>
        /// Only the target is passed, so the cached anchor and top element end up null after a
        /// successful rebuild.
        /// </summary>
        public void UpdateTarget(UiElement target)
        {
            UpdateHierarchy(target);          
        }

        public void UpdateAnchor(UiElement anchor)
        {
            // Reuses the cached target and top element so that only the anchor changes; with no
            // cached target, only the anchor is stored and the list stays as it is.
            UpdateHierarchy(_targetElement, anchor, _topElement);
        }

        public void UpdateTargetAndAnchor(UiElement target, UiElement anchor)
        {
            UpdateHierarchy(target, anchor);          
        }

        public string GetSelectorText()
        {
            // Returns null when the hierarchy is empty; hidden tags are left out of the text.
            return GetCurrentSelector()?.ToString();          
        }

        public void CopyToClipboard()
        {
            try
            {
                // The text is wrapped in double quotes; PasteFromClipboard strips them again, so a
                // copied selector pastes back unchanged.
                Clipboard.SetText($"\"{GetSelectorText()}\"");
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        public void PasteFromClipboard()
        {
            try
            {
                // The outer catch covers clipboard access failures, which are only traced, with no
                // message shown.
                var text = Clipboard.GetText();

                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                // Trimming runs before and after removing quotes, so text like a space, a quote,
                // the selector, a quote and a newline reduces to the bare selector.
                text = text.Trim().Trim('\"').Trim();

                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                try
                {
                    // Parsing happens here, so malformed text lands in the inner catch and shows
                    // the invalid-selector message; text equal to the current selector is ignored
                    // and the hierarchy is left intact.
                    if (new Selector(text).IsEqual(GetCurrentSelector()))
                    {
                        return;
                    }

                    UpdateSelectorText(text);
                }
                catch (Exception e)
                {
                     Trace.TraceError(e.ToString());

                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.ExceptionMessages.InvalidSelector, LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        public InArgument<string> ApplySelectorChanges()
        {
            var selector = GetSelectorText();

            // Returns null rather than an argument wrapping empty text when no tags are checked or
            // the list is empty.
            if(string.IsNullOrWhiteSpace(selector))
            {
                return null;
            }

            return new InArgument<string>(selector);
        }

        public void GetTargetElemets(out UiElement target, out UiElement anchor)
        {
            // Clones are handed out so callers cannot change the cached elements.
            target = _targetElement?.Clone();
            anchor = _anchorElement?.Clone();
        }

        /// <summary>
        /// Rebuilds the hierarchy by matching the current selector against the given live element,
        /// then caches that element as the target and the attached window as the top element,
        /// clearing the anchor.
        /// </summary>
        public void RepairSelector(UiElement element)
        {
            var currentSelector = GetCurrentSelector();

            // With no tags there is nothing to repair and no message is shown.
            if (currentSelector == null)
            {
                return;
            }

            Selector repairedSelector;
            UiElement topElem;
            IEnumerable<SelectorTagModel> hierarchy;
            if (!AttachToLiveElement(element, out repairedSelector, out topElem, out hierarchy))
            {
                MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalizationResources.ExceptionMessages.CouldNotAttachToLiveElement, LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The selector returned by AttachToLiveElement is a clone of the current one with its
            // top-level flag cleared; omit is turned off before the equality check below.
            repairedSelector.UseOmit = false;

            UpdateHierarchy(hierarchy);

            _anchorElement = null;
            _topElement = topElem?.Clone();
            _targetElement = element?.Clone();

            // The hierarchy and cached elements have already been replaced here; the warning only
            // reports that the selector text differs from what was there before.
            if (!currentSelector.IsEqual(repairedSelector))
            {
                MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                    LocalizationResources.strings.InfoMessageBox_SelectorUpdatedToMatchLiveElement_Text, LocalizationResources.strings.WarningMessageBox_Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void Validate()
        {
            // UpdateStatus runs with its default argument, so validating can also clear cached
            // elements or reload the hierarchy before the message is shown.
            UpdateStatus();

            switch (SelectorStatus)
            {
                case SelectorStatus.Invalid:
                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.Validate_InvalidSelector, LocalizationResources.strings.ErrorMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    break;
                case SelectorStatus.Valid:
                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.SelectorStatus_Valid_Tooltip, LocalizationResources.strings.InfoMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
                case SelectorStatus.Unknown:
                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.Validate_PartialSelector, LocalizationResources.strings.InfoMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                case SelectorStatus.None:
                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.Validate_EmptySelector, LocalizationResources.strings.InfoMessageBox_Caption, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
            }
        }

        #region private

        /// <summary>
        /// With a null target only the anchor cache changes; the list, target and top element keep
        /// their old values.
        /// </summary>
        private void UpdateHierarchy(UiElement target, UiElement anchor = null, UiElement topElement = null)
        {
            if (target == null)
            {
                _anchorElement = null;

                _anchorElement = anchor?.Clone();

                return;
            }

            var hierarchy = _tagHierarchyFactory.GetTagHierarchy(target, anchor, topElement);
            
            UpdateHierarchy(hierarchy);

            // Elements are cloned after the list is rebuilt; if the factory throws, the old cache
            // stays.
            _targetElement = target.Clone();

            _topElement = topElement?.Clone();
            
            _anchorElement = anchor?.Clone();          
        }

        /// <summary>
        /// A null or empty hierarchy leaves the current tags in place instead of clearing them.
        /// </summary>
        private void UpdateHierarchy(IEnumerable<SelectorTagModel> hierarchy)
        {
            if (hierarchy == null || !hierarchy.Any())
            {
                return;
            }

            TagHierarchy.Clear();

            foreach (var tag in hierarchy)
            {
                TagHierarchy.Add(new SelectorTagViewModel(tag, _tagHierarchyNotificationService));
            }

            // Passing false keeps a fresh rebuild out of UpdateStatus's disconnect and reload
            // branches; the reload branch itself calls UpdateSelectorText, which comes back here.
            UpdateStatus(false);

        }

        private void UpdateSelectorText(string selector)
        {
            // The wait cursor is reset in finally, so a parse or factory exception does not leave
            // it stuck.
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var hierarchy = _tagHierarchyFactory.GetTagHierarchy(new Selector(selector));

                UpdateHierarchy(hierarchy);

                // The last tag is the innermost one, so its element becomes the target; anchor and
                // top element cannot be recovered from text and are cleared.
                _targetElement = hierarchy.LastOrDefault()?.Element;

                _anchorElement = null;

                _topElement = null;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns false, with all outputs null, when there is no current selector, when repair
        /// fails, or when any step throws (the exception is traced).
        /// </summary>
        private bool AttachToLiveElement(UiElement element, out Selector repairedSelector, out UiElement topElem,
            out IEnumerable<SelectorTagModel> hierarchy)
        {
            repairedSelector = null;

            topElem = null;

            hierarchy = null;

            try
            {
                var currentSelector = GetCurrentSelector();

                if (currentSelector == null)
                {
                    return false;
                }

                // The working copy is marked non-top-level so it can be appended after a window
                // selector.
                var originalSelector = currentSelector.Clone().SetIsTopLevel(false);

                // A top-level selector is matched as it stands; a partial one is prefixed with the
                // selector of the element's top parent so the repair can search from that window
                // down.
                var liveSelector = currentSelector.IsTopLevel() ? new Selector() : element.TopParent().Selector;

                liveSelector.Concat((originalSelector));

                HierarchyElement[] hierarchyElements = null;

                // The repair fills hierarchyElements through the ref argument with the live
                // elements matched tag by tag.
                if (!new ProbabilisticSelectorRepair().TryRepairSelector(null, element, liveSelector.GetTags(),
                    ref hierarchyElements))
                {
                    return false;
                }

                hierarchy = _tagHierarchyFactory.GetTagHierarchy(hierarchyElements);

                // For a partial selector the first tag comes from the prefixed window: it is kept
                // as the top element and hidden, so GetCurrentSelector leaves it out unless
                // includeHidden is set.
                if (!currentSelector.IsTopLevel())
                {
                    var t = hierarchy.First();
                    topElem = t.Element;

                    hierarchy.First().IsHidden = true;
                }

                repairedSelector = originalSelector;

                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Same idx update as UpdateHierarchyTagIndex, but in its own try block so a failed index
        /// lookup still lets status and target be re-checked; position must be above 0 because the
        /// root tag has no parent to search under.
        /// </summary>
        private void TagAttributeValueChanged(object sender, EventArgs e)
        {
            var tag = (SelectorTagViewModel)sender;

            try
            {
                var position = GetPositionInHierarchy(tag);

                if (position > 0)
                {
                    var parent = GetSelectedParentTagInHierarchy(position);

                    // The old idx is removed before ComputeIndex builds its search selector from
                    // the tag's text, so it cannot narrow the sibling matches.
                    tag.RemoveIndexAttribute();

                    var index = ComputeIndex(tag, parent);

                    if (index > 0)
                    {
                        tag.SetIndexAttribute(index);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            try
            {
                UpdateStatus();
                CheckModifiedSelector();
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Recomputes one tag's idx under its nearest checked ancestor; the root tag at position 0
        /// is left alone.
        /// </summary>
        private void UpdateHierarchyTagIndex(SelectorTagViewModel tag)
        {
            var position = GetPositionInHierarchy(tag);

            if (position == 0)
            {
                return;
            }

            var parent = GetSelectedParentTagInHierarchy(position);

            tag.RemoveIndexAttribute();

            var index = ComputeIndex(tag, parent);

            if (index > 0)
            {
                tag.SetIndexAttribute(index);
            }               
        }

        /// <summary>
        /// Unchecking a tag changes the parent of the next checked tag below it, so only that tag's
        /// idx is recomputed; a failure there is traced and status is still updated.
        /// </summary>
        private void HierarchyTagRemoved(object sender, EventArgs e)
        {
            try
            {
                var tag = (SelectorTagViewModel)sender;

                var position = GetPositionInHierarchy(tag);

                if (position == 0 || position == TagHierarchy.Count)
                {
                    return;
                }

                var child = GetNextSelectedTagInHierarchy(position);

                UpdateHierarchyTagIndex(child);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            UpdateStatus();
            CheckModifiedSelector();
        }

        /// <summary>
        /// A newly checked tag becomes the parent of the next checked tag below it, so both get
        /// their idx recomputed: the tag itself under its own checked ancestor, and the tag below
        /// it under the new parent.
        /// </summary>
        private void HierarchyTagAdded(object sender, EventArgs e)
        {
            try
            {
                var tag = (SelectorTagViewModel)sender;

                var position = GetPositionInHierarchy(tag);

                if (position == 0 || position == TagHierarchy.Count)
                {
                    return;
                }

                var child = GetNextSelectedTagInHierarchy(position);

                UpdateHierarchyTagIndex(tag);

                UpdateHierarchyTagIndex(child);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }

            UpdateStatus();

            CheckModifiedSelector();
        }

        /// <summary>
        /// Only a Valid selector with a known target is checked: the full selector, including
        /// hidden tags, is resolved again, and if it points at a different element than the cached
        /// target, the user is warned and the list is rebuilt from the visible text.
        /// </summary>
        private void CheckModifiedSelector()
        {
            if (SelectorStatus != SelectorStatus.Valid || _targetElement == null)
            {
                return;
            }

            try
            {
                var updatedTarget = new UiElement(GetCurrentSelector(true));

                if (!_targetElement.Equals(updatedTarget))
                {
                    MessageBox.Show(Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current),
                        LocalizationResources.strings.WarningMessageBox_TargetElementHasChanged_Text, LocalizationResources.strings.WarningMessageBox_Caption,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    this.UpdateSelectorText(this.GetSelectorText());
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Tags are appended top to bottom; unchecked tags are always skipped and hidden ones
        /// unless includeHidden is true. If every tag is unchecked, the result is an empty selector
        /// rather than null.
        /// </summary>
        private Selector GetCurrentSelector(bool includeHidden = false)
        {
            if (TagHierarchy == null || !TagHierarchy.Any())
            {
                return null;
            }

            var selector = new Selector() {UseOmit = false};

            foreach (var tag in TagHierarchy)
            {
                if (tag.IsHidden && !includeHidden)
                    continue;

                if (!tag.IsChecked)
                    continue;

                tag.AppendToSelector(selector);
            }

            return selector;
        }

        /// <summary>
        /// Returns -1 when the tag is not in the list.
        /// </summary>
        private int GetPositionInHierarchy(SelectorTagViewModel tag)
        {
            var index = TagHierarchy.IndexOf(tag);

            if(index != -1)
            {
                return index;
            }

            return -1;
        }

        /// <summary>
        /// Returns null when pos is the last tag, the first checked tag after pos otherwise, and
        /// throws when no tag after pos is checked.
        /// </summary>
        private SelectorTagViewModel GetNextSelectedTagInHierarchy(int pos)
        {
            if (pos == TagHierarchy.Count - 1)
            {
                return null;
            }

            for (var i = pos + 1; i < TagHierarchy.Count; i++)
            {
                var next = TagHierarchy.ElementAt(i);

                if (next.IsChecked)
                {
                    return next;
                }
            }

            throw new Exception(LocalizationResources.ExceptionMessages.InvalidSelectorTagHierarchy);
        }

        /// <summary>
        /// Walks upward to the nearest checked tag; throws when none exists above pos, such as for
        /// pos 0.
        /// </summary>
        private SelectorTagViewModel GetSelectedParentTagInHierarchy(int pos)
        {
            for (var i = pos - 1; i >= 0; i--)
            {
                var next = TagHierarchy.ElementAt(i);

                if (next.IsChecked)
                {
                    return next;
                }
            }

            throw new Exception(LocalizationResources.ExceptionMessages.InvalidSelectorTagHierarchy);
        }

        /// <summary>
        /// Returns the tag's 1-based position among the parent's direct children that match the
        /// tag's text, or 0 when at most one child matches and no idx is needed. For example, with
        /// three matching children where the target is the second, the result is 2. Throws if the
        /// target is not among the matches.
        /// </summary>
        private static int ComputeIndex(SelectorTagViewModel current, SelectorTagViewModel parent)
        {
            var targetElement = current.Element;

            var parentElement = parent.Element;

            var selector = new Selector(current.AsText);

            var wfr = parentElement.WaitForReadyLevel;

            // Wait-for-ready is switched off on the parent only for the search and restored in
            // finally even if FindAll throws.
            parentElement.WaitForReadyLevel = WaitForReady.NONE;

            UiElement[] elements = null;

            try
            {
                elements = parentElement.FindAll(FindScope.DIRECT_CHILDREN, selector);
            }
            finally
            {
                parentElement.WaitForReadyLevel = wfr;
            }

            if (elements == null || elements.Count() <= 1)
            {
                return 0;
            }

            var curIndex = 1;

            foreach (var element in elements)
            {
                if (targetElement.Equals(element))
                {
                    return curIndex;
                }

                curIndex += 1;
            }

            throw new Exception(LocalizationResources.ExceptionMessages.FailedToComputeThePositionIndexAttribute);
        }

        public void UpdateStatus(bool updateHierarchyOnStatusChanged = true)
        {
            var prevStatus = SelectorStatus;

            // The visible selector decides between the top-level and partial checks; a partial one
            // can only be validated with its hidden window tag included, and a failure there
            // yields Unknown rather than Invalid.
            var selector = GetCurrentSelector();

            if (selector == null || selector.IsEmpty())
            {
                SelectorStatus = SelectorStatus.None;
            }
            else if (selector.IsTopLevel())
            {
                SelectorStatus = selector.IsValid(350) ? SelectorStatus.Valid : SelectorStatus.Invalid;
            }
            else
            {
                SelectorStatus = GetCurrentSelector(true).IsValid(350) ? SelectorStatus.Valid : SelectorStatus.Unknown;
            }

            // Raised explicitly so listeners are notified even when the status value did not
            // change.
            RaisePropertyChanged(() => SelectorStatus);

            if (!updateHierarchyOnStatusChanged)
            {
                return;
            }

            if (SelectorStatus != SelectorStatus.Valid)
            {
                ShowAllAttributes = false;

                // Tags are disconnected and cached elements dropped only on the transition away
                // from Valid; staying non-Valid changes nothing more.
                if (prevStatus != SelectorStatus.Valid)
                {
                    return;
                }

                foreach (var tag in TagHierarchy)
                {
                    tag.DiscconectTagFromElement();
                }

                _topElement = null;

                _anchorElement = null;

                _targetElement = null;
            }
            else
            {
                // Going from any other status back to Valid reloads the hierarchy of a top-level
                // selector so tags reconnect to live elements; partial text alone does not resolve.
                if (prevStatus != SelectorStatus.Valid && selector.IsTopLevel())
                {
                    UpdateSelectorText(GetSelectorText());
                }
            }
        }

        /// <summary>
        /// Detaches the three handlers attached in the constructor.
        /// </summary>
        ~SelectorHierarchyViewModel()
        {
            _tagHierarchyNotificationService.HierarchyTagAdded -= HierarchyTagAdded;

            _tagHierarchyNotificationService.HierarchyTagRemoved -= HierarchyTagRemoved;

            _tagHierarchyNotificationService.TagAttributeValueChanged -= TagAttributeValueChanged;
        }

        private readonly ITagHierarchyFactory _tagHierarchyFactory;
  
        private readonly ITagHierarchyNotificationService _tagHierarchyNotificationService;

        /// <summary>
        /// Innermost element the selector resolves to; cleared when the status leaves Valid and
        /// compared against the re-resolved selector in CheckModifiedSelector.
        /// </summary>
        private UiElement _targetElement;

        private UiElement _anchorElement;

        /// <summary>
        /// Window element that precedes the visible tags of a partial selector; set by a UI-element
        /// rebuild or by a repair.
        /// </summary>
        private UiElement _topElement;


        #endregion
    }
}
