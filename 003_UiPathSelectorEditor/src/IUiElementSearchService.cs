/*
 * Contract for finding UiElements under a scope element using any number of query strings.
 */
using System.Collections.Generic;

namespace UiPath.SelectorEditor
{
    public interface IUiElementSearchService
    {
        IEnumerable<Core.UiElement> Search(Core.UiElement elementScope, Core.FindScope scope, params string[] queries);
    }
}
