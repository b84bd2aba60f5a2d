/*
 * Contract for a sink that takes one LogData entry per WriteLog call.
 */
namespace UiPath.Service.Orchestrator.Core
{
    public interface ILogWriter
    {
        void WriteLog(LogData logData);
    }
}
