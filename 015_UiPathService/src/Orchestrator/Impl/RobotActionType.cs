/*
 * Lists the two process actions a robot can take, plus None.
 */
namespace UiPath.Service.Orchestrator.Impl
{
	public enum RobotActionType
	{
		StartProcess,
		StopProcess,
		None
	}
}
