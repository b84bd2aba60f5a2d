/*
 * Maps a project type string to a ProjectTemplate. Each subclass fills Title, Description,
 * ProjectDescription and ProjectDirectoryName from resource strings.
 */
using System;
using UiPath.Project.Templates;
using UiPath.Workflow.Properties;

namespace UiPath.Workflow
{
    public static class ProjectTemplateFactory
    {
        public static ProjectTemplate GetProjectTemplate(string type)
        {
            ProjectTemplate projectTemplate = null;
            // Matching is case-insensitive through ToLowerInvariant, so "FlowchartProject" selects
            // the flowchart template. Any unlisted type yields a plain ProjectTemplate, and a null
            // type throws.
            switch (type.ToLowerInvariant())
            {
                case "blankproject":
                    projectTemplate = new BlankProjectTemplate();
                    break;
                case "flowchartproject":
                    projectTemplate = new FlowchartProjectTemplate();
                    break;
                case "agentprocessproject":
                    projectTemplate = new AgentProcessImprovementProjectTemplate();
                    break;
                case "businessprocessproject":
                    projectTemplate = new BusinessProcessProjectTemplate();
                    break;
                default:
                    projectTemplate = new ProjectTemplate();
                    break;
            }

            return projectTemplate;
        }
    }

    public class BusinessProcessProjectTemplate : ProjectTemplate
    {
        public BusinessProcessProjectTemplate()
        {
            this.Title = Resources.NewBusinessProcessProjectTemplateTitle;
            this.Description = Resources.NewBusinessProcessProjectTemplateDescription;
            // Replace removes every case-sensitive "New " in the title, so a title such as "New
            // Sample Process" gives "Sample Process".
            this.ProjectDescription = Resources.NewBusinessProcessProjectTemplateTitle.Replace("New ", "");
            this.ProjectDirectoryName = Resources.NewBusinessProcessProjectTemplateDirectory;
        }
    }

    /// <summary>
    /// Same pattern as above, using the agent process resource strings.
    /// </summary>
    class AgentProcessImprovementProjectTemplate : ProjectTemplate
    {
        public AgentProcessImprovementProjectTemplate()
        {
            this.Title = Resources.NewAgentProcessProjectTemplateTitle;
            this.Description = Resources.NewAgentProcessProjectTemplateDescription;
            this.ProjectDescription = Resources.NewAgentProcessProjectTemplateTitle.Replace("New ", "");
            this.ProjectDirectoryName = Resources.NewAgentProcessProjectTemplateDirectory;
        }
    }

    /// <summary>
    /// Same pattern, using the flowchart resource strings; the description key has no "Template" in
    /// its name.
    /// </summary>
    class FlowchartProjectTemplate : ProjectTemplate
    {
        public FlowchartProjectTemplate()
        {
            this.Title = Resources.NewFlowchartProjectTemplateTitle;
            this.Description = Resources.NewFlowchartProjectDescription;
            this.ProjectDescription = Resources.NewFlowchartProjectTemplateTitle.Replace("New ","");
            this.ProjectDirectoryName = Resources.NewFlowchartProjectTemplateDirectory;
        }
    }

    /// <summary>
    /// Same pattern, using the blank project resource strings.
    /// </summary>
    class BlankProjectTemplate : ProjectTemplate
    {
        public BlankProjectTemplate()
        {
            this.Title = Resources.NewBlankProjectTemplateTitle;
            this.Description = Resources.NewBlankProjectDescription;
            this.ProjectDescription = Resources.NewBlankProjectTemplateTitle.Replace("New ", "");
            this.ProjectDirectoryName = Resources.NewBlankProjectTemplateDirectory;            
        }
    }
}
