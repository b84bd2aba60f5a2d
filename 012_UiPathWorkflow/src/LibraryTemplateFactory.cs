/*
 * Builds an activity template from the XAML file named by the static FilePath each time one is
 * requested, and strips its attached debug Symbol property. A loaded DynamicActivity is copied
 * into a new ActivityBuilder (implementation, name, attributes, constraints, property declarations
 * and VisualBasic settings), and its implementation is returned. A plain Activity is returned as
 * loaded. Any exception is shown as an error and yields null.
 */
using System;
using System.Windows;
using System.Activities;
using System.Activities.Debugger.Symbol;
using System.Activities.Presentation;
using Microsoft.VisualBasic.Activities;
using System.Activities.XamlIntegration;
using System.Xaml;

namespace UiPath.Workflow
{
    public class LibraryTemplateFactory  : IActivityTemplateFactory
    {
        /// <summary>
        /// Static, so it is shared by every instance and must be set before Create is called.
        /// </summary>
        public static string FilePath
        { get; set; }
        public Activity Create(DependencyObject target)
        {
            try
            {
                Activity template = ActivityXamlServices.Load(FilePath);
                var t = new AttachableMemberIdentifier(typeof(DebugSymbol), "Symbol");
                // Errors from removing the attached Symbol property are ignored so that loading
                // continues.
                try
                {
                    AttachablePropertyServices.RemoveProperty(template, t);
                } catch { }
                if (template is DynamicActivity activity)
                {
                    var ab = new ActivityBuilder();
                    // Implementation is a delegate, and invoking it builds the activity tree. If
                    // there is no delegate, the result is null and the second Symbol removal is
                    // skipped.
                    ab.Implementation = activity.Implementation?.Invoke();
                    ab.Name = activity.Name;
                    if(ab.Implementation != null)
                    {
                        try
                        {
                            AttachablePropertyServices.RemoveProperty(ab.Implementation, t);
                        }
                        catch { }
                    }
                    

                    foreach (var attribute in activity.Attributes)
                        ab.Attributes.Add(attribute);
                    foreach (var constraint in activity.Constraints)
                        ab.Constraints.Add(constraint);

                    foreach (var property in activity.Properties)
                    {
                        // Only name, type and attributes are copied; Value is set to null, so
                        // values stored on the loaded properties are not carried into the builder.
                        var newProperty = new DynamicActivityProperty()
                        {
                            Name = property.Name,
                            Type = property.Type,
                            Value = null,
                        };
                        foreach (var attribute in property.Attributes)
                            newProperty.Attributes.Add(attribute);
                        ab.Properties.Add(newProperty);
                    }

                    VisualBasic.SetSettings(ab,VisualBasic.GetSettings(activity));
                    return ab.Implementation;
                }
                return template;
            }
            catch (Exception ex)
            {
                ExceptionHelper.ShowError(ex, "UiPath Studio Error", false);
            }
            return null;
        }

    }
}
