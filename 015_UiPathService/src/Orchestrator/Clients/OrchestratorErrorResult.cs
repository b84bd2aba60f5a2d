/*
 * Shape of a server error body; its empty message and -1 code defaults mean "no detail".
 */
namespace UiPath.Service.Orchestrator.Clients
{
	internal class OrchestratorErrorResult
	{
		public OrchestratorErrorResult()
		{
			message = "";
			errorCode = -1;
		}

		public string message { get; set; }
		public int errorCode { get; set; }
	}
}
