// Stands in for the UI automation driver of the maker's activities package (UiPath.Core.Activities,
// not in these sources): attaching to a selector or indicating fails, searches find nothing, no
// selector repair is found.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace UiPath.Core
{
    public enum SelectorStrategy
    {
        FullSelector,
        Default,
        AA,
        UIA
    }

    public enum FindScope
    {
        Children,
        ChildrenAndSelf,
        Descendants,
        DescendantsAndSelf,
        DescendantsOrSelf,
        Screen,
        CHILDREN = Children,
        DESCENDANTS = Descendants,
        DIRECT_CHILDREN = Children
    }

    public enum WaitForReady
    {
        None,
        Interactive,
        Complete,
        NONE = None
    }

    [Flags]
    public enum SelectorOptions
    {
        None = 0,
        SmartTag = 1,
        BOTTOM_PROPERTY_ONLY = 2,
        NORMAL = None
    }

    /// <summary>
    /// An element found along an element's path, with the selector tag that reached it.
    /// </summary>
    public class HierarchyElement
    {
        public UiElement Element { get; set; }
        public SelectorTag Tag { get; set; }
    }

    /// <summary>
    /// A live UI element, reached through the UI automation driver. The driver (the native part
    /// that walks windows, browsers and controls) is not in these sources and cannot run here: a
    /// plain stand-in finds no element, so attaching to a selector or indicating on screen fails
    /// with <see cref="ElementNotFoundException"/>, and searches find nothing.
    /// </summary>
    public class UiElement : IDisposable
    {
        private UiElement()
        {
        }

        /// <summary>The desktop root for a UI framework.</summary>
        public UiElement(SelectorStrategy strategy)
        {
            Selector = new Selector();
        }

        public UiElement(Selector selector, int timeout = 0)
        {
            Selector = Find(selector, timeout)?.Selector ?? throw new ElementNotFoundException(selector);
        }

        public Selector Selector { get; private set; }
        public WaitForReady WaitForReadyLevel { get; set; }
        public int Timeout { get; set; } = 30000;
        public SelectorOptions options { get; set; }

        internal static UiElement Find(Selector selector, int timeout) => null;

        /// <summary>Lets the user indicate an element on screen.</summary>
        public static UiElement SelectNode(SelectorStrategy strategy) =>
            throw new ElementNotFoundException(null);

        public UiElement Clone() => new UiElement
        {
            Selector = Selector.Clone(), WaitForReadyLevel = WaitForReadyLevel, Timeout = Timeout, options = options
        };

        public UiElement[] FindAll(FindScope scope, Selector selector) => new UiElement[0];
        public UiElement FindFirst(FindScope scope, Selector selector) => null;
        public UiElement Parent() => null;
        public UiElement TopParent() => this;

        public object Get(string attribute, bool suppressException = true)
        {
            foreach (var a in Selector.IsEmpty() ? new SelectorAttribute[0] : Selector.GetTags()[Selector.GetTagCount() - 1].GetAttributes())
                if (a.GetName() == attribute)
                    return a.GetValue();
            return suppressException ? null : throw new ArgumentException($"The element has no attribute '{attribute}'.");
        }

        public Dictionary<string, string> GetNodeAttributes(bool compareType)
        {
            var attributes = new Dictionary<string, string>();
            if (!Selector.IsEmpty())
                foreach (var a in Selector.GetTags()[Selector.GetTagCount() - 1].GetAttributes())
                    attributes[a.GetName()] = a.GetValue()?.ToString();
            return attributes;
        }

        public string GetFriendlyName(bool includeApp = true) =>
            Selector.IsEmpty() ? "Desktop" : Selector.GetTags()[Selector.GetTagCount() - 1].ToStringNoOmit();

        public bool IsValid() => Find(Selector, 0) != null;

        public void Highlight(Color? color = null)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ElementNotFoundException : Exception
    {
        public ElementNotFoundException(Selector selector)
            : base(selector == null ? "No UI element could be indicated: the UI automation driver is not available." : $"Cannot find the UI element corresponding to this selector: {selector}")
        {
        }
    }

    /// <summary>
    /// Repairs a selector by matching its tags against the live elements under a container. It
    /// needs the UI automation driver: without it no repair is found.
    /// </summary>
    public class ProbabilisticSelectorRepair
    {
        public bool TryRepairSelector(object context, UiElement element, List<SelectorTag> tags, ref HierarchyElement[] hierarchyElements) => false;
    }
}
