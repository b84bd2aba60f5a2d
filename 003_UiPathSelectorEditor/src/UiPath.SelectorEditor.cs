/*
 * Builds the ordered tag models that a selector editor shows for one UI element path, and the view
 * models and services that edit and search them. TagHierarchyFactory pairs each element on an
 * ancestor path with the selector tag that resolves it. Ancestors the selector skips become
 * inactive models, and an anchor path is joined to the target through a "nav" tag.
 * SelectorTagViewModel wraps one model, builds attribute lists from its tag and the live element,
 * and raises added, removed and attribute-changed events through TagHierarchyNotificationService,
 * with itself as sender. SearchService runs query strings as selectors, and BaseTreeItem gives
 * tree nodes parent links and expansion that spreads upward.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Turns selectors, prebuilt hierarchies or live elements into lists of SelectorTagModel
    /// ordered from root to target, with the flags the editor relies on: IsRequired, IsActive and
    /// IsHidden.
    /// </summary>
    public class TagHierarchyFactory : ITagHierarchyFactory
    {
        /// <summary>
        /// First tries to resolve the selector to a live element. If the UiElement constructor
        /// throws, the error is traced and the list is built from the selector's own tags.
        /// Otherwise the list comes from GetElementHierarchy with no top ancestor, so the first tag
        /// is paired with the root of the element's ancestor path.
        /// </summary>
        public IEnumerable<SelectorTagModel> GetTagHierarchy(UiPath.Core.Selector selector)
        {
            UiPath.Core.UiElement resultingElement = null;
            try
            {
                resultingElement = new UiPath.Core.UiElement(selector);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }

            if (resultingElement == null)
            {
                //resolution failed
                var selectorModels = new List<SelectorTagModel>();
                // Each tag came from the selector itself, so each is active. These models carry no
                // element because resolution failed.
                selectorModels.AddRange(selector.GetTags().Select(tag => new SelectorTagModel(tag)
                 {
                   IsActive = true
                 }));
                // The selector must have at least one tag. With a single tag, the same model is
                // both first and last. Required models cannot be unchecked in
                // SelectorTagViewModel.
                selectorModels.First().IsRequired = true;
                selectorModels.Last().IsRequired = true;
                return selectorModels;
            }

            return GetElementHierarchy(resultingElement);
        }

        /// <summary>
        /// A null array gives an empty sequence. Entries whose Element is null are skipped. An
        /// entry without a Tag gets a model built from its element alone. Entries with a Tag pair
        /// the element with that tag.
        /// </summary>
        public IEnumerable<SelectorTagModel> GetTagHierarchy(UiPath.Core.HierarchyElement[] elementHierarchy)
        {
            if (elementHierarchy == null)
            {
                return Enumerable.Empty<SelectorTagModel>();
            }

            var selectorTagModels = new List<SelectorTagModel>();
            foreach (var hierarchyElement in elementHierarchy)
            {
                if (hierarchyElement.Element != null)
                {
                    if (hierarchyElement.Tag == null)
                    {
                        selectorTagModels.Add(new SelectorTagModel(hierarchyElement.Element));
                    }
                    else
                    {
                        selectorTagModels.Add(new SelectorTagModel(hierarchyElement.Element, hierarchyElement.Tag));
                    }
                }
            }

            // Needs at least one entry with a non-null element, because First and Last run on the
            // collected list.
            selectorTagModels.First().IsRequired = true;
            selectorTagModels.Last().IsRequired = true;
            return selectorTagModels;
        }

        /// <summary>
        /// Lists the anchor chain, then a "nav" tag that climbs to the common ancestor, then the
        /// target chain below that ancestor. Example: the target path is [R, A, B, T] and the
        /// anchor path is [R, A, C, N]. The common ancestor is A and up = 4 - 2 = 2. The result is
        /// the anchor models, then nav up=2 bound to A, then the target models cut at A. A null
        /// target gives an empty list.
        /// </summary>
        public IEnumerable<SelectorTagModel> GetTagHierarchy(UiPath.Core.UiElement targetElement, UiPath.Core.UiElement anchorElement = null, UiPath.Core.UiElement topElement = null)
        {
            var selectorTagModels = new List<SelectorTagModel>();
            if (targetElement == null)
            {
                return selectorTagModels;
            }

            // if there is an anchor, add it and everything above it until first common ancestor between
            // first common ancestor compute the path to the child for the anchor
            // append the current element taking into account the first common ancestor
            UiPath.Core.UiElement anchorCommonAncestor = null;
            SelectorTagModel navigationElement = null;
            if (anchorElement != null)
            {

                // Returns null when both elements have equal selectors or when their paths share
                // no first entry. In that case the anchor is ignored and the target is built as if
                // no anchor had been given.
                var firstCommonAncestor = GetFirstCommonAncestor(targetElement, anchorElement);

                if (firstCommonAncestor != null)
                {
                    var anchorSelectorTagModels = GetElementHierarchy(anchorElement, topElement);
                    selectorTagModels.AddRange(anchorSelectorTagModels);

                    anchorCommonAncestor = firstCommonAncestor.Item1;
                    // A difference of zero means the whole anchor path is a prefix of the target
                    // path, so the anchor is itself the common ancestor. The target chain is then
                    // cut at the anchor and no nav tag is added.
                    if (firstCommonAncestor.Item2 > 0)
                    {
                        var navigationTag = new UiPath.Core.SelectorTag("nav");
                        navigationTag.SetAttribute("up", firstCommonAncestor.Item2);
                        navigationElement = new SelectorTagModel(anchorCommonAncestor, navigationTag)
                        {
                          IsRequired = true
                        };

                        selectorTagModels.Add(navigationElement);
                    }
                }    
            }

            // When an anchor ancestor is used, includeTop is false, because the anchor part
            // already holds everything above the cut. Otherwise the chain is cut at topElement,
            // which may be null, and the top is emitted as a required first model.
            var targetSelectorTagModels = GetElementHierarchy(targetElement, anchorCommonAncestor ?? topElement, anchorCommonAncestor == null);

            if (navigationElement != null)
            {
                // ComputeIndex returns 0 when the first active target tag matches at most one
                // child of the common ancestor. Only a positive, ambiguous position is written as
                // idx, and it goes on the first model in the list.
                var index = ComputeIndex(targetSelectorTagModels.FirstOrDefault(tag => tag.IsActive), navigationElement);
                if (index > 0)
                {
                    selectorTagModels.First().SelectorTag.SetAttribute("idx", index);
                }
            }

            // Only when no anchor ancestor was used: the top element goes in as a hidden model
            // ahead of the target models.
            if (anchorCommonAncestor == null && topElement != null)
            {
                //we need to append the top element that is outside of the hierarchy itself
                var topSelectorTagModel = new SelectorTagModel(topElement)
                {
                  IsHidden = true
                };
                
                selectorTagModels.Add(topSelectorTagModel);
            }

            selectorTagModels.AddRange(targetSelectorTagModels);

            return selectorTagModels;
        }

        /// <summary>
        /// Pairs each element on the ancestor path with the selector tag that resolves to it. A
        /// queue holds one (element resolved from the first i tags, tag i) entry per tag. Each path
        /// entry whose selector equals the queue head takes that tag and is active. Path entries
        /// with no matching head become inactive models without a tag. Queue elements are disposed
        /// once their tag is taken. Path elements stay in the models.
        /// </summary>
        private List<SelectorTagModel> GetElementHierarchy(UiPath.Core.UiElement targetElement, UiPath.Core.UiElement topAncestor = null, bool includeTop = false)
        {
            List<UiPath.Core.UiElement> pathToParents = UiElementHelper.GetAncestorHierarchy(targetElement, topAncestor);

            var selectorTagModels = new List<SelectorTagModel>();

            var targetSelector = targetElement.Selector;

            var pathToParentsCount = pathToParents.Count();
            var totalTagsCount = targetSelector.GetTagCount();
            var allTags = targetSelector.GetTags();

            // For a one-tag selector, the first path element is paired with the only tag. No flags
            // are set on it here.
            if (totalTagsCount == 1)
            {
                //its just one element
                selectorTagModels.Add(new SelectorTagModel(pathToParents[0], allTags[0]));
                return selectorTagModels;
            }

            var hierarchyElements = new Queue<Tuple<UiPath.Core.UiElement, UiPath.Core.SelectorTag>>();

            for (int i = 1; i <= totalTagsCount; i++)
            {
                // Subselector(0, i) is the prefix of the first i tags, resolved to an element so
                // that it can be compared with path entries by selector. Tags t1, t2, t3 give the
                // queue (el(t1), t1), (el(t1 t2), t2), (el(t1 t2 t3), t3).
                hierarchyElements.Enqueue(new Tuple<UiPath.Core.UiElement, UiPath.Core.SelectorTag>(new UiPath.Core.UiElement(targetSelector.Subselector(0, i)), allTags[i-1]));
            }
            
            var currentIndex = 0;
            // With a top ancestor, leading queue entries that match no path entry are disposed and
            // dropped; these are the tags above the cut. Some selector prefix must match a path
            // entry, or Peek finally runs on an empty queue and throws.
            if (topAncestor != null)
            {
                // find element in hierarchy between ierarchyElements[1] and [max-1]
                while (true)
                {
                    bool foundElementInHierarchy = false;
                    var queueHead = hierarchyElements.Peek();
                    for (var x = 0; x < pathToParentsCount; x++)
                    {
                        if (pathToParents[x].Selector.IsEqual(queueHead.Item1.Selector))
                        {
                            foundElementInHierarchy = true;
                            break;
                        }
                    }

                    if (foundElementInHierarchy)
                    {
                        break;
                    }

                    hierarchyElements.Dequeue().Item1.Dispose();
                }

                // If the queue head is the top element itself, its tag is taken. Otherwise a clone
                // of the top is used without a tag. Either way the model is required.
                if (includeTop)
                {
                    if (topAncestor.Selector.IsEqual(hierarchyElements.Peek().Item1.Selector))
                    {
                        var top = hierarchyElements.Dequeue();
                        selectorTagModels.Add(new SelectorTagModel(top.Item1, top.Item2)
                        {
                          IsRequired = true
                        });                        
                    }
                    else
                    {
                        selectorTagModels.Add(new SelectorTagModel(topAncestor.Clone())
                         {
                           IsRequired = true
                         });                       
                    }
                }
            }
            else
            {
                //directly add the root
                var root = hierarchyElements.Dequeue();
                root.Item1.Dispose();
                selectorTagModels.Add(new SelectorTagModel(pathToParents[0], root.Item2)
                {
                  IsRequired = true
                });
                currentIndex = 1;
            }

            // Add all hierarchy elements until the target one ([finalHierarchyElementsCount - 2])
            for (var j = currentIndex; j < pathToParentsCount - 1; j++)
            {
                // The head is taken only on a match, so tags stay in selector order while skipped
                // ancestors are inserted between them.
                if (pathToParents[j].Selector.IsEqual(hierarchyElements.Peek().Item1.Selector))
                {
                    // this element was in selector
                    var selected = hierarchyElements.Dequeue();
                    selected.Item1.Dispose();
                    selectorTagModels.Add(new SelectorTagModel(pathToParents[j], selected.Item2)
                    {
                      IsActive = true
                    });
                }
                else
                {
                    //not in selector
                    selectorTagModels.Add(new SelectorTagModel(pathToParents[j])
                    {
                      IsActive = false
                    });
                }
            }

            // target highlighted element
            if (pathToParentsCount != 1 || !selectorTagModels.Any())
            {
                // Skipped only when the path has one entry and a model already exists. That model
                // is the target itself, and adding it again would duplicate it.
                var target = hierarchyElements.Dequeue();
                target.Item1.Dispose();
                selectorTagModels.Add(new SelectorTagModel(pathToParents[pathToParentsCount - 1], target.Item2)
                {
                  IsRequired = true
                });
            }

            return selectorTagModels;
        }

        /// <summary>
        /// Finds the children of the parent's element that match the candidate's tag used as a
        /// one-tag selector. WaitForReady is turned off for the search and restored in finally,
        /// even if FindAll throws. With two or more matches it returns the candidate's 1-based
        /// position: a candidate that is the third match gives 3. It throws a localized exception
        /// when the candidate is not among the matches.
        /// </summary>
        private static int ComputeIndex(SelectorTagModel current, SelectorTagModel parent)
        {
            var candidate = current.Element;
            var container = parent.Element;
            var pattern = current.SelectorTag.AsSelector();
            var previousWaitForReady = container.WaitForReadyLevel;
            container.WaitForReadyLevel = UiPath.Core.WaitForReady.None;
            UiPath.Core.UiElement[] uiElements = null;
            try
            {
                uiElements = container.FindAll(UiPath.Core.FindScope.Children, pattern);
            }
            finally
            {
                container.WaitForReadyLevel = previousWaitForReady;
            }

            if (uiElements == null || uiElements.Count() <= 1)
            {
                return 0;
            }

            int index = 1;
            foreach (var element in uiElements)
            {
                if (candidate.Selector.IsEqual(element.Selector))
                {
                    return index;
                }

                index++;
            }

            throw new Exception(LocalizationResources.ExceptionMessages.FailedToComputeThePositionIndexAttribute);
        }

        /// <summary>
        /// Walks both ancestor paths from their roots in step while the selectors stay equal. The
        /// last equal entry is the common ancestor. The second value counts the anchor-path entries
        /// below it: paths [R, A, B, T] and [R, A, C, N] give (A, 2). No shared first entry gives
        /// null.
        /// </summary>
        private static Tuple<UiPath.Core.UiElement, int> GetFirstCommonAncestor(UiPath.Core.UiElement targetElement, UiPath.Core.UiElement anchorElement)
        {
            if (targetElement.Selector.IsEqual(anchorElement.Selector))
            {
                //no common ancestor possible when the items are the same
                return null;
            }

            var targetPathToParents = UiElementHelper.GetAncestorHierarchy(targetElement);
            var anchorPathToParents = UiElementHelper.GetAncestorHierarchy(anchorElement);

            UiPath.Core.UiElement commonAncestor = null;
            var index1 = 0;
            var index2 = 0;

            // The index bounds end the walk when one path is a prefix of the other.
            while (index1 < targetPathToParents.Count
                   && index2 < anchorPathToParents.Count
                   && targetPathToParents[index1].Selector.IsEqual(anchorPathToParents[index2].Selector))
            {
                commonAncestor = targetPathToParents[index1];
                index1++;
                index2++;
            }

            var levelDifference = anchorPathToParents.Count - index2;
            return commonAncestor != null ? new Tuple<UiPath.Core.UiElement, int>(commonAncestor, levelDifference) : null;
        }
    }

    /// <summary>
    /// Runs each query string as a selector under the scope and joins the results in query order,
    /// without removing duplicates. No queries gives an empty list.
    /// </summary>
    public class SearchService : IUiElementSearchService
    {
        public IEnumerable<UiPath.Core.UiElement> Search(UiPath.Core.UiElement elementScope, UiPath.Core.FindScope searchScope, params string[] queries)
        {
            var result = new List<UiPath.Core.UiElement>();
            if (queries == null || queries.Length == 0)
            {
                return result;
            }

            bool release = false;
            // A null scope means the whole screen. A temporary element built with
            // Settings.UIStrategy is searched with FindScope.Screen and disposed afterwards; a
            // scope passed in by the caller is not disposed.
            if (elementScope == null)
            {
                release = true;
                elementScope = new UiPath.Core.UiElement(UiPath.SelectorEditor.Settings.UIStrategy);
                searchScope = UiPath.Core.FindScope.Screen;
            }

            // WaitForReady is turned off for every query and restored once all queries have run.
            var previousWaitForReady = elementScope.WaitForReadyLevel;
            elementScope.WaitForReadyLevel = UiPath.Core.WaitForReady.None;
            foreach (var item in queries)
            {
                var selector = new UiPath.Core.Selector(item);
                var poolElements = elementScope.FindAll(searchScope, selector);
                if (poolElements != null)
                {
                    result.AddRange(poolElements);
                }
            }

            elementScope.WaitForReadyLevel = previousWaitForReady;
            if (release)
            {
                elementScope.Dispose();
            }

            return result;
        }
    }

    /// <summary>
    /// Relays tag operations as events whose sender is the SelectorTagViewModel concerned, with
    /// empty EventArgs. With no subscribers, nothing happens.
    /// </summary>
    public class TagHierarchyNotificationService : ITagHierarchyNotificationService
    {
        public event EventHandler<EventArgs> HierarchyTagAdded;
        public event EventHandler<EventArgs> HierarchyTagRemoved;
        public event EventHandler<EventArgs> TagAttributeValueChanged;

        public void NotifyAttributValueChangedOperation(SelectorTagViewModel parentTag)
        {
            TagAttributeValueChanged?.Invoke(parentTag, new EventArgs());
        }

        public void NotifyTagAddedOperation(SelectorTagViewModel tag)
        {
            HierarchyTagAdded?.Invoke(tag, new EventArgs());
        }

        public void NotifyTagRemovedOperation(SelectorTagViewModel tag)
        {
            HierarchyTagRemoved?.Invoke(tag, new EventArgs());
        }
    }

    /// <summary>
    /// A generic tree node. AddChild and InsertChild cast the child to BaseTreeItem&lt;T&gt; and
    /// cast this to T, so every node must derive from BaseTreeItem&lt;T&gt; and also be a T.
    /// </summary>
    public class BaseTreeItem<T> : INotifyPropertyChanged, ITreeItem<T> where T : ITreeItem<T>
    {
        private bool _hasIcon;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isVisible = true;

        public BaseTreeItem()
        {
            Children = new ObservableCollection<T>();
        }

        /// <summary>
        /// Children is set in the constructor, so the null check only guards subclasses.
        /// </summary>
        public bool HasChildren
        {
            get { return Children != null && Children.Count > 0; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T Parent
        {
            get; internal set;
        }

        public ObservableCollection<T> Children { get; }

        public virtual string DisplayName { get; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Raises the change even when the value is unchanged. Selecting a node expands its
                // parent through OnIsSelectedChanged.
                _isSelected = value;
                OnIsSelectedChanged();
                RaisePropertyChanged("IsSelected");
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Expanding sets the parent's IsExpanded, whose own hook expands its parent in
                // turn, so expansion climbs to the root. Collapsing does not spread upward.
                _isExpanded = value;
                OnIsExpandedChanged();
                RaisePropertyChanged("IsExpanded");
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                RaisePropertyChanged("IsVisible");
            }
        }

        public bool HasIcon
        {
            get
            {
                return _hasIcon;
            }
            set
            {
                _hasIcon = value;
                RaisePropertyChanged("HasIcon");
            }
        }

        public void AddChild(T child)
        {
            // work around the interface
            (child as BaseTreeItem<T>).Parent = (T)(object)this;
            Children.Add(child);
            RaisePropertyChanged("HasChildren");
        }

        public void InsertChild(int i, T child)
        {
            // work around the interface
            (child as BaseTreeItem<T>).Parent = (T)(object)this;
            Children.Insert(i, child);
            RaisePropertyChanged("HasChildren");
        }

        public void ClearChildren()
        {
            Children.Clear();
        }

        /// <summary>
        /// Depth-first over the whole subtree. Each node raises its own IsExpanded notification.
        /// </summary>
        public virtual void CollapseAll()
        {
            IsExpanded = false;
            foreach (var child in Children)
            {
                child.CollapseAll();
            }
        }

        /// <summary>
        /// Each child's expansion sets its already expanded parent again, so parents raise extra
        /// notifications.
        /// </summary>
        public virtual void ExpandAll()
        {
            IsExpanded = true;
            foreach (var child in Children)
            {
                child.ExpandAll();
            }
        }

        protected void OnIsSelectedChanged()
        {
            if (IsSelected && Parent != null)
            {
                var parent = Parent;
                parent.IsExpanded = true;
            }
        }

        protected virtual void OnIsExpandedChanged()
        {
            if (IsExpanded && Parent != null)
            {
                var parent = Parent;
                parent.IsExpanded = true;
            }
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Wraps a native SelectorAttribute. The description is looked up by name, and the constructor
    /// sets the active state directly, without the "app" guard used in IsSelected.
    /// </summary>
    public class SelectorAttributeModel : INotifyPropertyChanged
    {
        private string _name;
        public SelectorAttributeModel(string name, string value, bool selected)
        {
            Description = SelectorConstants.GetAttributeDescription(name);

            NativeAttribute = new UiPath.Core.SelectorAttribute(name, value);
            NativeAttribute.SetActive(selected);
        }

        public string Name
        {
            get
            {
                // The name is read from the native attribute on first use and cached. A blank name
                // is read again each time.
                if (String.IsNullOrWhiteSpace(_name))
                {
                    _name = NativeAttribute.GetName();
                }
                return _name;
            }
        }

        public string Value
        {
            get
            {
                return (string)NativeAttribute.GetValue();
            }
            set
            {
                // A blank value never replaces the stored value. It deselects the attribute
                // instead and reports IsSelected.
                if (string.IsNullOrWhiteSpace(value))
                {
                    IsSelected = false;
                    OnPropertyChanged("IsSelected");
                }
                else
                {
                    NativeAttribute.SetValue(value);
                    OnPropertyChanged("Value");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return NativeAttribute.IsActive();
            }
            set
            {
                if (NativeAttribute.IsActive() == value)
                {
                    return;
                }

                // prevent disabling APP attribute
                if (String.Equals(Name, "app", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                NativeAttribute.SetActive(value);
                OnPropertyChanged("IsSelected");
            }
        }

        public string Description
        {
            get;
        }

        public UiPath.Core.SelectorAttribute NativeAttribute
        {
            get;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds the strategy SearchService uses when it builds a screen-level element. The default is
    /// FullSelector.
    /// </summary>
    internal static class Settings
    {
        static Settings()
        {
            UIStrategy = UiPath.Core.SelectorStrategy.FullSelector;
        }

        public static UiPath.Core.SelectorStrategy UIStrategy { get; set; }
    }

    /// <summary>
    /// A root node with no element and a localized display name.
    /// </summary>
    public class DesktopNodeViewModel : NodeViewModel
    {
        public DesktopNodeViewModel()
            : base(uiElement: null)
        {
            _displayName = UiPath.SelectorEditor.LocalizationResources.strings.DesktopNodeViewModel_DisplayName;
        }

        /// <summary>
        /// Adds three html queries to the base queries: one without app, one with app chrome.exe
        /// and one with app firefox.exe. Nothing is added for "selector" or "app", or for a blank
        /// value.
        /// </summary>
        public override IEnumerable<string> GetFilterQueries(string attribute, string attributeValue)
        {
            var result = base.GetFilterQueries(attribute, attributeValue).ToList();
            if (attribute == "selector" || string.IsNullOrWhiteSpace(attributeValue) || attribute == "app")
            {
                return result;
            }

            // Single quotes are escaped so that the value fits inside the quoted attribute.
            // Attribute title with value it's gives <html title='it&apos;s'/>.
            var escapedValue = attributeValue.Replace("'", "&apos;");
            result.Add("<html " + attribute + "='" + escapedValue + "'/>");
            result.Add("<html " + attribute + "='" + escapedValue + "' app='chrome.exe'/>");
            result.Add("<html " + attribute + "='" + escapedValue + "' app='firefox.exe'/>");
            return result;
        }

    }

    /// <summary>
    /// Editor-side state for one tag in the hierarchy. Checking and attribute edits are reported
    /// through the notification service, and AsText changes are raised so the bound text refreshes.
    /// </summary>
    public class SelectorTagViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<SelectorAttributeModel> _nonEditableAttributes;
        private readonly SelectorTagModel _selectorTagModel;
        private readonly ITagHierarchyNotificationService _tagHierarchyNotificationService;
        private bool _isSelected;
        private readonly bool _canRemoveFromSelector = true;

        /// <summary>
        /// A model without a tag has its element's selector read once. Inactive models are read
        /// with SmartTag options. Options are then reset to None so that later uses of the element
        /// see the defaults.
        /// </summary>
        internal SelectorTagViewModel(SelectorTagModel selectorTagModel, ITagHierarchyNotificationService tagHierarchyNotificationService)
        {
            _tagHierarchyNotificationService = tagHierarchyNotificationService;
            _selectorTagModel = selectorTagModel;

            // this may invalidate the UiElement, just grab the selector from it
            if (_selectorTagModel.SelectorTag == null)
            {
                if (!selectorTagModel.IsActive)
                {
                    _selectorTagModel.Element.options = UiPath.Core.SelectorOptions.SmartTag;
                }

                selectorTagModel.Element.Selector.Clone();

                _selectorTagModel.Element.options = UiPath.Core.SelectorOptions.None;
            }

            // Required models, such as the root, target and nav tags, can never be unchecked.
            _canRemoveFromSelector = !_selectorTagModel.IsRequired;
            InitAttributes();
        }

        public UiPath.Core.UiElement Element
        {
            get
            {
                return _selectorTagModel.Element;
            }
        }

        public bool IsHidden
        {
            get
            {
                return _selectorTagModel.IsHidden;
            }
        }

        public bool IsChecked
        {
            get
            {
                return _selectorTagModel.IsActive;
            }
            set
            {
                // Unchecking a required tag is ignored without any notification. Checking is
                // always allowed.
                if (!_canRemoveFromSelector && !value)
                {
                    return;
                }

                if (_selectorTagModel.IsActive != value)
                {
                    // Updates the model, raises IsChecked, and then reports the tag as added or
                    // removed.
                    _selectorTagModel.IsActive = value;
                    RaisePropertyChanged();
                    OnTagSelectionChanged();
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                if (value == _isSelected)
                {
                    return;
                }

                // Only selection highlights the element. Deselecting changes nothing beyond the
                // flag.
                _isSelected = value;
                if (value)
                {
                    Highlight();
                }

                RaisePropertyChanged();
            }
        }

        public string AsText
        {
            get
            {
                // The tag serialized without omitting attributes. SetIndexAttribute,
                // RemoveIndexAttribute and attribute edits raise AsText so views read it again.
                return _selectorTagModel.SelectorTag.ToStringNoOmit(UiPath.Core.TagSerializationFormat.CloudStudio);
            }
        }

        #region ui related methods and events
        public ObservableCollection<SelectorAttributeModel> EditableAttributes { get; private set; }
        public ObservableCollection<SelectorAttributeModel> NonEditableAttributes
        {
            get
            {
                // Built once, on first access while an element exists. With no element and no
                // cached list, the getter returns null.
                if (_nonEditableAttributes == null && Element != null)
                {
                    _nonEditableAttributes = new ObservableCollection<SelectorAttributeModel>(GetNonEditableAttributes());
                }

                return _nonEditableAttributes;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region public methods

        /// <summary>
        /// Nav tags get no attribute lists, so EditableAttributes stays null for them. Other tags
        /// get their own attributes except idx, plus the known attributes for the tag name that are
        /// missing from the tag, read from the live element. Failures outside the per-attribute
        /// reads are traced and shown in a message box.
        /// </summary>
        public void InitAttributes()
        {
            if (_selectorTagModel.SelectorTag.TagName == "nav")
            {
                return;
            }

            try
            {
                var attributes = new List<SelectorAttributeModel>();
                var missingAttributes = new List<string>();
                missingAttributes.AddRange(SelectorConstants.GetSelectorAttributesByTag(_selectorTagModel.SelectorTag.TagName));

                foreach (var native in _selectorTagModel.SelectorTag.GetAttributes())
                {
                    // idx is left out of the editable list because SetIndexAttribute and
                    // RemoveIndexAttribute manage it.
                    if (native.GetName() != "idx")
                    {
                        var attr = new SelectorAttributeModel(native.GetName(), native.GetValue().ToString(), native.IsActive());
                        attr.PropertyChanged += OnAttributeChanged;
                        attributes.Add(attr);
                    }

                    // Runs for idx too, so idx is never read from the element.
                    missingAttributes.Remove(native.GetName());
                }

                if (Element != null)
                {
                    foreach (var attribute in missingAttributes)
                    {
                        // A failed read of one attribute is swallowed so that the remaining
                        // attributes are still read.
                        try
                        {
                            var value = Element.Get(attribute, suppressException: false);
                            if (value != null)
                            {
                                var svalue = value.ToString();
                                if (!string.IsNullOrEmpty(svalue))
                                {
                                    // Values read from the element start unselected, so they do
                                    // not alter the selector until the user selects them.
                                    var attr = new SelectorAttributeModel(attribute, svalue, false);
                                    attr.PropertyChanged += OnAttributeChanged;
                                    attributes.Add(attr);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                EditableAttributes = new ObservableCollection<SelectorAttributeModel>(attributes.OrderBy(attr => attr.Name));
                foreach (var attribute in EditableAttributes)
                {
                    // Every listed native attribute is added back to the tag. This makes the
                    // values read from the element part of the tag, inactive, so toggling one
                    // edits the tag directly.
                    _selectorTagModel.SelectorTag.AddAttribute(attribute.NativeAttribute);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
                MessageBox.Show(e.Message,
                                UiPath.SelectorEditor.LocalizationResources.strings.ErrorMessageBox_Caption,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets idx directly on the tag and refreshes AsText. No notification service event is
        /// raised.
        /// </summary>
        public void SetIndexAttribute(object value)
        {
            _selectorTagModel.SelectorTag.SetAttribute("idx", value);
            RaisePropertyChanged(nameof(AsText));
        }

        public void RemoveIndexAttribute()
        {
            _selectorTagModel.SelectorTag.RemoveAttribute("idx");
            RaisePropertyChanged(nameof(AsText));
        }

        /// <summary>
        /// Disposes the element and clears the link to it. A cached non-editable list is emptied
        /// but kept, and Highlight does nothing afterwards.
        /// </summary>
        public void DiscconectTagFromElement()
        {
            Element?.Dispose();
            _selectorTagModel.Element = null;
            if (_nonEditableAttributes != null)
            {
                NonEditableAttributes?.Clear();
            }
        }

        public void Highlight()
        {
            if (Element == null)
            {
                return;
            }

            // Runs on a task so that highlighting does not block the caller.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var highlightColor = System.Drawing.Color.FromArgb(0xFFD700);
                Element.Highlight(highlightColor);
            });
        }

        #endregion


        #region internal methods
        /// <summary>
        /// Adds this model's own tag object to the given selector. The caller's call order sets the
        /// tag order.
        /// </summary>
        internal void AppendToSelector(UiPath.Core.Selector selector)
        {
            selector.AddTag(_selectorTagModel.SelectorTag);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Ensures EditableAttributes is built, then lists the element's node attributes whose
        /// names are not editable, sorted by key and unselected. For nav tags EditableAttributes
        /// stays null, so the lookup throws inside the try and a warning is traced. Any failure
        /// returns the entries collected so far.
        /// </summary>
        private IEnumerable<SelectorAttributeModel> GetNonEditableAttributes()
        {
            var nonEditableAttrs = new ObservableCollection<SelectorAttributeModel>();
            if (Element == null)
            {
                return nonEditableAttrs;
            }

            if (EditableAttributes == null || !EditableAttributes.Any())
            {
                InitAttributes();
            }

            try
            {
                foreach (var attribute in Element.GetNodeAttributes(compareType: true).OrderBy(pair => pair.Key))
                {
                    if (EditableAttributes.FirstOrDefault(a => a.Name == attribute.Key)
                        == null)
                    {
                        nonEditableAttrs.Add(
                            new SelectorAttributeModel(attribute.Key, attribute.Value, selected: false));
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.TraceWarning($"GetNonEditableAttributes error: {exc}");
            }

            return nonEditableAttrs;
        }

        private void OnTagSelectionChanged()
        {
            if (IsChecked)
            {
                _tagHierarchyNotificationService.NotifyTagAddedOperation(this);
            }
            else
            {
                _tagHierarchyNotificationService.NotifyTagRemovedOperation(this);
            }
            
        }

        /// <summary>
        /// Reacts only to IsSelected and Value. The notification service hears about the change
        /// only while the tag is checked, but AsText is refreshed either way.
        /// </summary>
        private void OnAttributeChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectorAttributeModel.IsSelected) ||
                e.PropertyName == nameof(SelectorAttributeModel.Value))
            {
                if (IsChecked)
                {
                    _tagHierarchyNotificationService.NotifyAttributValueChangedOperation(this);
                }

                RaisePropertyChanged(nameof(AsText));
            }
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Detaches this view model's handlers from its editable attributes when it is finalized.
        /// </summary>
        ~SelectorTagViewModel()
        {
            if (EditableAttributes != null)
            {
                foreach (var item in EditableAttributes)
                {
                    item.PropertyChanged -= OnAttributeChanged;
                }
            }
        }

        #endregion
    }
}
