// Stands in for the maker's core activities package (UiPath.Core.Activities, not in these sources):
// the Comment Out and Invoke Workflow File activities, Setup and the analytics provider.
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace UiPath.Core.Activities
{
    /// <summary>Holds activities taken out of the workflow: its body never runs.</summary>
    public sealed class CommentOut : NativeActivity
    {
        [Browsable(false)]
        public Activity Body { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // The body is design-time content only; it is not declared as a child, so it is not scheduled.
        }

        protected override void Execute(NativeActivityContext context)
        {
        }
    }

    /// <summary>Runs another workflow file (relative to the current directory) with the arguments given.</summary>
    public sealed class InvokeWorkflowFile : NativeActivity
    {
        [RequiredArgument]
        public InArgument<string> WorkflowFileName { get; set; }

        public Dictionary<string, Argument> Arguments { get; set; } = new Dictionary<string, Argument>();

        protected override void Execute(NativeActivityContext context)
        {
            var path = Path.GetFullPath(WorkflowFileName.Get(context));
            var inputs = new Dictionary<string, object>();
            foreach (var argument in Arguments)
                if (argument.Value.Direction != ArgumentDirection.Out)
                    inputs[argument.Key] = argument.Value.Get(context);
            var outputs = WorkflowInvoker.Invoke(ActivityXamlServices.Load(path), inputs);
            foreach (var argument in Arguments)
                if (argument.Value.Direction != ArgumentDirection.In && outputs.TryGetValue(argument.Key, out var value))
                    argument.Value.Set(context, value);
        }
    }
}

namespace UiPath.Core
{
    /// <summary>Where the product's native libraries are, and the release of what they hold at exit.</summary>
    public static class Setup
    {
        public static string NativeLibrariesFolder => Path.GetDirectoryName(typeof(Setup).Assembly.Location);

        /// <summary>Releases the UI automation driver's resources; no driver is loaded here (see UiElement).</summary>
        public static void Cleanup()
        {
        }
    }
}

namespace UiPath.Core.Analytics
{
    /// <summary>Usage analytics: no analytics service is reachable here, so a feature start is only traced.</summary>
    public class AnalyticsProvider
    {
        public static AnalyticsProvider Instance { get; } = new AnalyticsProvider();

        public void FeatureStart(string featureName) => System.Diagnostics.Trace.WriteLine("Feature started: " + featureName);
    }
}
