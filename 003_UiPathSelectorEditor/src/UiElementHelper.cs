using System;
using System.Collections.Generic;
using System.Diagnostics;
using UiPath.Core;
using UiPath.SelectorEditor.Models;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Helper class for <see cref="UiElement"/>
    /// </summary>
    internal static class UiElementHelper
    {
        /// <summary>
        /// Gets the subsystem for a given UiElement
        /// </summary>
        /// <param name="element">The UiElement for which the subsystem will be retrieved</param>
        /// <returns></returns>
        public static string GetSubsystem(UiElement element)
        {
            // A null element or a failed lookup both yield an empty string, which callers treat as
            // the desktop.
            if (element == null) return string.Empty;
            try
            {
                return element.Get("subsystem").ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetSubsystem error: " + ex.ToString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the direct children of a given UiElement
        /// </summary>
        /// <param name="element">The UiElement for which the children will be retrieved</param>
        /// <returns></returns>
        public static List<UiElement> GetDirectChildren(UiElement element)
        {
            // A null element means the desktop root, whose children are the top-level windows and
            // browser documents.
            if (element == null)
                return GetDesktopChildren();

            var children = new List<UiElement>();
            var selectors = SelectorConstants.GetChildrenSelectorByParentTag(GetSubsystem(element));

            // Readiness waiting is turned off while enumerating so each FindAll returns at once;
            // the previous level is restored afterwards.
            var ready = element.WaitForReadyLevel;

            element.WaitForReadyLevel = WaitForReady.NONE;
            foreach (var selector in selectors)
            {
                try
                {
                    // Each child selector is tried on its own; one that fails is skipped so the
                    // others still contribute.
                    var childArray = element.FindAll(FindScope.CHILDREN, new Selector(selector));
                    if (childArray != null)
                        children.AddRange(childArray);
                }
                catch
                {
                    // ignored
                }
            }

            // Not in a finally block, but every FindAll failure is caught inside the loop, so the
            // level is still restored.
            element.WaitForReadyLevel = ready;

            return children;
        }

        /// <summary>
        /// Gets the full ancestor hierarchy for a given UiElement
        /// </summary>
        /// <param name="element">The UiElement for which the ancestor hierarchy will be retrieved</param>
        /// <param name="topElement">Optional parameter, that allows for specifying the last element to include in the hierarchy</param>
        /// <returns></returns>
        public static List<UiElement> GetAncestorHierarchy(UiElement element, UiElement topElement = null)
        {
            // Walks up from the element, adding each node, and stops at the root or just before
            // topElement, so topElement itself is never added. The list is then reversed to run
            // root-first.
            var ancestors = new List<UiElement>();
            var ancestor = element;

            while (true)
            {
                ancestors.Add(ancestor);
                var parent = ancestor.Parent();

                if (parent == null || parent.Equals(topElement))
                    break;

                ancestor = parent;
            }

            ancestors.Reverse();

            // HACK: Chrome gives the additional top-level hierarchy node of <html .../>. We need to remove this as it hides the children of the element.
            if (ancestors.Count > 1 && ((string)element.Get("app")).ToLower() == "chrome.exe" && (string)ancestors[1].Get("subsystem") == "webctrl" && ((string)ancestors[1].Get("tag")).ToLower() == "html")
                ancestors.RemoveAt(1);
            return ancestors;
        }

        /// <summary>
        /// Results from the four searches are concatenated without removing duplicates. A Chrome or
        /// Firefox document can match both the generic html search and its browser-specific one.
        /// </summary>
        private static List<UiElement> GetDesktopChildren()
        {
            var children = new List<UiElement>();
            using (var root = new UiElement(Settings.UIStrategy) {WaitForReadyLevel = WaitForReady.NONE})
            {
                try
                {
                    children.AddRange(root.FindAll(FindScope.DESCENDANTS, new Selector("<wnd/>")));
                }
                catch(Exception ex)
                {
                    Trace.WriteLine("GetDesktopChildren error: " + ex.ToString());
                }
                try
                {
                    children.AddRange(root.FindAll(FindScope.DESCENDANTS, new Selector("<html/>")));
                }
                catch(Exception ex)
                {
                    Trace.WriteLine("GetDesktopChildren error: " + ex.ToString());
                }
                try
                {
                    children.AddRange(root.FindAll(FindScope.DESCENDANTS, new Selector("<html app='chrome.exe'/>")));
                }
                catch(Exception ex)
                {
                    Trace.WriteLine("GetDesktopChildren error: " + ex.ToString());
                }
                try
                {
                    children.AddRange(root.FindAll(FindScope.DESCENDANTS, new Selector("<html app='firefox.exe'/>")));
                }
                catch(Exception ex)
                {
                    Trace.WriteLine("GetDesktopChildren error: " + ex.ToString());
                }
            }

            return children;
        }
    }
}
