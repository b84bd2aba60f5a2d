/*
 * Turns a non-success Orchestrator HTTP response into an OrchestratorHttpException that carries
 * the status code, the server's error code and its message.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using UiPath.Shared;

namespace UiPath.Service.Orchestrator.Clients
{

	class OrchestratorHttpException : Exception
	{

		public OrchestratorHttpException(HttpStatusCode statusCode, string reason, int serverErrorCode)
			: base(reason)
		{
			this.StatusCode = statusCode;
			this.ServerErrorCode = serverErrorCode;
		}

		public HttpStatusCode StatusCode { get; private set; }

		public int ServerErrorCode { get; private set; }
	}


	static class OrchestratorClientExtensions
	{
		/// <summary>
		/// Returns at once on a success status. Otherwise it reads the body as an
		/// OrchestratorErrorResult: a 400 with {"message":"Invalid key","errorCode":7} throws with
		/// reason "Invalid key" and ServerErrorCode 7, while an empty body keeps ReasonPhrase and
		/// -1.
		/// </summary>
		public async static Task OrchestratorEnsureStatusCode(this HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;

			string throwReason = response.ReasonPhrase;
			int serverErrorCode = -1;
			try
			{
				var errorContent = await response.Content.ReadAsStringAsync();
				if (!string.IsNullOrEmpty(errorContent))
				{
					var orchestratorError = JsonParser.DeserializeObject<OrchestratorErrorResult>(errorContent);
					if (orchestratorError != null)
					{
						serverErrorCode = orchestratorError.errorCode;
						if (!String.IsNullOrEmpty(orchestratorError.message))
							throwReason = orchestratorError.message;
					}
				}
			}
			catch (Exception ex)
			{
				// Failures to read or parse the body are only traced, so the exception below is
				// still thrown for every non-success status.
				Trace.TraceWarning("Failed get the orchestrator error result from error response content, reason: " + ex.ToString());
			}

			throw new OrchestratorHttpException(response.StatusCode, throwReason, serverErrorCode);
		}
	}
}
