/*
 * Builds SelectorTagModel sequences from a Selector, from an array of hierarchy elements, or from
 * a target element where the anchor and top elements default to null.
 */
using System.Collections.Generic;
using UiPath.Core;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    public interface ITagHierarchyFactory
    {
        IEnumerable<SelectorTagModel> GetTagHierarchy(Selector selector);
        IEnumerable<SelectorTagModel> GetTagHierarchy(HierarchyElement[] elementHierarchy);
        IEnumerable<SelectorTagModel> GetTagHierarchy(UiElement targetElement, UiElement anchorElement = null, UiElement topElement = null);
    }
}
