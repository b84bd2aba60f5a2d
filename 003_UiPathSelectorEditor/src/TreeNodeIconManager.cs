/*
 * Picks a tree-node icon brush for a UI element from its subsystem. The subsystem string maps to a
 * resource name, and the named Canvas is loaded from Icons.xaml in this assembly. The Canvas is
 * wrapped in a uniformly stretched VisualBrush and cached by name in a static dictionary, so all
 * nodes share one brush per icon. Elements with no subsystem are treated as the desktop.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UiPath.Core;

namespace UiPath.SelectorEditor
{
    /// <summary>
    /// Manages icons for the selector tree view
    /// </summary>
    public static class TreeNodeIconManager
    {
        #region Members

        /// <summary>
        /// GetIconByName keys this cache by resource name, and GetNodeVisualBrush first probes it
        /// with the subsystem name.
        /// </summary>
        private static readonly Dictionary<string, VisualBrush> cachedIcons = new Dictionary<string, VisualBrush>();
        private static readonly string s_desktop = "desktop";
        /// <summary>
        /// Loaded once per process from the assembly's own Themes/Icons.xaml, through a pack URI
        /// built from the assembly's full name.
        /// </summary>
        private static readonly ResourceDictionary IconResources = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/{typeof(TreeNodeIconManager).Assembly.FullName};component/Themes/Icons.xaml")
        };

        #endregion

        #region Methods

        /// <summary>
        /// Gets the icon corresponding to the element type
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static VisualBrush GetNodeVisualBrush(UiElement element)
        {
            var treeSubsystem = UiElementHelper.GetSubsystem(element);

            // An empty subsystem, which includes a null element or a failed lookup, falls back to
            // the desktop key.
            if (string.IsNullOrWhiteSpace(treeSubsystem))
                treeSubsystem = s_desktop;

            if (cachedIcons.ContainsKey(treeSubsystem))
                return cachedIcons[treeSubsystem];

            var resourceName = GetSubsystemIconName(treeSubsystem);
            var icon = GetIconByName(resourceName);

            return icon;
        }

        /// <summary>
        /// Desktop and empty subsystems map to appbar_code_xml, as do webctrl, silverlight and sap.
        /// Unlisted subsystems fall back to ControlIcon, so the result is never null.
        /// </summary>
        private static string GetSubsystemIconName(string subsystem)
        {
            if (string.IsNullOrWhiteSpace(subsystem) || subsystem == s_desktop)
                return "appbar_code_xml";

            switch (subsystem)
            {
                case "win32":
                    return "WindowIcon";
                case "html":
                    return "BrowserIcon";
                case "aa":
                    return "ControlIcon";
                case "java":
                    return "appbar_language_java";
                case "webctrl":
                case "silverlight":
                case "sap":
                    return "appbar_code_xml";
                default:
                    return "ControlIcon";
            }
        }

        private static VisualBrush GetIconByName(string resourceName)
        {
            if (resourceName == null)
                return null;

            try
            {
                if (cachedIcons.ContainsKey(resourceName))
                    return cachedIcons[resourceName];

                // A missing or non-Canvas resource gives a null Visual, and that empty brush is
                // still cached. Only a thrown exception returns null without caching.
                var icon = IconResources[resourceName] as Canvas;
                var b = new VisualBrush
                {
                    Visual = icon,
                    Stretch = Stretch.Uniform
                };

                cachedIcons.Add(resourceName, b);
                return b;
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
