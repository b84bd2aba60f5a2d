namespace UiPath.Shared
{
    /// <summary>
    /// Trace source names; logs from these two are the user's own.
    /// </summary>
    public static class TraceSourceNames
    {
        public const string WorkflowUser = "Workflow.User";
        public const string ConsoleOutput = "Console.Output";
    }
}
