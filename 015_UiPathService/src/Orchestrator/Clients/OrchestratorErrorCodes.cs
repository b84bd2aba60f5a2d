/*
 * Numeric Orchestrator error codes grouped by range: 1000s for request, name and item errors,
 * 1100s for organization units, 1200 for machine pairing, with Unknown at -1.
 */
namespace UiPath.Service.Orchestrator.Clients
{
    internal enum OrchestratorErrorCodes
    {
        Unknown = -1,
        InvalidRequest = 1000,
        NameAlreadyUsed = 1001,
        ItemNotFound = 1002,
        InvalidOrganizationUnit = 1100,
        RequiredOrganizationUnit = 1101,
        MachineAlreadyPairedWithDifferentLicenseKey = 1200
    }
}
