/*
 * Builds new-workflow templates. WorkflowTemplateFactory maps a type name to an
 * ImplementationWorkflowTemplate wrapping a fresh root activity with an empty display name. The
 * template turns that activity into XAML the first time Content is read: it wraps it in an
 * ActivityBuilder named from Name, applies Visual Basic settings, serializes it and caches the
 * text. GetActivityBuilder is virtual, so subclasses can add to the builder before serialization.
 * Save fills in the path and Name before handing off to the base class.
 */
using Microsoft.VisualBasic.Activities;
using System;
using System.Activities;
using System.Activities.Statements;
using System.Activities.XamlIntegration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xaml;
using System.Xml;
using UiPath.Project.Templates;
using UiPath.Workflow.Designer;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow
{
    /// <summary>
    /// Class providing UI Workflow template creation functions
    /// </summary>
    public static class WorkflowTemplateFactory
    {
        public static WorkflowTemplate CreateWorkflowTemplate(string workflowType)
        {
            WorkflowTemplate template = null;

            // Matching ignores case, and any unknown name falls back to a sequence. A null name
            // throws, because ToLowerInvariant is called on it.
            switch (workflowType.ToLowerInvariant())
            {
                case "recording":
                    template = CreateRecordingTemplate();
                    break;
                case "sequence":
                    template = CreateSequenceTemplate();
                    break;
                case "flowchart":
                    template = CreateFlowchartTemplate();
                    break;
                case "statemachine":
                    template = CreateStateMachineTemplate();
                    break;
                default:
                    template = CreateSequenceTemplate();
                    break;
            }
            return template;
        }

        public static ImplementationWorkflowTemplate CreateSequenceTemplate()
        {
            var implementation = new Sequence { DisplayName = "" };
            return new ImplementationWorkflowTemplate(implementation, Resources.NewSequenceTemplateTitle);
        }

        public static ImplementationWorkflowTemplate CreateFlowchartTemplate()
        {
            var implementation = new Flowchart { DisplayName = "" };
            return new ImplementationWorkflowTemplate(implementation, Resources.NewFlowchartTemplateTitle);
        }

        public static ImplementationWorkflowTemplate CreateRecordingTemplate()
        {
            // A recording template is a plain Sequence that differs from the sequence template
            // only in its title and description.
            var implementation = new Sequence { DisplayName = "" };
            return new ImplementationWorkflowTemplate(implementation, Resources.NewRecordingTemplateTitle, Resources.NewRecordingWorkflowDescription);
        }

        public static ImplementationWorkflowTemplate CreateStateMachineTemplate()
        {
            var implementation = new StateMachine { DisplayName = "" };
            return new ImplementationWorkflowTemplate(implementation, Resources.NewStateMachineTemplateTitle);
        }
    }

    public class ImplementationWorkflowTemplate : WorkflowTemplate
    {
        private string _content;

        public override string Content
        {
            get
            {
                // Built only on the first read and then cached, so later changes to Name or
                // Implementation do not appear in Content.
                if (_content == null)
                {
                    var builder = GetActivityBuilder();
                    var xaml = new StringBuilder();
                    var xmlWriterSettings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };

                    // XML writer into the StringBuilder, then a XAML writer, then the builder
                    // writer that emits the ActivityBuilder as a class-style activity document.
                    // Disposing them in reverse order flushes everything into the StringBuilder
                    // before ToString.
                    using (var stringWriter = XmlWriter.Create(xaml, xmlWriterSettings))
                        using (var xamlXmlWriter = new XamlXmlWriter(stringWriter, new XamlSchemaContext()))
                            using (var xamlWriter = ActivityXamlServices.CreateBuilderWriter(xamlXmlWriter))
                                XamlServices.Save(xamlWriter, builder);

                    _content = xaml.ToString();
                }
                return _content;
            }
        }

        public Activity Implementation
        {
            get;
            protected set;
        }

        public ImplementationWorkflowTemplate() { }

        public ImplementationWorkflowTemplate(Activity implementation, string title, string description = null)
            : this()
        {
            Implementation = implementation;
            Title = title;
            this.Description = description;
        }

        protected virtual ActivityBuilder GetActivityBuilder()
        {
            // The builder's name is the identifier made from Name, so Name must be set before
            // Content is first read.
            var builder = new ActivityBuilder { Name = GetWorkflowDisplayName(Name), Implementation = Implementation };
            AddVBNamespaceSettings(builder);
            return builder;
        }

        public override void Save(string workflowPath = null)
        {
            // The path defaults to GetWorkflowFullPath. An existing Name is kept, and only a
            // missing one is derived from the file name.
            workflowPath = workflowPath ?? GetWorkflowFullPath();
            Name = Name ?? GetWorkflowDisplayName(workflowPath);
            base.Save(workflowPath);
        }

        /// <summary>
        /// Turns a name or path into an identifier, for example "1my-flow.v2.xaml" becomes
        /// "_1my_flow_v2" and "--.xaml" becomes "UiWorkflow".
        /// </summary>
        private static string GetWorkflowDisplayName(string workflowName)
        {
            //// Dots and dashes are converted to underscores, letters and digits are preserved
            //// Because we must conform to C# standards, we prepend an underscore if the workflow name starts with a digit

            char[] charArrWorkflowName = workflowName.EndsWith(Resources.WorkflowExtension) ?
                Path.GetFileNameWithoutExtension(workflowName).ToCharArray().Select(x => Char.IsLetterOrDigit(x) ? x : '_').ToArray()
                : workflowName.ToCharArray().Select(x => Char.IsLetterOrDigit(x) ? x : '_').ToArray();

            // A leading digit gets an underscore, so "7 days" becomes "_7_days".
            if (charArrWorkflowName.Length > 0 && Char.IsDigit(charArrWorkflowName[0]))
            {
                charArrWorkflowName = ("_" + new string(charArrWorkflowName)).ToCharArray();
            }

            string processedWorkflowName = new string(charArrWorkflowName);

            // A name that is empty or made only of underscores, such as "" or "__", falls back to
            // "UiWorkflow".
            return !string.IsNullOrWhiteSpace(processedWorkflowName.Trim('_')) ? processedWorkflowName : "UiWorkflow";
        }

        private static void AddVBNamespaceSettings(ActivityBuilder builder)
        {
            // Existing settings on the builder are kept, and DesignerAddIn defaults are used only
            // if none are set. The same settings go on the builder and its implementation.
            var settings = VisualBasic.GetSettings(builder)
                           ?? DesignerAddIn.DefaultVisualBasicSettings;
            VisualBasic.SetSettings(builder, settings);
            VisualBasic.SetSettingsForImplementation(builder, settings);
        }
    }
}
