/*
 * Lists where a license can come from: an external source or Orchestrator.
 */
namespace UiPath.Workflow
{
    public enum LicenseProvider
    {
        External,

        Orchestrator
    }
}
