/*
 * Shared string constants for notification topic and hub names, so publishers and subscribers of a
 * topic use the same exact value.
 */
namespace UiPath.Application
{
    public static class Globals
    {
        public const string ConfigNotificationTopic = "UiPathServer-Configuration";
        public const string ProcessUpdateTopic = "UiPathServer-ProcessUpdate";
        public const string LoggingTopic = "UiPathServer-Logging";
        public const string NotificationHub = "SignalrEventHub";
        public const string AggregatedAgentStatusTopic = "AggregatedAgentStatus";
        public const string ProcessStatusTopic = "ProcessStatus";
        public const string AgentStatusTopic = "AgentStatus";
    }
}
