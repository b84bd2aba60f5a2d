/*
 * Tree node for a UI element browser: each node wraps one UiElement and loads its children lazily.
 * A node built from an element starts with a shared placeholder child, so it shows as expandable.
 * The first expansion, or a call to InitChildrenFromElement, replaces the placeholder with real
 * nodes found through UiElementHelper or tag-based FindAll searches. The display name, icon and
 * filter attribute list are computed once and cached. Attributes is rebuilt on every read, and
 * only for the selected node. The filter methods turn an attribute and a value into selector
 * strings that serve as search queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using UiPath.Core;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    public class NodeViewModel : BaseTreeItem<NodeViewModel>, INodeFilter
    {
        /// <summary>
        /// Filled on the first read of AvailableFilterAttributes and not rebuilt afterwards.
        /// </summary>
        private List<string> _availableFilterAttributes;
        /// <summary>
        /// Protected so a subclass can set a fixed name, which DisplayName then returns without
        /// asking the element.
        /// </summary>
        protected string _displayName;
        /// <summary>
        /// Cache for IconBrush, filled on first read.
        /// </summary>
        protected VisualBrush _iconBrush;

        public NodeViewModel()
        {
        }

        /// <summary>
        /// The placeholder is added before anything else, so even a node built with a null element
        /// looks expandable until it is loaded.
        /// </summary>
        public NodeViewModel(UiElement uiElement)
            : this()
        {
            this.AddChild(s_dummy);
            this.Element = uiElement;
        }

        public UiElement Element { get; }

        /// <summary>
        /// Computed once from the element and cached. When the element is null the result stays
        /// null, so the lookup runs again on each read.
        /// </summary>
        public override string DisplayName => this._displayName ?? (this._displayName = this.Element?.GetFriendlyName(false));

        public VisualBrush IconBrush
        {
            get { return this._iconBrush ?? (this._iconBrush = TreeNodeIconManager.GetNodeVisualBrush(this.Element)); }
        }

        public ObservableCollection<SelectorAttributeModel> Attributes
        {
            get
            {
                var attributes = new ObservableCollection<SelectorAttributeModel>();
                // Only the selected node with an element has its attributes read; any other node
                // gets a fresh empty collection.
                if (!IsSelected || Element == null)
                {
                    return attributes;
                }

                try
                {
                    // A new collection is built on each read, ordered by attribute key.
                    var attrs = Element.GetNodeAttributes(true).OrderBy(pair => pair.Key);
                    foreach (var attr in attrs)
                    {
                        attributes.Add(new SelectorAttributeModel(attr.Key, attr.Value, false));
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged as a warning, and the collection built so far is
                    // returned instead of the exception.
                    System.Diagnostics.Trace.TraceWarning($"NodeViewModel.GetAttributes error: {ex}");
                }

                return attributes;
            }
        }

        public List<string> AvailableFilterAttributes
        {
            get
            {
                if (_availableFilterAttributes == null)
                {
                    // "selector" is always the first entry; GetFilterQueries treats it as a whole
                    // raw selector rather than as one attribute.
                    _availableFilterAttributes = new List<string> { "selector" };

                    var subsystem = UiElementHelper.GetSubsystem(Element);
                    var attributes = SelectorConstants.GetSelectorAttributesByTag(subsystem);
                    foreach (var attribute in attributes)
                    {
                        _availableFilterAttributes.Add(attribute);
                    }
                }
                return _availableFilterAttributes;
            }
        }

        public virtual IEnumerable<string> GetFilterQueries(string attribute, string attributeValue)
        {
            // An empty or whitespace value produces no query at all.
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return Enumerable.Empty<string>();
            }

            if (attribute == "selector")
            {
                // For "selector" the value is used unchanged as the whole query.
                return new List<string> { attributeValue };
            }

            // Builds a one-tag selector with the tag of this element's last selector part, or
            // "wnd" when there is no element. For example, attribute "name" and value "OK" under
            // tag "wnd" give <wnd name='OK'/>. Apostrophes in the value are written as &apos;.
            var parentNodeTagName = (Element == null) ? "wnd" : Element.Selector.GetTags().Last().TagName;
            var query = "<" + parentNodeTagName + " " + attribute + "='" + attributeValue.Replace("'", "&apos;") + "'/>";
            return new List<string> { query };
        }

        public virtual IEnumerable<string> GetWildcardFilterQuery(string attribute, string attributeValue)
        {
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return Enumerable.Empty<string>();
            }

            if (attribute == "selector")
            {
                return new List<string> { attributeValue };
            }

            // Wraps the value in asterisks and reuses GetFilterQueries, so attribute name with
            // value OK gives <wnd name='*OK*'/> under tag wnd. A raw selector gets no wildcards.
            return GetFilterQueries(attribute, "*" + attributeValue + "*");
        }

        protected override void OnIsExpandedChanged()
        {
            base.OnIsExpandedChanged();

            if (!this.IsExpanded)
            {
                return;
            }

            // Children load only on an expansion where the placeholder is the sole child. Later
            // expansions keep the loaded nodes, and collapsing does nothing.
            if (this.Children != null && this.Children.Count == 1 && this.Children.Contains(s_dummy))
            {
                this.LoadChildren();
            }
        }

        /// <summary>
        /// The children list of a node is created using the selector of a parent element
        /// this resets the list of children for a parent element with a child element
        /// </summary>
        public NodeViewModel InitChildrenFromElement(UiElement element, bool resetChildren, bool ignoreNotFound = false)
        {
            // The tag comes from the element being looked for, not from this node, and it chooses
            // which child selectors are tried below.
            var parentTagName = UiElementHelper.GetSubsystem(element);

            if (resetChildren)
            {
                this.Children.Clear();
            }

            // A node without an element, such as a root, adopts the given element directly as a
            // child.
            if (Element == null)
            {
                AddChildren(new[] { element });
            }
            else
            {
                // Children are reloaded only when a reset was requested or the node still holds
                // just the placeholder.
                bool childrenNotLoaded = this.Children.Count == 1 && this.Children.Contains(s_dummy);
                if (resetChildren || childrenNotLoaded)
                {
                    var tags = SelectorConstants.GetChildrenSelectorByParentTag(parentTagName);
                    this.Children.Clear();
                    LoadChildrenByTags(tags.ToArray());
                }
            }

            // The requested element is looked up among the loaded children with Equals.
            foreach (var c in Children)
            {
                if (element.Equals(c.Element))
                {
                    return c;
                }
            }

            // When nothing matched, ignoreNotFound puts a new node for the element at the top of
            // the list instead of returning null.
            if (ignoreNotFound)
            {
                var node = new NodeViewModel(element);
                Children.Insert(0, node);
                return node;
            }

            return null;
        }

        public void AddChildren(IEnumerable<UiElement> elements, bool sortIt = false)
        {
            if (elements == null)
            {
                return;
            }

            // The placeholder is cleared away before real nodes are added.
            if (Children.Contains(s_dummy))
            {
                ClearChildren();
            }

            // Each new node gets its own placeholder from its constructor, so it also loads
            // lazily.
            var nodes = elements.Select(e => new NodeViewModel(e)).ToArray();
            if (sortIt)
            {
                // Case-insensitive, culture-invariant order by DisplayName, so alpha sorts before
                // Beta.
                Array.Sort(nodes, (m1, m2) => string.Compare(m1.DisplayName, m2.DisplayName, StringComparison.InvariantCultureIgnoreCase));
            }

            foreach (var n in nodes)
            {
                AddChild(n);
            }
        }

        public void Highlight()
        {
            if (this.Element == null)
            { return; }

            var color = System.Drawing.Color.FromArgb(0xFFD700);
            this.Element.Highlight(color);
        }

        protected virtual void LoadChildren()
        {
            // Existing children, the placeholder included, are replaced by the element's direct
            // children. Errors while adding them are traced rather than thrown.
            this.ClearChildren();

            var children = UiElementHelper.GetDirectChildren(Element);
            try
            {
                AddChildren(children);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Tries the tags in order and keeps only the first one that finds any elements; later tags
        /// are not searched. It needs a non-null Element, and InitChildrenFromElement calls it only
        /// in that case.
        /// </summary>
        private void LoadChildrenByTags(params string[] tags)
        {
            foreach (var tag in tags)
            {
                UiElement[] elements = null;
                // Wait-for-ready is switched off for the search and restored afterwards. The
                // restore also runs when FindAll throws, because the empty catch swallows the
                // exception first.
                var wRS = this.Element.WaitForReadyLevel;
                try
                {
                    this.Element.WaitForReadyLevel = WaitForReady.NONE;
                    elements = this.Element.FindAll(default(FindScope), new global::UiPath.Core.Selector(tag));
                }
                catch { }
                this.Element.WaitForReadyLevel = wRS;
                if (elements != null && elements.Length > 0)
                {
                    this.AddChildren(elements);
                    break;
                }
            }

        }

        /// <summary>
        /// Disposes the wrapped element at finalization, so a node owns its element.
        /// SelectorEditorViewModel clones node elements it keeps for this reason.
        /// </summary>
        ~NodeViewModel()
        {
            this.Element?.Dispose();
        }

        /// <summary>
        /// One shared placeholder instance. Checks use Contains, so it must be this exact object;
        /// the parameterless constructor gives it no element and no children.
        /// </summary>
        private static readonly NodeViewModel s_dummy = new NodeViewModel();

    }
}
