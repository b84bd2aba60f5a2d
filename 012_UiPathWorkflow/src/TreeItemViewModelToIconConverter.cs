/*
 * Chooses the toolbox icon Drawing for an activity view model. It tries, in order, a fixed
 * Flowchart icon, an application resource named after the activity type, and the icons of the
 * activity's designer, then falls back to a generic default icon. Every lookup goes through a
 * static cache keyed by resource name and shared by all converter instances. Convert still returns
 * a fresh clone on each call. Errors are traced and lead to the default icon, and ConvertBack
 * throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Activities.Presentation;
using Type = System.Type;

namespace UiPath.Workflow
{
    public class TreeItemViewModelToIconConverter : IValueConverter
    {
        public const string DefaultResource = "GenericLeafActivityIcon";

        /// <summary>
        /// The cache maps resource names to drawings, and its entries are never removed while the
        /// application runs.
        /// </summary>
        private static Dictionary<string, Drawing> s_cachedIcons = new Dictionary<string, Drawing>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Drawing resource = null;
            Type activityType = null;

            try
            {
                var viewModel = value as ActivityViewModel;

                // A value that is not an activity view model, or one flagged to use the default
                // icon, leaves activityType null and goes straight to the default icon.
                if (viewModel != null && viewModel.ToolboxItemActivity.UseDefaultIcon == false)
                {
                    activityType = viewModel.ActivityType;
                }

                if (activityType != null)
                {
                    // Special case for flowchart
                    if (activityType.Equals(typeof (System.Activities.Statements.Flowchart)))
                    {
                        resource = GetAppResource("FlowChartIcon");
                    }

                    string resourceName = null;

                    if (resource == null)
                    {
                        // Try and get the resource from the current application resources
                        resourceName = GenerateResourceName(activityType);
                        resource = GetAppResource(resourceName);
                    }

                    if (resource == null)
                    {
                        // Try and get the resource from the designer attribute
                        resource = GetDesignerIcon(activityType, resourceName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                resource = null;
            }

            // The default is also used after an exception; if it is missing too, Convert returns
            // null.
            if (resource == null)
            {
                // Default activity image
                resource = GetAppResource(DefaultResource);
            }

            // Each bound element gets its own clone, so no element holds the cached drawing
            // itself.
            return resource == null ? null : resource.Clone();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only found drawings are cached, so a name that is missing from the resources is looked
        /// up again on every call.
        /// </summary>
        private static Drawing GetAppResource(string resourceName)
        {
            Drawing resource = null;

            // If we've got an icon cached, return it
            if (s_cachedIcons.TryGetValue(resourceName, out resource))
            {
                return resource;
            }

            // Try to get the resource from the app
            DrawingBrush drawingBrush = Application.Current.Resources[resourceName] as DrawingBrush;
            if (drawingBrush != null && drawingBrush.Drawing != null)
            {
                resource = drawingBrush.Drawing.CloneCurrentValue();
            }

            // if resource, cache it
            if (resource != null)
            {
                s_cachedIcons[resourceName] = resource;
            }

            return resource;
        }

        private static Drawing GetDesignerIcon(Type activityType, string resourceName)
        {
            // Only the first DesignerAttribute on the activity type is used; with none, or a blank
            // designer type name, there is no designer icon.
            var attributes = TypeDescriptor.GetAttributes(activityType).OfType<DesignerAttribute>();

            string designerName = string.Empty;

            if (attributes.Count() > 0)
            {
                designerName = attributes.ElementAt(0).DesignerTypeName;
            }

            if (string.IsNullOrEmpty(designerName))
            {
                return null;
            }

            Drawing resource = null;

            try
            {
                // Get the resources
                var designerType = Type.GetType(designerName);
                // The pack URI loads themes/icons.xaml from the designer's assembly, identified by
                // its full assembly name.
                var resourcePath = string.Format("pack://application:,,,/{0};component/themes/icons.xaml", designerType.Assembly.FullName);

                var resourceDictionary = new ResourceDictionary();
                resourceDictionary.Source = new Uri(resourcePath);

                if (resourceDictionary.Contains(resourceName))
                {
                    DrawingBrush designerBrush = resourceDictionary[resourceName] as DrawingBrush;
                    if (designerBrush != null)
                    {
                        resource = designerBrush.Drawing;
                        s_cachedIcons[resourceName] = resource.CloneCurrentValue();
                    }
                }

                // Cache them
                foreach (var key in resourceDictionary.Keys)
                {
                    try
                    {
                        DrawingBrush drawingBrush = resourceDictionary[key] as DrawingBrush;
                        if (drawingBrush == null)
                        {
                            continue;
                        }

                        s_cachedIcons[key.ToString()] = drawingBrush.Drawing.CloneCurrentValue();
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine("Icon converter error: " + exc.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Icon converter error: " + ex.ToString());
            }

            try
            {
                // As a last resort, the designer is instantiated and its Icon drawing used. Any
                // failure is swallowed and leaves the result null.
                if (resource == null)
                {
                    var designer = Activator.CreateInstance(Type.GetType(designerName)) as ActivityDesigner;
                    if (designer != null && designer.Icon != null && designer.Icon.Drawing != null)
                    {
                        resource = designer.Icon.Drawing;
                        s_cachedIcons[resourceName] = resource;
                    }
                }
            }
            catch
            { }

            return resource;
        }

        private static string GenerateResourceName(Type t)
        {
            // For example, "ForEach`1" gives "ForEachIcon", and "XWithBodyFactory" gives "XIcon";
            // the replace removes the text wherever it occurs.
            string resourceName = t.Name;
            // generic types have a ` suffix
            if (t.IsGenericType)
            {
                resourceName = t.Name.Split('`')[0];
            }
            resourceName = resourceName.Replace("WithBodyFactory", "");
            resourceName += "Icon";

            return resourceName;
        }
    }
}
