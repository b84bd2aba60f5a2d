/*
 * Lists the product editions that ISystemInfoService.Edition can report.
 */
namespace UiPath.Workflow
{
    public enum Edition
    {
        Community,
        Enterprise,
        Registered
    }
}
