// Stands in for the TfsApi administration library (not served). Without a Team Foundation Server,
// the managers cannot be created.
using System;
using System.Collections.Generic;
using TfsApi.Administration.Dto;
using TfsApi.Contracts;

namespace TfsApi.Contracts
{
    public interface IProcessTemplateManager : IDisposable
    {
        List<ProcessTemplate> ListProcessTemplates();
    }

    public interface ITeamProjectManager : IDisposable
    {
        bool CreateTeamProject(string projectName, string projectDescription, string processTemplateName, bool createSharePointSite, bool createReportingServicesSite, out string logMarkup);
    }
}

namespace TfsApi.Administration.Dto
{
    public class ProcessTemplate
    {
        public string Name { get; set; }
    }
}

namespace TfsApi.Administration
{
    public static class ProcessTemplateFactory
    {
        public static IProcessTemplateManager CreateProcessTemplateMananger(Uri teamProjectCollectionUri) =>
            throw new InvalidOperationException($"The Team Foundation Server at {teamProjectCollectionUri} cannot be reached.");
    }

    public static class TeamProjectFactory
    {
        public static ITeamProjectManager CreateTeamProjectMananger(Uri teamProjectCollectionUri) =>
            throw new InvalidOperationException($"The Team Foundation Server at {teamProjectCollectionUri} cannot be reached.");
    }
}
